// Stand-in for the business API "Jarvis" and for the orders API, which can't be had here. It
// serves the calls that Models/Jarvis.cs, ContratosController and PuzzleController make, from
// records loaded from JSON (one array per resource) and kept, with what is posted, in memory.
// A text "{M+2}" in the records is the first day of the month two months from now (UTC), and
// "{M-1:yyyyMM}" the same with a format, so that sample data stays current.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JarvisStub
{
    public class JarvisServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string user;
        readonly string password;
        int sessions;

        public JObject Data { get; }

        public JarvisServer(int port, string user, string password, string json)
        {
            this.user = user;
            this.password = password;
            var month = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            Data = JObject.Parse(Regex.Replace(json, @"\{M([+-]\d+)(?::([^}]+))?\}",
                m => month.AddMonths(int.Parse(m.Groups[1].Value)).ToString(m.Groups[2].Success ? m.Groups[2].Value : "yyyy-MM-ddTHH:mm:ss")));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // A request that the listener itself already refused (411) is dropped.
                        try { Handle(context); }
                        catch (ObjectDisposedException) { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            string reply;
            lock (Data)
            {
                reply = Answer(request.HttpMethod, request.Url.AbsolutePath.Trim('/'), request.QueryString,
                    body, request.Headers["Authorization"] ?? "", ref status);
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Answer(string method, string path, NameValueCollection query, string body, string authorization, ref int status)
        {
            if (method == "POST" && path == "login")
            {
                string credentials = authorization.StartsWith("Basic ")
                    ? Encoding.Default.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())) : "";
                if (credentials != user + ":" + password)
                {
                    status = 401;
                    return "{\"message\":\"login recusado\"}";
                }
                return new JObject { ["sessionId"] = Interlocked.Increment(ref sessions), ["userId"] = 1, ["name"] = user, ["username"] = user }.ToString();
            }

            // The orders API, which its caller reaches without credentials.
            if (method == "POST" && path == "api/SalesOrderCheck")
            {
                string order = XElement.Parse(body).Value;
                var record = Data["SalesOrderCheck"].FirstOrDefault(x => (string)x["pedido"] == order);
                return record != null ? record.ToString(Formatting.None)
                    : new JObject { ["pedido"] = order, ["mensagem"] = "Pedido não encontrado" }.ToString(Formatting.None);
            }

            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim() == "")
            {
                status = 401;
                return "{\"message\":\"sem bearer\"}";
            }

            var contracts = (JArray)Data["IframeP4p"];
            var challenges = (JArray)Data["DMDigital_DesafiosClientes"];
            var accepts = (JArray)Data["IframeRequisicaoEspaider"];
            if (method == "GET" && path == "DMDigital_DesafiosClientes")
            {
                return Filter(challenges, query, "ContactId", "CodigoSAP", "DesafioClienteId");
            }
            if (method == "POST" && path == "DMDigital_DesafiosClientes")
            {
                var posted = JArray.Parse(body);
                foreach (JObject record in posted)
                {
                    challenges.Where(x => (string)x["DesafioClienteId"] == (string)record["DesafioClienteId"]).ToList().ForEach(x => x.Remove());
                    challenges.Add(record);
                }
                return posted.ToString();
            }
            if (method == "GET" && path == "IframeP4p")
            {
                // The caller spells ContractInfoId as ContracInfoId.
                if (query["ContracInfoId"] != null)
                {
                    query = new NameValueCollection { { "ContractInfoId", query["ContracInfoId"] } };
                }
                return Filter(contracts, query, "ContractContactId", "ContractInfoId", "ContractCodigoSap");
            }
            if (method == "GET" && path.StartsWith("IframeRequisicaoEspaider/"))
            {
                string contact = path.Substring("IframeRequisicaoEspaider/".Length);
                return new JArray(accepts.Where(x => (string)x["ContactID"] == contact || (string)x["ContactID2"] == contact)).ToString();
            }
            if (method == "POST" && path == "IframeRequisicaoEspaider/accept")
            {
                var posted = JObject.Parse(body);
                var record = accepts.FirstOrDefault(x => (string)x["IDRequisicaoEspaider"] == (string)posted["IDRequisicaoEspaider"]);
                if (record == null)
                {
                    status = 404;
                    return posted.ToString();
                }
                foreach (var field in new[] { "DataAssinatura", "DataAssinatura2", "Aceite" })
                {
                    if (posted[field] != null && posted[field].Type != JTokenType.Null)
                    {
                        record[field] = posted[field];
                    }
                }
                return record.ToString();
            }
            if (method == "GET" && path == "IframeFamiliaTopN")
            {
                var codes = (query["Code"] ?? "").Split(',');
                return new JArray(Data["IframeFamiliaTopN"].Where(x => codes.Contains((string)x["Code"]))).ToString();
            }
            status = 404;
            return "{\"message\":\"recurso desconhecido\"}";
        }

        /// <summary>The records whose fields equal every query value given for the named fields.</summary>
        static string Filter(JArray records, NameValueCollection query, params string[] fields)
        {
            IEnumerable<JToken> result = records;
            foreach (var field in fields.Where(f => query[f] != null))
            {
                result = result.Where(x => (string)x[field] == query[field]);
            }
            return new JArray(result).ToString();
        }
    }
}
