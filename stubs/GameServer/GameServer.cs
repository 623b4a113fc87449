// Stand-in for the browser game's server, so that Report_Tool can log in and fetch reports on this
// machine. It is not the game: it knows one account, and renders its report list pages and report
// pages from a JSON data file (reports.json beside this file), in the markup that ReportUtility
// reads. Start: mono GameServer.exe PORT NAME PASSWORD reports.json (it listens on 127.0.0.1).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace GameServer
{
    public class Program
    {
        private static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1], args[2], args[3]);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            server.Start();
            Console.WriteLine($"Game server stand-in on {server.URL} for {args[1]}; Ctrl+C stops it.");
            stop.WaitOne();
            server.Stop();
        }
    }

    public class Side
    {
        public string Player { get; set; }
        public string Alliance { get; set; }
        public string Village { get; set; }
        public List<int> Troops { get; set; }
    }

    /// <summary>
    /// A transfer report has a sender and a receiver, a scout report an attacker and a defender.
    /// </summary>
    public class ReportData
    {
        public int Id { get; set; }
        public string Time { get; set; }
        public Side Sender { get; set; }
        public Side Receiver { get; set; }
        public Side Attacker { get; set; }
        public Side Defender { get; set; }
        public List<int> Resources { get; set; }
    }

    public class ServerData
    {
        public List<ReportData> Transfers { get; set; }
        public List<ReportData> Scouts { get; set; }
    }

    public class Server
    {
        public const int PageSize = 5;

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _sessions = new ConcurrentDictionary<string, bool>();
        private readonly string _name;
        private readonly string _password;
        private Thread _loop;

        public ServerData Data { get; }

        public string URL { get; }

        public Server(int port, string name, string password, string dataPath)
        {
            _name = name;
            _password = password;
            Data = JsonSerializer.Deserialize<ServerData>(File.ReadAllText(dataPath));
            URL = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(URL + "/");
        }

        public void Start()
        {
            _listener.Start();
            _loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            });
            _loop.Start();
        }

        public void Stop()
        {
            _listener.Stop();
            _listener.Close();
            _loop.Join();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string id = request.QueryString["id"];
            if (path == "/login.php" && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                if (form["name"] != _name || form["password"] != _password)
                {
                    Write(context, 200, LoginPage(form["name"] != _name ? "The player name is unknown." : "The password is wrong."));
                    return;
                }
                string session = Guid.NewGuid().ToString("N");
                _sessions[session] = true;
                context.Response.AppendHeader("Set-Cookie", "sid=" + session + "; path=/");
                Redirect(context, "/dorf1.php");
            }
            else if (path == "/" || path == "/login.php")
            {
                Write(context, 200, LoginPage(null));
            }
            else if (request.Cookies["sid"] == null || !_sessions.ContainsKey(request.Cookies["sid"].Value))
            {
                Redirect(context, "/login.php");
            }
            else if (path == "/dorf1.php")
            {
                Write(context, 200, Page("Village overview", "<h1>" + Encode(_name) + "</h1>"));
            }
            else if ((path == "/report/other" || path == "/report/scouting") && id != null)
            {
                ReportData report = (path == "/report/other" ? Data.Transfers : Data.Scouts).FirstOrDefault(r => r.Id.ToString() == id);
                Write(context, report == null ? 404 : 200, report == null ? Page("Report", "No such report.") : ReportPage(report));
            }
            else if (path == "/report/other" || path == "/report/scouting")
            {
                int.TryParse(request.QueryString["page"] ?? "1", out int page);
                Write(context, 200, ListPage(path, path == "/report/other" ? Data.Transfers : Data.Scouts, Math.Max(page, 1), request.QueryString["opt"]));
            }
            else
            {
                Write(context, 404, Page("Not found", "Not found."));
            }
        }

        private static string LoginPage(string error)
        {
            string form = "<form method=\"post\" action=\"/login.php\"><input name=\"name\"><input name=\"password\" type=\"password\">"
                + "<button name=\"s1\" value=\"Login\">Login</button></form>";
            return Page("Login", (error == null ? "" : "<div class=\"error LTR\">" + Encode(error) + "</div>") + form);
        }

        private static string ListPage(string path, List<ReportData> reports, int page, string opt)
        {
            var body = new StringBuilder("<table id=\"overview\"><tbody>\n");
            foreach (ReportData report in reports.Skip((page - 1) * PageSize).Take(PageSize))
            {
                body.Append($"<tr><td class=\"sub\"><a href=\"{path}?id={report.Id}\">{Encode(Subject(report))}</a></td><td class=\"dat\">{report.Time}</td></tr>\n");
            }
            body.Append("</tbody></table>\n");
            int pages = (reports.Count + PageSize - 1) / PageSize;
            if (pages > 1)
            {
                body.Append("<div class=\"paginator\">");
                for (int i = 1; i <= pages; i++)
                {
                    body.Append($"<a class=\"number\" href=\"{path}?page={i}&amp;opt={Encode(HttpUtility.UrlEncode(opt))}\">{i}</a> ");
                }
                body.Append("</div>\n");
            }
            return Page("Reports", body.ToString());
        }

        private static string ReportPage(ReportData report)
        {
            var body = new StringBuilder("<div id=\"reportWrapper\">\n");
            body.Append($"<div class=\"subject\">{Encode(Subject(report))}</div>\n<div class=\"time\">{report.Time}</div>\n");
            var roles = new[] { ("sender", report.Sender), ("receiver", report.Receiver), ("attacker", report.Attacker), ("defender", report.Defender) };
            foreach ((string role, Side side) in roles.Where(r => r.Item2 != null))
            {
                body.Append($"<div class=\"role {role}\"><a class=\"player\" href=\"/profile?name={Encode(HttpUtility.UrlEncode(side.Player))}\">{Encode(side.Player)}</a> ");
                if (side.Alliance != null)
                {
                    body.Append($"<a class=\"alliance\" href=\"/alliance?name={Encode(HttpUtility.UrlEncode(side.Alliance))}\">{Encode(side.Alliance)}</a> ");
                }
                body.Append($"<a class=\"village\" href=\"/karte.php\">{Encode(side.Village)}</a>\n");
                if (side.Troops != null)
                {
                    body.Append("<table class=\"units\"><tr>" + string.Concat(side.Troops.Select(t => $"<td>{t}</td>")) + "</tr></table>\n");
                }
                body.Append("</div>\n");
            }
            body.Append("<div class=\"resources\">" + string.Concat(report.Resources.Select((r, i) => $"<span class=\"r{i + 1}\">{r}</span>")) + "</div>\n</div>");
            return Page("Report", body.ToString());
        }

        private static string Subject(ReportData report)
        {
            return report.Sender != null
                ? report.Sender.Player + " sends resources to " + report.Receiver.Player
                : report.Attacker.Player + " scouts " + report.Defender.Player;
        }

        private static string Page(string title, string body)
        {
            return $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title></head>\n<body>\n{body}\n</body></html>\n";
        }

        private static string Encode(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        private static void Redirect(HttpListenerContext context, string path)
        {
            context.Response.StatusCode = 302;
            context.Response.AppendHeader("Location", new Uri(context.Request.Url, path).ToString());
            context.Response.Close();
        }

        private static void Write(HttpListenerContext context, int status, string html)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
