// Stand-in for Zoho's accounts, CRM and Support servers: serves the records of a JSON data file over
// HTTP on 127.0.0.1, in the reply shapes that the plug-in parses.
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ZohoServer
{
    public class ZohoServer
    {
        private const int MaxRows = 200;
        private readonly JObject _data;
        private readonly HttpListener _listener = new HttpListener();
        // Issued tokens and the scope each was issued for.
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();

        public ZohoServer(JObject Data, int Port)
        {
            _data = Data;
            Address = new Uri($"http://127.0.0.1:{Port}/");
            _listener.Prefixes.Add(Address.ToString());
        }

        public Uri Address { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext Context)
        {
            string path = Context.Request.Url.AbsolutePath;
            NameValueCollection query = Context.Request.QueryString;
            Match crm = Regex.Match(path, "^/crm/private/json/([^/]+)/getRecords$");
            Match support = Regex.Match(path, "^/api/json/([^/]+)/getrecords$");
            string reply;
            if (path == "/apiauthtoken/nb/create")
            {
                if (Context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(Context.Request.InputStream))
                    {
                        query = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    }
                }
                reply = CreateToken(query["SCOPE"], query["EMAIL_ID"], query["PASSWORD"]);
            }
            else if (crm.Success)
            {
                reply = IssuedFor(query["authtoken"], "ZohoCRM/crmapi") && query["scope"] == "crmapi"
                    ? Records((JObject)_data["crm"], crm.Groups[1].Value, "FL", query["fromIndex"], query["toIndex"])
                    : Error("4834", "Invalid Ticket Id");
            }
            else if (support.Success)
            {
                string module = support.Groups[1].Value;
                if (!IssuedFor(query["authtoken"], "ZohoSupport/supportapi"))
                {
                    reply = "Invalid authtoken";
                }
                else if (query["portal"] != (string)_data["portal"] || query["department"] != (string)_data["department"])
                {
                    reply = Error("4500", "No such portal or department");
                }
                else
                {
                    reply = Records((JObject)_data["support"], char.ToUpperInvariant(module[0]) + module.Substring(1), "fl", query["fromindex"], query["toindex"]);
                }
            }
            else
            {
                Context.Response.StatusCode = 404;
                reply = "Not found";
            }

            byte[] body = Encoding.UTF8.GetBytes(reply);
            Context.Response.ContentLength64 = body.Length;
            Context.Response.OutputStream.Write(body, 0, body.Length);
            Context.Response.Close();
        }

        private string CreateToken(string Scope, string Email, string Password)
        {
            string password = (string)_data["users"][Email ?? ""];
            if (password == null)
            {
                return "RESULT=FALSE\nCAUSE=NO_SUCH_USER\n";
            }
            if (password != Password)
            {
                return "RESULT=FALSE\nCAUSE=INVALID_PASSWORD\n";
            }
            string token = Guid.NewGuid().ToString("N");
            // Issued tokens live only in this process's memory, so a restart refuses every earlier
            // token. Zoho, by contrast, keeps an issued authtoken until it is removed.
            _tokens[token] = Scope;
            return $"RESULT=TRUE\nAUTHTOKEN={token}\n";
        }

        private bool IssuedFor(string Token, string Scope)
        {
            string scope;
            return Token != null && _tokens.TryGetValue(Token, out scope) && scope == Scope;
        }

        // Rows fromIndex to toIndex, 1-based and inclusive, of one module; one row is the object
        // itself, not an array.
        private static string Records(JObject Modules, string Module, string FieldsKey, string FromIndex, string ToIndex)
        {
            JArray records = Modules[Module] as JArray;
            int from, to;
            if (records == null || !int.TryParse(FromIndex, out from) || !int.TryParse(ToIndex, out to) || from < 1 || to < from)
            {
                return Error("4600", "Unable to process your request");
            }
            if (to - from + 1 > MaxRows)
            {
                return Error("4999", $"At most {MaxRows} rows may be requested");
            }
            var rows = records.Skip(from - 1).Take(to - from + 1).Select((record, i) => new JObject(
                new JProperty("no", (from + i).ToString()),
                new JProperty(FieldsKey, new JArray(((JObject)record).Properties().Select(field =>
                    new JObject(new JProperty("val", field.Name), new JProperty("content", field.Value))))))).ToList();
            if (rows.Count == 0)
            {
                return Response("nodata", new JObject(new JProperty("code", "4422"), new JProperty("message", "There is no data to show")));
            }
            JToken row = rows.Count == 1 ? (JToken)rows[0] : new JArray(rows);
            return Response("result", new JObject(new JProperty(Module, new JObject(new JProperty("row", row)))));
        }

        private static string Error(string Code, string Message)
        {
            return Response("error", new JObject(new JProperty("code", Code), new JProperty("message", Message)));
        }

        // {"response":{Key:Value}}, the envelope of every CRM and Support reply.
        private static string Response(string Key, JToken Value)
        {
            return new JObject(new JProperty("response", new JObject(new JProperty(Key, Value)))).ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
