/*
 * A command-line client that can post one status message and then fetches and prints up to three
 * timelines from an XML web service. It keeps credentials, colors and the last-seen id for each
 * timeline in persisted user settings. Main runs a fixed order: create state, parse arguments into
 * MessageArg, CountArg and ApiMethods, prompt for missing credentials, post, then fetch. Each
 * network call runs as a thread-pool work item while the main thread prints dots until the shared
 * AutoResetEvent is set, so only one call is outstanding at a time. Fetched XML becomes Status
 * objects, which are printed wrapped and colored to 79 columns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using tweetc.Properties;

namespace tweetc
{
    class Program
    {
        /// <summary>
        /// Must stay in ascending Seconds order, because RelativeTime takes the last entry whose
        /// length the gap exceeds, and a misplaced entry would win over a larger one. A month
        /// counts 30 days, a year 365 days and a score 20 years.
        /// </summary>
        static readonly Interval[] Intervals = new Interval[]
		{
			new Interval { Label = "second", Seconds = 1 },
			new Interval { Label = "minute", Seconds = 60 },
			new Interval { Label = "hour", Seconds = 3600 },
			new Interval { Label = "day", Seconds = 86400 },
			new Interval { Label = "week", Seconds = 604800 },
			new Interval { Label = "month", Seconds = 2592000 },
			new Interval { Label = "year", Seconds = 31536000 },
            new Interval { Label = "decade", Seconds = 315360000 },
            new Interval { Label = "score", Seconds = 630720000 },
		};

        /// <summary>
        /// A unit for RelativeTime: the label it prints and that unit's length in seconds.
        /// </summary>
        class Interval { public string Label { get; set; } public int Seconds { get; set; } }
        
        /// <summary>
        /// Zero means no count was given, so Get adds no count parameter; ParseArgs stores only
        /// values above zero.
        /// </summary>
        private static int CountArg { get; set; }
        /// <summary>
        /// Words that are not options, joined by single spaces; PostUpdate sends the message only
        /// when this is not empty.
        /// </summary>
        private static string MessageArg { get; set; }
        /// <summary>
        /// Shared between the main thread and one pool work item at a time. Because it auto-resets,
        /// each successful WaitOne in WaitForIt clears it again, so the same event serves the post
        /// and every fetch in turn.
        /// </summary>
        private static AutoResetEvent Wait { get; set; }

        static void Main(string[] args)
        {
            try
            {
                // Must run first, because ParseArgs adds to ApiMethods and appends to MessageArg,
                // and Initialize is what creates both.
                Initialize();
                ParseArgs(args);
                GetCredentials();
                // Posting comes before fetching, so a run that sends a message still fetches the
                // timelines afterwards.
                PostUpdate();
                GetUpdates();
            }
            finally
            {
                // Also restores the console when an exception escapes the steps above, since
                // Initialize hid the cursor.
                Console.ResetColor();
                Console.CursorVisible = true;
            }
        }

        private static void Initialize()
        {
            Wait = new AutoResetEvent(false);
            MessageArg = string.Empty;
            ApiMethods = new Collection<ApiMethod>();
            Console.CursorVisible = false;
        }

        /// <summary>
        /// Scans tokens from left to right. Words before an option build the message, and a color
        /// option sets a setting while scanning continues. -f, -m or -d picks one timeline and
        /// stops the scan, so any later words are ignored; any other option is reported and also
        /// stops it. Colors and entered credentials are kept only when a later
        /// Settings.Default.Save runs, which Get does only after new statuses arrive.
        /// </summary>
        private static void ParseArgs(IEnumerable<string> args)
        {
            foreach (var token in args)
            {
                if (token.StartsWith("-"))
                {
                    // Only this switch lowercases the token. The timeline switch below compares
                    // the original first two characters, so "-F" is reported as not recognized.
                    switch (token.ToLower())
                    {
                        case "-h":
                        case "-?":
                            ShowHelp();
                            ExitNow();
                            continue;
                        // Reset restores every setting to its default, including credentials and
                        // last-seen ids, so the next run prompts again and fetches without
                        // since_id.
                        case "-reset":
                            Settings.Default.Reset();
                            Console.WriteLine("ok");
                            ExitNow();
                            continue;
                        case "-black":
                            Settings.Default.TextColor = ConsoleColor.Black;
                            continue;
                        case "-darkblue":
                            Settings.Default.TextColor = ConsoleColor.DarkBlue;
                            continue;
                        case "-darkgreen":
                            Settings.Default.TextColor = ConsoleColor.DarkGreen;
                            continue;
                        case "-darkcyan":
                            Settings.Default.TextColor = ConsoleColor.DarkCyan;
                            continue;
                        case "-darkred":
                            Settings.Default.TextColor = ConsoleColor.DarkRed;
                            continue;
                        case "-darkmagenta":
                            Settings.Default.TextColor = ConsoleColor.DarkMagenta;
                            continue;
                        case "-darkyellow":
                            Settings.Default.TextColor = ConsoleColor.DarkYellow;
                            continue;
                        case "-gray":
                            Settings.Default.TextColor = ConsoleColor.Gray;
                            continue;
                        case "-darkgray":
                            Settings.Default.TextColor = ConsoleColor.DarkGray;
                            continue;
                        case "-blue":
                            Settings.Default.TextColor = ConsoleColor.Blue;
                            continue;
                        case "-green":
                            Settings.Default.TextColor = ConsoleColor.Green;
                            continue;
                        case "-cyan":
                            Settings.Default.TextColor = ConsoleColor.Cyan;
                            continue;
                        case "-red":
                            Settings.Default.TextColor = ConsoleColor.Red;
                            continue;
                        case "-magenta":
                            Settings.Default.TextColor = ConsoleColor.Magenta;
                            continue;
                        case "-yellow":
                            Settings.Default.TextColor = ConsoleColor.Yellow;
                            continue;
                        case "-white":
                            Settings.Default.TextColor = ConsoleColor.White;
                            continue;
                        case "-sblack":
                            Settings.Default.SeparatorColor = ConsoleColor.Black;
                            continue;
                        case "-sdarkblue":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkBlue;
                            continue;
                        case "-sdarkgreen":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkGreen;
                            continue;
                        case "-sdarkcyan":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkCyan;
                            continue;
                        case "-sdarkred":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkRed;
                            continue;
                        case "-sdarkmagenta":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkMagenta;
                            continue;
                        case "-sdarkyellow":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkYellow;
                            continue;
                        case "-sgray":
                            Settings.Default.SeparatorColor = ConsoleColor.Gray;
                            continue;
                        case "-sdarkgray":
                            Settings.Default.SeparatorColor = ConsoleColor.DarkGray;
                            continue;
                        case "-sblue":
                            Settings.Default.SeparatorColor = ConsoleColor.Blue;
                            continue;
                        case "-sgreen":
                            Settings.Default.SeparatorColor = ConsoleColor.Green;
                            continue;
                        case "-scyan":
                            Settings.Default.SeparatorColor = ConsoleColor.Cyan;
                            continue;
                        case "-sred":
                            Settings.Default.SeparatorColor = ConsoleColor.Red;
                            continue;
                        case "-smagenta":
                            Settings.Default.SeparatorColor = ConsoleColor.Magenta;
                            continue;
                        case "-syellow":
                            Settings.Default.SeparatorColor = ConsoleColor.Yellow;
                            continue;
                        case "-swhite":
                            Settings.Default.SeparatorColor = ConsoleColor.White;
                            continue;
                    }

                    // The first two characters select the option, and the rest becomes the count
                    // when it is a positive integer. "-f50" gives "-f" and CountArg 50, while
                    // "-f0" or "-fx" leave CountArg at zero. The count is taken even for an
                    // unrecognized option.
                    var parsedToken = token.Substring(0, Math.Min(2, token.Length));
                    if (token.Length > 2)
                    {
                        int count;
                        if (int.TryParse(token.Substring(2), out count) && count > 0)
                            CountArg = count;
                    }
                    switch (parsedToken)
                    {
                        case "-f":
                            ApiMethods.Add(GetFriendsTimeline);
                            return;
                        case "-m":
                            ApiMethods.Add(GetMentionsTimeline);
                            return;
                        case "-d":
                            ApiMethods.Add(GetMessages);
                            return;
                        // An unknown option also ends the scan, through the break after this switch;
                        // if nothing was added, the default timelines below still run.
                        default:
                            Console.WriteLine(string.Format("{0} not recognized", token));
                            break;
                    }
                    break;
                }
                else
                {
                    // For example, the arguments Hi and Mom! give the message "Hi Mom!".
                    MessageArg += (string.IsNullOrEmpty(MessageArg) ? string.Empty : " ") + token;
                }
            }
            // With no timeline option, all three timelines are fetched, in the order messages,
            // mentions, friends.
            if (ApiMethods.Count == 0)
            {
                ApiMethods.Add(GetMessages);
                ApiMethods.Add(GetMentionsTimeline);
                ApiMethods.Add(GetFriendsTimeline);
            }
        }

        /// <summary>
        /// Prompts only when either stored value is empty, and then asks for both; an empty answer
        /// to either one exits with code 0.
        /// </summary>
        private static void GetCredentials()
        {
            if (string.IsNullOrEmpty(Settings.Default.UserName) || string.IsNullOrEmpty(Settings.Default.Password))
            {
                Console.Write("user name: ");
                Settings.Default.UserName = Console.ReadLine();
                if (string.IsNullOrEmpty(Settings.Default.UserName))
                    ExitNow();

                Console.Write("password: ");
                Settings.Default.Password = ReadPassword();
                if (string.IsNullOrEmpty(Settings.Default.Password))
                    ExitNow();
            }
        }

        private static void PostUpdate()
        {
            if (!string.IsNullOrEmpty(MessageArg))
            {
                // Runs the post on a pool thread so the main thread can show progress dots. An
                // exception rethrown there is unhandled on that thread, which ends the process.
                ThreadPool.QueueUserWorkItem(
                    delegate
                    {
                        try
                        {
				        var request = CreateWebRequest(Settings.Default.ServiceUrl + "statuses/update.xml");
				        request.Method = "POST";
				        request.ContentType = "application/x-www-form-urlencoded";
				        // The form body is "status=" followed by the URL-encoded message. URL
				        // encoding leaves only ASCII characters, so the ASCII bytes lose nothing.
				        var update = Encoding.ASCII.GetBytes("status=" + HttpUtility.UrlEncode(MessageArg));
				        request.ContentLength = update.Length;
				        using (var stream = request.GetRequestStream())
                            stream.Write(update, 0, update.Length);
				        // Closing the response releases the connection; its content is never read.
				        request.GetResponse().Close();
                        }
                        catch
                        {
                            Console.CursorVisible = true;
                            throw;
                        }
                        finally
			            {
                            // Wait is set below, only after a successful post, so a failure ends
                            // the process before the main thread goes on.
                            Console.ResetColor();
			            }
				        Wait.Set();
                    });
                WaitForIt();
                // After a successful post, waits two seconds before any fetch begins.
                Thread.Sleep(2000);
            }
        }

        private static void GetUpdates()
        {
            // Calls run one at a time: each fetch is queued, awaited and printed before the next
            // one is queued.
            foreach (var apiMethod in ApiMethods)
            {
                // This is written on the pool thread and read only after WaitForIt returns.
                // Wait.Set after the try orders the two, and is skipped when the call fails.
                IEnumerable<Status> statuses = null;
                ThreadPool.QueueUserWorkItem(
                    delegate(object m)
                    {
                        try
                        {
                            // Reverses the sequence Get returned, so the status whose id Get
                            // stored as last seen is printed last.
                            statuses = ((ApiMethod)m)().Reverse();
                        }
                        catch
                        {
                            Console.CursorVisible = true;
                            throw;
                        }
                        finally
                        {
						    Console.ResetColor();
                        }
					    Wait.Set();
                    }, apiMethod);

                WaitForIt();
                // ShowUpdates treats a null sequence the same as an empty one.
                ShowUpdates(statuses);
            }
        }
        
        /// <summary>
        /// Blocks until the current work item sets Wait, writing one dot for each full second
        /// without a signal. A call that takes 3.5 seconds prints three dots after the timeline
        /// label.
        /// </summary>
        private static void WaitForIt()
        {
            while (!Wait.WaitOne(1000))
            {
                Console.Write(".");
            }
        }
        
        private static void ShowUpdates(IEnumerable<Status> statuses)
        {
            Console.WriteLine();
            // Count() enumerates the lazy query once and the foreach enumerates it again,
            // rebuilding each Status from the loaded XML.
            if (statuses != null && statuses.Count() > 0)
            {
                foreach (var status in statuses)
                {
                    ShowStatus(status);
                    Console.WriteLine();
                }
            }
            else
            {
                Console.ForegroundColor = Settings.Default.TextColor;
                Console.WriteLine("No new updates");
                Console.ResetColor();
            }
        }

        /// <summary>
        /// Every timeline fetch has this shape, so ApiMethods can hold them in the order they run.
        /// </summary>
        private delegate IEnumerable<Status> ApiMethod();

        private static Collection<ApiMethod> ApiMethods { get; set; }

        /// <summary>
        /// The three wrappers differ only in their label, their path and which stored id they read
        /// and write.
        /// </summary>
        private static IEnumerable<Status> GetFriendsTimeline()
        {
            return Get(
                "Friends",
                Settings.Default.ServiceUrl + "statuses/friends_timeline.xml",
                delegate { return Settings.Default.LastFriendsId; },
                delegate (string id) {Settings.Default.LastFriendsId = id; });
        }

        private static IEnumerable<Status> GetMentionsTimeline()
        {
            return Get(
                "Mentions",
                Settings.Default.ServiceUrl + "statuses/mentions.xml",
                delegate { return Settings.Default.LastMentionId; },
                delegate (string id) { Settings.Default.LastMentionId = id; });
        }

        private static IEnumerable<Status> GetMessages()
        {
            return Get(
                "Messages",
                Settings.Default.ServiceUrl + "direct_messages.xml",
                delegate { return Settings.Default.LastDirectId; },
                delegate (string id) { Settings.Default.LastDirectId = id; });
        }

        /// <summary>
        /// Prints the label, builds the URL with an optional count and since_id, and reads the
        /// response XML. When any statuses come back, the first one's id is stored through
        /// setLastId and all settings are saved, so the next run asks only past that id. For
        /// example, CountArg 50 and a stored id 123 give "?count=50&amp;since_id=123", and CountArg
        /// 0 gives "?since_id=123".
        /// </summary>
        private static IEnumerable<Status> Get(string timeline, string url, Func<string> getLastId, Action<string> setLastId)
        {
            Console.Write(timeline);
            if (CountArg > 0)
                url += "?count=" + CountArg;
            if (!string.IsNullOrEmpty(getLastId()))
                url += (CountArg > 0 ? "&" : "?") + "since_id=" + getLastId();
            var request = CreateWebRequest(url);
            // GetStatuses disposes its reader, which closes this response stream.
            var statuses = GetStatuses(request.GetResponse().GetResponseStream());
            if (statuses.Count() > 0)
            {
                setLastId(statuses.First().Id);
                Settings.Default.Save();
            }
            return statuses;
        }

        /// <summary>
        /// XElement.Load reads the whole document before the reader is disposed, so the returned
        /// query, though lazy, works on the in-memory tree. If a status lacks any element used
        /// here, Element returns null, and the exception is thrown when the query is enumerated,
        /// not in this method.
        /// </summary>
        private static IEnumerable<Status> GetStatuses(System.IO.Stream responseStream)
        {
            using (var reader = new System.IO.StreamReader(responseStream))
            {
                var xml = XElement.Load(reader);
                return
                    from status in xml.Elements("status")
                    select new Status
                    {
                        Id = status.Element("id").Value,
                        UserName = status.Element("user").Element("name").Value,
                        Text = status.Element("text").Value,
                        CreatedAt = ParseDate(status.Element("created_at").Value)
                    }
                ;
            }
        }

        /// <summary>
        /// The name is left-aligned in 20 columns plus a space, then the text follows in wrapped
        /// lines of at most 58 characters. Each line is followed by a newline and 21 spaces, so the
        /// next line starts in the text column and the relative time and id share that indent. The
        /// rule of 79 '¯' marks equals 21 plus 58.
        /// </summary>
        private static void ShowStatus(Status status)
        {
            try
            {
                Console.ForegroundColor = Settings.Default.TextColor;
                Console.Write(string.Format("{0,-20} ", status.UserName));
                foreach (var line in Wrap(status.Text, 58))
                    Console.Write(string.Format("{0}\n{1,21}", line, " "));
                Console.ForegroundColor = Settings.Default.SeparatorColor;
                Console.WriteLine(string.Format("- {0} [id={1}]", RelativeTime(status.CreatedAt), status.Id));
                Console.WriteLine(new string('¯', 79));
            }
            finally
            {
                Console.ResetColor();
            }
        }

        /// <summary>
        /// Attaches the stored user name and password to each request, and the current Windows
        /// credentials to any proxy. Turning off Expect100Continue makes a POST send its body at
        /// once instead of first waiting for a 100 Continue reply.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = new NetworkCredential(Settings.Default.UserName, Settings.Default.Password);
            var webProxy = request.Proxy;
            if (webProxy != null)
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            request.ServicePoint.Expect100Continue = false;
            return request;
        }
        
        /// <summary>
        /// Splits text into lines of at most margin characters, breaking at the last space within
        /// the margin and dropping that space; a run with no space is cut hard at margin. Example
        /// with margin 4: "ab cdefghij" gives "ab", "cdef" and "ghij". Text no longer than margin
        /// stays a single line.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int margin)
        {
            var start = 0;
            int line;
            var lines = new List<string>();
            // Every whitespace character, including tabs and newlines, becomes one space, so no
            // line breaks are embedded in the output; empty text yields no lines at all.
            text = Regex.Replace(text, @"\s", " ").Trim();
            while ((line = start + margin) < text.Length)
            {
                while (text[line] != ' ' && line > start)
                    line--;
                var next = line + 1;
                // No space lies between start and the candidate break, so the word is split at
                // exactly margin characters.
                if (line == start)
                    next = line = start + margin;
                lines.Add(text.Substring(start, line - start));
                start = next;
            }
            if (start < text.Length)
                lines.Add(text.Substring(start));
            return lines;
        }

        /// <summary>
        /// Splits on whitespace and rebuilds fields 1, 2, 5 and 3 in that order with "GMT"
        /// appended; fields 0 and 4 are dropped. DateTime.Parse converts a GMT time to local time,
        /// which matches the DateTime.Now that RelativeTime subtracts from. Fewer than six fields
        /// throw IndexOutOfRangeException.
        /// </summary>
        private static DateTime ParseDate(string date)
        {
            var parts = date.Split();
            return DateTime.Parse(string.Format("{0} {1} {2} {3} GMT", parts[1], parts[2], parts[5], parts[3]), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the largest interval the gap exceeds and truncates the count. A gap of 7200
        /// seconds exceeds an hour but not a day, so it reads "about 2 hours ago". A gap of exactly
        /// 3600 picks minutes and reads "about 60 minutes ago". Gaps of one second or less,
        /// including future times, fall back to seconds and show 1.
        /// </summary>
        private static string RelativeTime(DateTime date)
        {
            var gap = (DateTime.Now - date).TotalSeconds;
            var interval = Intervals.Where(i => gap > i.Seconds).LastOrDefault() ?? Intervals[0];
            int value = Math.Max(1, (int)(gap / interval.Seconds));
            var plural = value > 1 ? "s" : "";
            return string.Format("about {0} {1}{2} ago", value, interval.Label, plural);
        }

        /// <summary>
        /// Reads one line without echo, writing an asterisk for each accepted key, and ends at
        /// Enter, which also moves to a new line. Any other key adds its KeyChar, even a key that
        /// has no printable character.
        /// </summary>
        public static string ReadPassword()
        {
            var enter = false;
            var sb = new StringBuilder();
            while (!enter)
            {
                // Keys are intercepted so the typed characters never echo. Backspace erases one
                // asterisk and shrinks the buffer, only when it is not empty.
                var key = Console.ReadKey(intercept: true);
                switch (key.Key)
                {
                    case ConsoleKey.Backspace:
                        if (sb.Length > 0)
                        {
                            Console.Write("\b \b");
                            sb.Remove(sb.Length - 1, 1);
                        }
                        break;
                    case ConsoleKey.Enter:
                        Console.WriteLine();
                        enter = true;
                        break;
                    default:
                        Console.Write('*');
                        sb.Append(key.KeyChar);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void ShowHelp()
        {
string[]
help={
"tweetc - commmand line twitter client (10/25/2009)",
"",
"usage: tweetc [option] [message]",
"",
"examples:",
"  tweetc Hi Mom!               :tweet your Mom",
"  tweetc                       :get new tweets, mentions, messages",
"  tweetc -f                    :get new tweets",
"  tweetc -f50                  :get last 50 tweets (limit 200)",
"  tweetc -m                    :get new mentions",
"  tweetc -m50                  :get last 50 mentions (limit 200)",
"  tweetc -d                    :get new direct messages",
"  tweetc -d50                  :get last 50 messages (limit 200)",
"  tweetc -r2133234578 Rock-on! :reply (coming soon)",
"  tweetc -rt2133234578         :retweet (coming soon)",
"  tweetc -Green                :set text color to green",
"  tweetc -sDarkGreen           :set separator color to dark green",
"  tweetc -reset                :erase all remembered settings",
"  tweetc -h                    :help",
"",
"Only ONE option per command. Everything after the option is the message",
"",
"Quotes for messages are optional and needed only to preserve spacing. Example:",
"  tweetc Hi Mom!",
"",
"is the same as",
"  tweetc \"Hi Mom!\"",
"",
"If tweetc takes more than a few seconds to fetch updates, it is likely that",
"\"Automatic Proxy Dection\" (APD) is enabled. If you don't need APD, turn it",
"off (Control Panel) and tweetc will fetch updates noticably faster.",
"",
"Valid color names:",
"  Black",
"  DarkBlue",
"  DarkGreen",
"  DarkCyan",
"  DarkRed",
"  DarkMagenta",
"  DarkYellow",
"  Gray",
"  DarkGray",
"  Blue",
"  Green",
"  Cyan",
"  Red",
"  Magenta",
"  Yellow",
"  White",
"",
"http://software-home.example for more information. Donations appreciated!",
};

            for (var row=0; row<help.Length; row++)
                Console.WriteLine(help[row]);
        }

        /// <summary>
        /// Environment.Exit ends the process from inside the current step, so the color and cursor
        /// are restored here first.
        /// </summary>
        private static void ExitNow()
        {
            Console.ResetColor();
            Console.CursorVisible = true;
            Environment.Exit(0);
        }
    }
}
