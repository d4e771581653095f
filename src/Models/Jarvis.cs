/*
 * Wraps HTTP calls to a service whose base URL, user and password come from the jarvisUrl,
 * jarvisUsr and jarvisPass app settings. JarvisLogin or JarvisLoginAsync posts Basic credentials
 * to url + "login" and deserializes a JarvisSession, and its Bearer value goes into the
 * Authorization header of later calls. GET helpers build an optional query string from a
 * dictionary and return the body text. POST helpers send a JSON body through JarvisContext. Most
 * helpers, when the URL starts with https, first set the process-wide ServicePointManager protocol
 * list to TLS 1.0, 1.1 and 1.2.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IframeMidetec.Models
{
    public class Jarvis
    {
        /// <summary>
        /// Builds a POST request with JSON headers and an Authorization header of "Bearer " or
        /// "Basic " plus AccessToken as given, so callers must pass an already encoded token. When
        /// jsonContent is non-null the body is written here, so the returned request only needs
        /// GetResponse.
        /// </summary>
        public static HttpWebRequest JarvisContext(Uri cipUri, string AccessToken, bool Bearer = false, string jsonContent = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(cipUri, ""));
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/json; charset=utf-8";
            request.PreAuthenticate = true;
            if (Bearer)
            {
                request.Headers.Add("Authorization", "Bearer " + AccessToken);
            }
            else
            {
                request.Headers.Add("Authorization", "Basic " + AccessToken);
            }
            // Timeout is in milliseconds, so 1000000 is about 16.7 minutes.
            request.Timeout = 1000000;
            if (jsonContent != null)
            {
                // ContentLength counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                byte[] data = new UTF8Encoding().GetBytes(jsonContent);
                request.ContentLength = data.Length;
                // Getting the request stream opens the connection, so a connection failure is
                // thrown from this method rather than from the caller's GetResponse.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                    stream.Close();
                }
            }
            return request;
        }

        public bool MidetecDesafios(string ContactId)
        {
            throw new NotImplementedException("Ops.");
        }

        /// <summary>
        /// Sends a GET to webserviceAddress + "DMDigital_DesafiosClientes" + query, using session
        /// as the bearer token. The fixed segment is appended directly, so the address must already
        /// end with the separator it needs. Keys and values are concatenated as given, so callers
        /// must pass them already URL-encoded.
        /// </summary>
        public static string GetRequest(string webserviceAddress, Dictionary<string, string> values = null, string session = null, bool isLastTry = false)
        {
            string responseContent = "";
            string newInput = "";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + session);

                if (values != null && values.Count > 0)
                {
                    newInput = "?";
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        newInput += pair.Key + "=" + pair.Value + "&";
                    }

                    // Drops the trailing "&": values {a:1, b:2} build "?a=1&b=2&" and end as
                    // "?a=1&b=2".
                    newInput = newInput.Substring(0, newInput.Length - 1);
                }

                string webserviceAddressFinal = webserviceAddress + "DMDigital_DesafiosClientes" + newInput;
                if (webserviceAddressFinal.ToLower().StartsWith("https"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                // Blocks on the task, so a network failure surfaces as an AggregateException
                // rather than as "FAIL".
                HttpResponseMessage response = client.GetAsync(webserviceAddressFinal).Result;
                // A non-success status returns the marker "FAIL" unless isLastTry is true, in
                // which case the error response's body is read and returned like a success.
                if (!response.IsSuccessStatusCode && !isLastTry)
                {
                    return "FAIL";
                }
                responseContent = response.Content.ReadAsStringAsync().Result;
            }
            return responseContent;
        }


        /// <summary>
        /// Same steps as GetRequest, but with the fixed segment "IframeP4p". The bearer token
        /// defaults to empty, which still sends the header value "Bearer ".
        /// </summary>
        public static string GetP4PRequest(string webserviceAddress, Dictionary<string, string> values = null, string bearer = "", bool isLastTry = false)
        {
            string responseContent = "";
            string newInput = "";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearer);

                if (values != null && values.Count > 0)
                {
                    newInput = "?";
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        newInput += pair.Key + "=" + pair.Value + "&";
                    }

                    newInput = newInput.Substring(0, newInput.Length - 1);
                }

                string webserviceAddressFinal = webserviceAddress + "IframeP4p" + newInput;
                if (webserviceAddressFinal.ToLower().StartsWith("https"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                HttpResponseMessage response = client.GetAsync(webserviceAddressFinal).Result;
                if (!response.IsSuccessStatusCode && !isLastTry)
                {
                    return "FAIL";
                }
                responseContent = response.Content.ReadAsStringAsync().Result;
            }
            return responseContent;
        }

        /// <summary>
        /// GETs webserviceAddress + "/IframeRequisicaoEspaider/" + contact, taking the token from
        /// Util.bearer instead of a parameter. It has no "FAIL" branch and returns the body
        /// whatever the status. With contact empty, the path ends in a slash.
        /// </summary>
        public static string GetP4PAcceptRequest(string webserviceAddress, string contact = "")
        {
            string responseContent = "";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Util.bearer);
                string webserviceAddressFinal = webserviceAddress + "/IframeRequisicaoEspaider/" + contact;
                if (webserviceAddressFinal.ToLower().StartsWith("https"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                HttpResponseMessage response = client.GetAsync(webserviceAddressFinal).Result;

                responseContent = response.Content.ReadAsStringAsync().Result;
            }
            return responseContent;
        }

        /// <summary>
        /// Takes the full address with no fixed segment and reads the token from session.Bearer.
        /// The session must therefore be non-null despite the default, or the header line throws
        /// NullReferenceException.
        /// </summary>
        public static string GetRequest2(string webserviceAddress, Dictionary<string, string> values = null, JarvisSession session = null, bool isLastTry = false)
        {
            string responseContent = "";
            string newInput = "";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + session.Bearer);

                if (values != null && values.Count > 0)
                {
                    newInput = "?";
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        newInput += pair.Key + "=" + pair.Value + "&";
                    }

                    newInput = newInput.Substring(0, newInput.Length - 1);
                }

                string webserviceAddressFinal = webserviceAddress + newInput;
                if (webserviceAddressFinal.ToLower().StartsWith("https"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                HttpResponseMessage response = client.GetAsync(webserviceAddressFinal).Result;
                if (!response.IsSuccessStatusCode && !isLastTry)
                {
                    return "FAIL";
                }
                responseContent = response.Content.ReadAsStringAsync().Result;
            }
            return responseContent;
        }

        /// <summary>
        /// Serializes toEdit, where a null list becomes the JSON text null, and posts it to
        /// jarvisUrl + "DMDigital_DesafiosClientes" with session.Bearer. It returns "xxx" whenever
        /// GetResponse succeeds, so the result carries no response data. An error status is thrown
        /// as a WebException by GetResponse instead.
        /// </summary>
        public static string PostRequest(List<DMDigital_DesafiosClientes> toEdit = null, JarvisSession session = null)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(toEdit);
            string JarvisUrlFinal = ConfigurationManager.AppSettings["jarvisUrl"] + "DMDigital_DesafiosClientes";
            // The protocol list is set before JarvisContext runs, because JarvisContext opens the
            // connection when it writes the body.
            if (JarvisUrlFinal.ToLower().StartsWith("https"))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
            using (var httpResponse = (HttpWebResponse)JarvisContext(new Uri(JarvisUrlFinal), session.Bearer, true, json).GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    return "xxx";
                }
            }
        }

        /// <summary>
        /// Same pattern as PostRequest for a single IframeRequisicaoEspaider posted to
        /// "IframeRequisicaoEspaider/accept", with the bearer token passed directly rather than
        /// read from a session.
        /// </summary>
        public static string PostAcceptRequest(IframeRequisicaoEspaider toEdit = null, string bearer = "")
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(toEdit);
            string JarvisUrlFinal = ConfigurationManager.AppSettings["jarvisUrl"] + "IframeRequisicaoEspaider/accept";
            if (JarvisUrlFinal.ToLower().StartsWith("https"))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
            using (var httpResponse = (HttpWebResponse)JarvisContext(new Uri(JarvisUrlFinal), bearer, true, json).GetResponse())
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    return "xxx";
                }
            }
        }

        /// <summary>
        /// Sends "user:password" as Basic auth in a bodyless POST to url + "login". Unlike
        /// JarvisLoginAsync, it does not set the TLS protocol list itself. Encoding.Default is the
        /// system code page on .NET Framework, so non-ASCII credential bytes depend on the machine.
        /// </summary>
        public static JarvisSession JarvisLogin()
        {
            string username = ConfigurationManager.AppSettings["jarvisUsr"];
            string password = ConfigurationManager.AppSettings["jarvisPass"];
            string url = ConfigurationManager.AppSettings["jarvisUrl"];
            // For example, user "u" and password "p" encode "u:p" as "dTpw".
            string credentials = Convert.ToBase64String(Encoding.Default.GetBytes(username + ":" + password));
            var request = Jarvis.JarvisContext(new Uri(url + "login"), credentials, false, null);
            string responseString = "";
            try
            {
                using (var resp = (HttpWebResponse)request.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    responseString = sr.ReadToEnd();
            }
            catch (Exception t)
            {
                throw t;
            }
            // Fields absent from the reply keep their defaults; a missing Query, for example,
            // makes Bearer fall back to sessionId.
            JarvisSession sessionAux = new JavaScriptSerializer().Deserialize<JarvisSession>(responseString);
            // Expiry is computed locally as one hour after this call, in UTC, not taken from the
            // reply.
            sessionAux.Expires = DateTime.UtcNow.AddHours(1);
            return sessionAux;
        }

        /// <summary>
        /// Same login through HttpClient, but it awaits nothing. Every call blocks on .Result, so
        /// the returned task is already complete. A non-success status throws Exception("Erro de
        /// login"), and Expires is left null.
        /// </summary>
        public static async Task<JarvisSession> JarvisLoginAsync()
        {
            string username = ConfigurationManager.AppSettings["jarvisUsr"];
            string password = ConfigurationManager.AppSettings["jarvisPass"];
            string url = ConfigurationManager.AppSettings["jarvisUrl"];
            string credentials = Convert.ToBase64String(Encoding.Default.GetBytes(username + ":" + password));
            HttpClient client = new HttpClient();
            if (url.ToLower().StartsWith("https"))
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
            client.DefaultRequestHeaders.Add("Authorization", "Basic " + credentials);
            // Null content sends the POST with no body; only the Basic header carries the
            // credentials.
            HttpResponseMessage response = client.PostAsync(url + "login", null).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("Erro de login");
            }
            string responseContent = response.Content.ReadAsStringAsync().Result;
            return new JavaScriptSerializer().Deserialize<JarvisSession>(responseContent);
        }
    }
}
