// Stand-in for the status service that tweetc talks to: a small in-memory version of the four
// XML calls it makes, so that tweetc can be tried and tested on this machine.
// Usage: StatusService PORT NAME:PASSWORD [NAME:PASSWORD...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace StatusService
{
    class Status
    {
        public int Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Text { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    class Program
    {
        static readonly List<Status> Statuses = new List<Status>();

        static void Main(string[] args)
        {
            var accounts = args.Skip(1).Select(a => a.Split(':', 2)).ToDictionary(a => a[0], a => a[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:{0}/", args[0]);
            while (true)
            {
                var context = listener.GetContext();
                using (var response = context.Response)
                {
                    var user = SignedIn(context.Request, accounts);
                    if (user == null)
                    {
                        response.StatusCode = 401;
                        // Closing the connection sends the signed-in retry on a new one; the listener may
                        // drop this one after a 401, even while the client reuses it.
                        response.KeepAlive = false;
                        response.AddHeader("WWW-Authenticate", "Basic realm=\"StatusService\"");
                        continue;
                    }
                    var answer = Answer(context.Request, user);
                    if (answer == null)
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var body = Encoding.UTF8.GetBytes(answer.ToString());
                    response.ContentType = "application/xml; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        static string SignedIn(HttpListenerRequest request, Dictionary<string, string> accounts)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
                return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            string password;
            return pair.Length == 2 && accounts.TryGetValue(pair[0], out password) && password == pair[1] ? pair[0] : null;
        }

        static XElement Answer(HttpListenerRequest request, string user)
        {
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /statuses/update.xml":
                    string form;
                    using (var reader = new System.IO.StreamReader(request.InputStream))
                        form = reader.ReadToEnd();
                    var status = new Status { Id = Statuses.Count + 1, From = user, Text = WebUtility.UrlDecode(form.Split('&').Select(f => f.Split('=', 2)).Where(f => f[0] == "status").Select(f => f[1]).FirstOrDefault() ?? string.Empty), CreatedAt = DateTime.UtcNow };
                    // "d NAME text" is a direct message to NAME.
                    var words = status.Text.Split(' ', 3);
                    if (words.Length == 3 && words[0] == "d")
                    {
                        status.To = words[1];
                        status.Text = words[2];
                    }
                    Statuses.Add(status);
                    return ToXml(status);
                case "GET /statuses/friends_timeline.xml":
                    return Timeline(request, Statuses.Where(s => s.To == null));
                case "GET /statuses/mentions.xml":
                    return Timeline(request, Statuses.Where(s => s.To == null && s.Text.Contains("@" + user)));
                case "GET /direct_messages.xml":
                    return Timeline(request, Statuses.Where(s => s.To == user));
            }
            return null;
        }

        static XElement Timeline(HttpListenerRequest request, IEnumerable<Status> statuses)
        {
            int count, sinceId;
            if (!int.TryParse(request.QueryString["count"], out count))
                count = 20;
            if (int.TryParse(request.QueryString["since_id"], out sinceId))
                statuses = statuses.Where(s => s.Id > sinceId);
            return new XElement("statuses", statuses.OrderByDescending(s => s.Id).Take(Math.Min(count, 200)).Select(ToXml));
        }

        static XElement ToXml(Status status)
        {
            return new XElement("status",
                new XElement("id", status.Id),
                new XElement("text", status.Text),
                new XElement("created_at", status.CreatedAt.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture)),
                new XElement("user", new XElement("name", status.From)));
        }
    }
}
