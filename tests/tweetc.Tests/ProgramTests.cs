/*
 * Runs the built tweetc end to end as a child process. Session copies the build output into a
 * folder per login and points its config at a freshly started stub service, adding the login's
 * credentials. It then launches the copy under its own HOME and captures the exit code with stdout
 * and stderr. Each test builds its own Session, so the stub starts with no statuses and ids begin
 * at 1. Runs for the same login reuse one folder and HOME, so whatever the program saves between
 * runs carries over, which the "No new updates" checks rely on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace tweetc.Tests
{
    /// <summary>
    /// Runs copies of the built program as child processes, one copy and one fresh HOME for each
    /// login, optionally against the stand-in service, which knows alice and bob with the
    /// password "secret".
    /// </summary>
    sealed class Session : IDisposable
    {
        /// <summary>
        /// Built and Stub come from this test's output path with the test project's part swapped
        /// for the sibling project's. For example, .../tests/tweetc.Tests/bin/Debug/X/ becomes
        /// .../src/tweetc/bin/Debug/X/, so both projects must be built with the same configuration
        /// and target.
        /// </summary>
        static readonly string Tests = Path.Combine("tests", "tweetc.Tests");
        static readonly string Built = AppContext.BaseDirectory.Replace(Tests, Path.Combine("src", "tweetc"));
        static readonly string Stub = AppContext.BaseDirectory.Replace(Tests, Path.Combine("stubs", "StatusService"));

        /// <summary>
        /// Created as soon as a Session is constructed; Dispose deletes it and every login folder
        /// under it.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("tweetc").FullName;
        readonly Process service;
        /// <summary>
        /// Port 1 is kept only when no service is started; the tests that use it expect the program
        /// to finish before making any request.
        /// </summary>
        readonly string url = "http://127.0.0.1:1/";

        public bool Colour { get; set; }

        public Session(bool withService = true)
        {
            if (!withService)
                return;
            // Binding to port 0 makes the system pick a free port, which is then released so the
            // stub can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            url = "http://127.0.0.1:" + port + "/";
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (var arg in new[] { Path.Combine(Stub, "StatusService.dll"), port, "alice:secret", "bob:secret" })
                start.ArgumentList.Add(arg);
            service = Process.Start(start);
            // Blocks until the stub prints its first line, so no run starts before the listener is
            // up.
            Assert.StartsWith("listening", service.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Runs the program signed in as "NAME:PASSWORD", or with no login when that is null,
        /// answering any prompt with an empty line.
        /// </summary>
        public (int Exit, string Output) Run(string login, params string[] args)
        {
            // A ':' in the program's path would stop the runtime from starting.
            var root = Path.Combine(dir, login?.Replace(':', '_') ?? "none");
            var app = Path.Combine(root, "app");
            var home = Path.Combine(root, "home");
            // Only the first run for a login copies the build and writes the config; later runs
            // reuse both.
            if (!Directory.Exists(app))
            {
                Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
                Directory.CreateDirectory(app);
                foreach (var file in Directory.GetFiles(Built))
                    File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
                var config = Path.Combine(app, "tweetc.dll.config");
                var settings = login == null ? "" : Setting("UserName", login.Split(':')[0]) + Setting("Password", login.Split(':')[1]);
                // The regex puts the service URL into every value element already in the config.
                // The new UserName and Password settings are added after that replace, so their
                // values are not overwritten. With no login, none are added, and the program has
                // to prompt for a user name.
                File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "<value>.*</value>", "<value>" + url + "</value>")
                    .Replace("</tweetc.Properties.Settings>", settings + "</tweetc.Properties.Settings>"));
            }
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(app, "tweetc.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // A separate HOME per login keeps each copy's saved state apart from the others and
            // from the real user's.
            start.Environment["HOME"] = home;
            if (Colour)
            {
                // These let the .NET console write ANSI colour codes even though stdout is
                // redirected to a pipe.
                start.Environment["DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION"] = "1";
                start.Environment["TERM"] = "xterm";
            }
            using var process = Process.Start(start);
            process.StandardInput.Write("\n");
            // One empty line answers the first prompt, and closing stdin makes any further read
            // see end of input.
            process.StandardInput.Close();
            // Reading stderr asynchronously while stdout is read to the end stops the child from
            // blocking on a full stderr pipe.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            // Stderr is appended after all of stdout, so assertions cannot rely on how the two
            // streams interleave.
            return (process.ExitCode, output + error.Result);
        }

        static string Setting(string name, string value)
        {
            // The settings reader needs some text between </value> and </setting>.
            return "<setting name=\"" + name + "\" serializeAs=\"String\"><value>" + value + "</value>\n</setting>";
        }

        public void Dispose()
        {
            // service is null when the Session was made without a service.
            service?.Kill();
            service?.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    public class ProgramTests
    {
        const string Alice = "alice:secret", Bob = "bob:secret";

        [Theory]
        [InlineData("-h")]
        [InlineData("-?")]
        public void HelpPrintsUsageAndExits(string option)
        {
            using var session = new Session(false);
            // Help must exit before prompting, even with a message after the option.
            var (exit, output) = session.Run(null, option, "Hi Mom!");
            Assert.Equal(0, exit);
            Assert.Contains("usage: tweetc [option] [message]", output);
            Assert.DoesNotContain("user name:", output);
        }

        [Fact]
        public void EmptyUserNameEndsBeforeAnyRequest()
        {
            using var session = new Session(false);
            var (exit, output) = session.Run(null);
            Assert.Equal(0, exit);
            // The prompt is the whole output; the empty answer ends the program with exit code 0.
            Assert.Equal("user name: ", output);
        }

        [Fact]
        public void PostShowsInFriendsOnceUntilReset()
        {
            using var session = new Session();
            // The two arguments are posted as one status, "Hi Mom!".
            Assert.Equal(0, session.Run(Bob, "Hi", "Mom!").Exit);
            var first = session.Run(Alice, "-f").Output;
            // The name is padded to 21 columns ("bob" plus 18 spaces) before the text.
            Assert.Contains("bob                  Hi Mom!", first);
            Assert.Contains("[id=1]", first);
            Assert.Contains("No new updates", session.Run(Alice, "-f").Output);
            // After -reset prints "ok", the same status counts as new again.
            Assert.Equal("ok\n", session.Run(Alice, "-reset").Output);
            Assert.Contains("Hi Mom!", session.Run(Alice, "-f").Output);
        }

        [Fact]
        public void CountShowsNewestOldestFirst()
        {
            using var session = new Session();
            foreach (var text in new[] { "first", "second", "third" })
                session.Run(Bob, text);
            // The stub returns the two newest, third then second. Finding second before third
            // shows the program prints them oldest first.
            var output = session.Run(Alice, "-f2").Output;
            Assert.DoesNotContain("first", output);
            Assert.Matches(@"bob +second\n(.|\n)*bob +third\n", output);
        }

        [Fact]
        public void MentionsAndMessagesShowOnlyTheirOwn()
        {
            using var session = new Session();
            // The stub turns "d alice psst" into a direct message to alice with the text "psst".
            foreach (var text in new[] { "@alice hi", "d alice psst", "plain" })
                session.Run(Bob, text);
            var mentions = session.Run(Alice, "-m").Output;
            Assert.Contains("@alice hi", mentions);
            Assert.DoesNotContain("plain", mentions);
            Assert.DoesNotContain("psst", mentions);
            var messages = session.Run(Alice, "-d").Output;
            Assert.Contains("psst", messages);
            Assert.DoesNotContain("@alice hi", messages);
        }

        [Fact]
        public void UnknownOptionStillShowsMessagesMentionsFriendsInOrder()
        {
            using var session = new Session();
            session.Run(Bob, "@alice hi");
            session.Run(Bob, "d alice psst");
            var output = session.Run(Alice, "-x", "not posted").Output;
            // An unknown option is reported and then treated like no option: messages, mentions
            // and friends in that order, with nothing posted. The public "@alice hi" shows under
            // both Mentions and Friends.
            Assert.Matches(@"^-x not recognized\nMessages\.*\nbob +psst\n(.|\n)*Mentions\.*\nbob +@alice hi\n(.|\n)*Friends\.*\nbob +@alice hi\n", output);
            Assert.DoesNotContain("not posted", session.Run(Bob, "-f").Output);
            // A bare "-" is also unrecognized. Alice has already seen the direct message, so
            // Messages now reports nothing new.
            Assert.Matches(@"^- not recognized\nMessages\.*\nNo new updates\n", session.Run(Alice, "-").Output);
        }

        [Fact]
        public void ColoursTextAndSeparator()
        {
            using var session = new Session { Colour = true };
            session.Run(Bob, "Hi");
            var output = session.Run(Alice, "-red", "-sblue", "-f").Output;
            // ESC[31m is ANSI red for the status text and ESC[34m blue for the "- about" line,
            // chosen by -red and -sblue.
            Assert.Contains("\u001b[31mbob                  Hi", output);
            Assert.Contains("\u001b[34m- about", output);
        }

        [Fact]
        public void WrongPasswordFailsWithoutPosts()
        {
            using var session = new Session();
            session.Run(Bob, "Hi");
            // The stub answers the wrong password with 401, so the run must fail and show neither
            // posts nor an empty-timeline message.
            var (exit, output) = session.Run("alice:wrong", "-f");
            Assert.NotEqual(0, exit);
            Assert.DoesNotContain("bob", output);
            Assert.DoesNotContain("No new updates", output);
        }

        [Fact]
        public void LongTextWrapsUnderTheName()
        {
            using var session = new Session();
            session.Run(Bob, "The quick brown fox jumps over the lazy dog and keeps running far away");
            // The first line is 21 + 53 = 74 columns, and adding " running" would make 82, so the
            // wrap keeps lines under a limit in that range. Continuation lines and the "- about"
            // line are indented 21 spaces, under the text rather than the name.
            Assert.Matches("bob                  The quick brown fox jumps over the lazy dog and keeps\n {21}running far away\n {21}- about \\d+ seconds? ago \\[id=1\\]\n", session.Run(Alice, "-f").Output);
        }
    }
}
