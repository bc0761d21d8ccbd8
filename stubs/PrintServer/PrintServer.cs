// A stand-in for the print server that the library talks to, for tests and tries on this machine:
// an HttpListener on 127.0.0.1 that answers the client's paths from an accounts file and from what
// it is sent, keeping tokens, jobs and messages in memory. It is not the real server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrintServerStub
{
    public class PrintJob
    {
        public string Id, User, Name, DocPath, PageCount, Duplex, Color, PageSize;
        public DateTime SubmitTime;
        public byte[] Data;
    }

    public class Session
    {
        public string User, IsFromMessage, ListenPort;
    }

    public class PrintServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly HttpListener listener = new HttpListener();
        private readonly string fileRoot;
        private int lastJobId;
        private string did;

        /// <summary>kind ("user", "admin", "mac", "ip", "domain") → key → password or bound user</summary>
        private readonly Dictionary<string, Dictionary<string, string>> accounts = new Dictionary<string, Dictionary<string, string>>();

        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        public readonly List<PrintJob> Jobs = new List<PrintJob>();
        public readonly List<KeyValuePair<string, string>> Messages = new List<KeyValuePair<string, string>>();
        public readonly HashSet<string> SetupClients = new HashSet<string>();

        public PrintServer(int port, string accountsFile, string fileRoot)
        {
            this.fileRoot = fileRoot;
            foreach (string kind in new[] { "user", "admin", "mac", "ip", "domain" })
            {
                accounts[kind] = new Dictionary<string, string>();
            }
            foreach (string line in File.ReadAllLines(accountsFile))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && accounts.ContainsKey(fields[0]))
                {
                    accounts[fields[0]][fields[1]] = fields[2];
                }
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono PrintServer.exe <port> <accounts file> [folder of served files]");
                Environment.Exit(2);
            }
            using (PrintServer server = new PrintServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "."))
            {
                server.Start();
                Console.WriteLine("print server stand-in listening on http://127.0.0.1:" + args[0] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception e)
                {
                    did = "failed: " + e.Message;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> " + did);
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string fileName = null;
            byte[] fileData = null;
            NameValueCollection form = request.HttpMethod == "POST" ? ReadForm(request, out fileName, out fileData) : request.QueryString;
            JObject answer;
            switch (request.Url.AbsolutePath)
            {
                case "/printcloud/printservice/clientsetup":
                    answer = ClientSetup(form);
                    break;
                case "/printhub/printservice/authbyuserpwd":
                    answer = LogIn(Checked("user", form["username"], form["pwd"]), form);
                    break;
                case "/printhub/printservice/authByMac":
                    answer = LogIn(Bound("mac", form["mac"]), form);
                    break;
                case "/printhub/printservice/authByIP":
                    answer = LogIn(Bound("ip", request.RemoteEndPoint.Address.ToString()), form);
                    break;
                case "/printhub/printservice/authByDomainUser":
                    answer = LogIn(Bound("domain", form["domain"] + "\\" + form["domainUser"]), form);
                    break;
                case "/printhub/printservice/fileupload":
                    answer = Upload(form, fileName, fileData);
                    break;
                case "/printhub/printservice/getJobList":
                    answer = JobList(form);
                    break;
                case "/printhub/api/sdk/deleteJob":
                    answer = DeleteJobs(form);
                    break;
                case "/printhub/printservice/messageClientExit":
                    answer = WithSession(form, session =>
                    {
                        Sessions.Remove(form["token"]);
                        did = "logged out " + session.User + ", token " + form["token"] + " dropped";
                    });
                    break;
                case "/printhub/printservice/sendShareMessage":
                    answer = WithSession(form, session =>
                    {
                        Messages.Add(new KeyValuePair<string, string>(session.User, form["message"]));
                        did = "kept share message of " + session.User + ": " + form["message"];
                    });
                    break;
                case "/printhub/printservice/jobCompleted":
                    answer = JobCompleted(form);
                    break;
                default:
                    ServeFile(context);
                    return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private string Bound(string kind, string key)
        {
            string value;
            return key != null && accounts[kind].TryGetValue(key, out value) ? value : null;
        }

        /// <summary>The name when it is of that kind and the password is its own, else null.</summary>
        private string Checked(string kind, string name, string password)
        {
            string own = Bound(kind, name);
            return own != null && own == password ? name : null;
        }

        private static JObject Answer(string code, string err)
        {
            JObject jo = new JObject { { "code", code } };
            if (err != null)
            {
                jo["err"] = err;
            }
            return jo;
        }

        private JObject ClientSetup(NameValueCollection query)
        {
            if (Checked("admin", query["adminName"], query["adminPwd"]) == null)
            {
                did = "client setup refused: wrong admin " + query["adminName"];
                return Answer("92", "Wrong administrator name or password");
            }
            SetupClients.Add(query["clientMac"]);
            did = "client " + query["clientMac"] + " set up";
            return Answer("01", null);
        }

        private JObject LogIn(string user, NameValueCollection query)
        {
            if (user == null)
            {
                did = "log-in refused";
                return Answer("92", "Unknown user or wrong password");
            }
            string token = Guid.NewGuid().ToString("N");
            Sessions[token] = new Session { User = user, IsFromMessage = query["isfrommessage"], ListenPort = query["listenPort"] };
            did = "logged in " + user + ", token " + token + ", isfrommessage " + query["isfrommessage"] + ", listenPort " + query["listenPort"];
            JObject jo = Answer("01", null);
            jo["token"] = token;
            jo["userid"] = user;
            return jo;
        }

        private JObject WithSession(NameValueCollection form, Action<Session> action)
        {
            Session session;
            if (form["token"] == null || !Sessions.TryGetValue(form["token"], out session))
            {
                did = "refused: unknown token " + form["token"];
                return Answer("91", "Unknown token, log in again");
            }
            action(session);
            return Answer("01", null);
        }

        private JObject Upload(NameValueCollection form, string fileName, byte[] fileData)
        {
            return WithSession(form, session =>
            {
                JObject properties = new JObject();
                try
                {
                    properties = JObject.Parse(form["printProperties"]);
                }
                catch (Exception)
                {
                    // no print properties in JSON: the job keeps the defaults
                }
                string docPath = form["docFileName"];
                PrintJob job = new PrintJob
                {
                    Id = (++lastJobId).ToString(),
                    User = session.User,
                    Name = fileName ?? (docPath == null ? "" : docPath.Substring(docPath.LastIndexOfAny(new[] { '/', '\\' }) + 1)),
                    DocPath = docPath,
                    Data = fileData,
                    SubmitTime = DateTime.UtcNow,
                    PageCount = (string)properties["pagecount"] ?? "0",
                    Duplex = (string)properties["duplex"] ?? "OneSided",
                    Color = (string)properties["color"] ?? "Grayscale",
                    PageSize = (string)properties["pagesize"] ?? "",
                };
                Jobs.Add(job);
                did = "job " + job.Id + " '" + job.Name + "' of " + job.User + " stored, " + (fileData == null ? 0 : fileData.Length)
                    + " bytes, path " + docPath + ", printer " + form["defPrinterId"];
            });
        }

        private JObject JobList(NameValueCollection query)
        {
            JArray list = new JArray();
            JObject answer = WithSession(query, session =>
            {
                foreach (PrintJob job in Jobs.Where(j => j.User == session.User))
                {
                    list.Add(new JObject
                    {
                        { "id", job.Id },
                        { "name", job.Name },
                        { "submittime", ((long)(job.SubmitTime - Epoch).TotalMilliseconds).ToString() },
                        { "pagecount", job.PageCount },
                        { "duplex", job.Duplex },
                        { "color", job.Color },
                        { "pagesize", job.PageSize },
                    });
                }
                did = list.Count + " jobs of " + session.User + " listed";
            });
            if ((string)answer["code"] == "01")
            {
                answer["joblist"] = list;
            }
            return answer;
        }

        private JObject DeleteJobs(NameValueCollection query)
        {
            return WithSession(query, session =>
            {
                string[] ids = (query["jobs"] ?? "").Split(',');
                int removed = Jobs.RemoveAll(j => j.User == session.User && ids.Contains(j.Id));
                did = removed + " jobs of " + session.User + " deleted: " + query["jobs"];
            });
        }

        private JObject JobCompleted(NameValueCollection form)
        {
            int removed = Jobs.RemoveAll(j => j.DocPath != null && j.DocPath == form["docFilePath"]);
            did = "job " + form["docName"] + " at " + form["docFilePath"] + (removed > 0 ? " completed" : " not found");
            return removed > 0 ? Answer("01", null) : Answer("404", "No job at " + form["docFilePath"]);
        }

        private void ServeFile(HttpListenerContext context)
        {
            string file = Path.Combine(fileRoot, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (!File.Exists(file))
            {
                context.Response.StatusCode = 404;
                did = "404, no file " + file;
                return;
            }
            byte[] bytes = File.ReadAllBytes(file);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            did = "served " + file + ", " + bytes.Length + " bytes";
        }

        /// <summary>Reads a multipart/form-data body: its fields, and the file part's name and bytes.</summary>
        private static NameValueCollection ReadForm(HttpListenerRequest request, out string fileName, out byte[] fileData)
        {
            NameValueCollection form = new NameValueCollection();
            fileName = null;
            fileData = null;
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Latin1))
            {
                body = reader.ReadToEnd();
            }
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!boundary.Success)
            {
                return form;
            }
            foreach (string part in ("\r\n" + body).Split(new[] { "\r\n--" + boundary.Groups[1].Value }, StringSplitOptions.None).Skip(1))
            {
                int headerEnd = part.IndexOf("\r\n\r\n");
                if (part.StartsWith("--") || headerEnd < 0)
                {
                    continue;
                }
                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 4);
                Match name = Regex.Match(headers, "[ ;]name=\"([^\"]*)\"");
                Match file = Regex.Match(headers, "[ ;]filename=\"([^\"]*)\"");
                if (file.Success)
                {
                    fileName = Encoding.UTF8.GetString(Latin1.GetBytes(file.Groups[1].Value));
                    fileData = Latin1.GetBytes(content);
                }
                else if (name.Success)
                {
                    form[name.Groups[1].Value] = Encoding.UTF8.GetString(Latin1.GetBytes(content));
                }
            }
            return form;
        }
    }
}
