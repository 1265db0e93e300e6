// Stand-in for the OptiServer company-data web service: REST API, selection page and WebSocket on
// one port, state in memory, companies, blocks and the current version from data.json. It stands in
// for the sign-in and licence services too: any company key signs in, and no licence is ever granted.
// Usage: mono OptiServer.exe <port> <data.json>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OSUtilityLibraries;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace OptiServer
{
    public class Program
    {
        private class Data { public List<OSCompData> Companies { get; set; } public List<OSBlock> Blocks { get; set; } public string Version { get; set; } }
        private class Session { public string Company; public UserInfo User; }
        private class Export { public OSExports Info; public string Company; public List<OSCompData> Companies; }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Session> tokens = new Dictionary<string, Session>();
        private static readonly Dictionary<string, string> sockets = new Dictionary<string, string>();
        private static readonly List<KeyValuePair<string, UserInfo>> users = new List<KeyValuePair<string, UserInfo>>();
        private static readonly List<Export> exports = new List<Export>();
        private static readonly HashSet<string> lists = new HashSet<string>();
        private static Data data;
        private static WebSocketServiceHost socketHost;

        public static void Main(string[] args)
        {
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(args[1]));
            HttpServer server = new HttpServer(IPAddress.Loopback, int.Parse(args[0]));
            server.AddWebSocketService<Socket>("/ws");
            server.OnGet += (s, e) => Handle(e);
            server.OnPost += (s, e) => Handle(e);
            server.Start();
            socketHost = server.WebSocketServices["/ws"];
            Thread.Sleep(Timeout.Infinite);
        }

        public class Socket : WebSocketBehavior
        {
            protected override void OnOpen()
            {
                Session session;
                lock (sync)
                    if (tokens.TryGetValue(Context.QueryString["token"] ?? "", out session))
                        sockets[ID] = session.Company;
                if (session == null)
                    Context.WebSocket.Close(CloseStatusCode.PolicyViolation, "invalid token");
            }

            protected override void OnClose(CloseEventArgs e)
            {
                lock (sync)
                    sockets.Remove(ID);
            }
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>A JWT-shaped token: a company token's sub is the company, a user token's the user id.</summary>
        private static string Issue(string company, UserInfo user)
        {
            string payload = JsonConvert.SerializeObject(new { sub = user == null ? company : user.UserID, aud = company, iss = "optiserver", jti = Guid.NewGuid().ToString() });
            string token = Base64Url("{\"alg\":\"none\"}") + "." + Base64Url(payload) + "." + Base64Url(Guid.NewGuid().ToString("N"));
            tokens[token] = new Session { Company = company, User = user };
            return token;
        }

        private static void Notify(string company, string destination, WSPayload payload)
        {
            string message = JsonConvert.SerializeObject(new WSMessage { Destination = destination, Payload = payload });
            foreach (string id in sockets.Where(s => s.Value == company).Select(s => s.Key).ToList())
                ThreadPool.QueueUserWorkItem(state => socketHost.Sessions.SendTo(message, id));
        }

        private static Dictionary<string, string> Form(string body)
        {
            return body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')), p => Uri.UnescapeDataString(p[1].Replace('+', ' ')));
        }

        private static string Page(string title, string content)
        {
            return "<html><head><meta charset=\"utf-8\"><title>OptiServer</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + content + "</body></html>";
        }

        private static string Input(string label, string name, string value = "")
        {
            return label == null ? "<input type=\"hidden\" name=\"" + name + "\" value=\"" + WebUtility.HtmlEncode(value) + "\">"
                : "<p>" + label + ": <input name=\"" + name + "\"></p>";
        }

        private static void Handle(HttpRequestEventArgs e)
        {
            string body = new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string header = e.Request.Headers["Authorization"] ?? "";
            string route = e.Request.HttpMethod + " " + e.Request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            string type = "application/json";
            object result;
            lock (sync)
            {
                Session session;
                tokens.TryGetValue(header.StartsWith("Bearer ") ? header.Substring(7) : "", out session);
                Match export = Regex.Match(route, @"^(GET|POST) /exports/(\d+)(/build|/data)?$");
                Export found = export.Success ? exports.FirstOrDefault(x => x.Info.ID.ToString() == export.Groups[2].Value && x.Company == session?.Company) : null;
                if (route == "POST /auth")
                {
                    JObject request = JObject.Parse(body);
                    string company = (string)request["companyKey"];
                    string clientKey = (string)request["clientKey"];
                    result = String.IsNullOrEmpty(company) ? null : new { clientKey = String.IsNullOrEmpty(clientKey) ? Guid.NewGuid().ToString() : clientKey, token = Issue(company, null) };
                }
                else if (route == "GET /update")
                    result = new { version = data.Version };
                else if (route == "GET " || route == "POST /login" || route == "POST /export")
                {
                    type = "text/html";
                    result = SelectionPage(route, e.Request.QueryString, Form(body));
                }
                else if (session == null)
                    result = null;
                else if (route == "POST /user/api-token")
                    result = session.User == null ? null : new { token = Issue(session.Company, session.User) };
                else if (route == "GET /user/info")
                    result = session.User;
                else if (route == "GET /exports")
                    result = exports.Where(x => x.Company == session.Company).Select(x => x.Info).ToList();
                else if (found != null && export.Groups[3].Value == "/build")
                {
                    found.Info.Progress = 100;
                    Notify(found.Company, "export-available", new WSPayload { ExportId = found.Info.ID.ToString() });
                    result = found.Info;
                }
                else if (found != null)
                    result = export.Groups[3].Value == "/data" ? (object)found.Companies : found.Info;
                else if (route == "POST /lists")
                {
                    string name = (string)JObject.Parse(body)["name"];
                    result = new { name };
                    status = lists.Add(session.Company + "\n" + name) ? 201 : 409;
                }
                else if (route == "GET /blocks")
                    result = data.Blocks;
                else
                {
                    result = new { error = "not found" };
                    status = 404;
                }
            }
            if (result == null)
            {
                result = new { error = "unauthorized" };
                status = 401;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(result as string ?? JsonConvert.SerializeObject(result));
            e.Response.StatusCode = status;
            e.Response.ContentType = type + "; charset=utf-8";
            e.Response.ContentLength64 = bytes.Length;
            e.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>The selection page: sign-in form, then the export order.</summary>
        private static string SelectionPage(string route, System.Collections.Specialized.NameValueCollection query, Dictionary<string, string> form)
        {
            Session session;
            string token = route == "GET " ? query["authentication-token"] : form.ContainsKey("token") ? form["token"] : "";
            if (!tokens.TryGetValue(token ?? "", out session))
                return null;
            if (route == "GET ")
                return Page("OptiServer - Anmeldung", "<form method=\"post\" action=\"/login\">" + Input(null, "token", token) + Input(null, "xid", query["X-CLIENT-XID"])
                    + Input("E-Mail", "email") + Input("Vorname", "firstName") + Input("Nachname", "lastName") + "<input type=\"submit\" value=\"Anmelden\"></form>");
            if (route == "POST /login")
            {
                UserInfo user = users.Where(u => u.Key == session.Company && u.Value.Email == form["email"]).Select(u => u.Value).FirstOrDefault();
                if (user == null)
                {
                    user = new UserInfo { UserID = Guid.NewGuid().ToString(), Email = form["email"], Firstname = form["firstName"], Lastname = form["lastName"], Roles = new List<string> { "COMPANY_ROLE.ADMIN" }, Licenses = new List<License>() };
                    users.Add(new KeyValuePair<string, UserInfo>(session.Company, user));
                }
                string login = Issue(session.Company, user);
                Notify(session.Company, "user-login", new WSPayload { Token = login, ExternalID = form["xid"] });
                return Page("Angemeldet: " + user.Firstname + " " + user.Lastname, "<form method=\"post\" action=\"/export\">" + Input(null, "token", login)
                    + Input("Name des Exports", "name") + Input("Ort", "place") + "<input type=\"submit\" value=\"Exportieren\"></form>");
            }
            if (session.User == null)
                return null;
            List<OSCompData> companies = data.Companies.Where(c => c.Address != null && String.Equals(c.Address.City, form["place"], StringComparison.OrdinalIgnoreCase)).ToList();
            OSExports info = new OSExports
            {
                ID = exports.Count + 1,
                Name = form["name"],
                Issuer = session.User.Firstname + " " + session.User.Lastname,
                Buyer = session.Company,
                Exported = companies.Count,
                Price = (companies.Count * 2.5m).ToString("0.00", CultureInfo.InvariantCulture) + " EUR",
                CreateDate = DateTime.Now.ToString("s"),
            };
            exports.Add(new Export { Info = info, Company = session.Company, Companies = companies });
            Notify(session.Company, "export-configure", new WSPayload { ExportId = info.ID.ToString() });
            return Page("Export '" + info.Name + "' bestellt", "<p>" + companies.Count + " Firmen in " + WebUtility.HtmlEncode(form["place"]) + ", Preis " + info.Price + "</p>");
        }
    }
}
