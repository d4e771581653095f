/*
 * Sends a string body by HTTP POST to the given address and returns the whole response body as
 * text. Before each request it sets TLS 1.2 and a certificate check that passes only error-free
 * certificates.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace IframeMidetec.Models
{
    public static class RestService
    {
        public static String Call(String webAddr, String body, String typeContent = "XML")
        {
            // ServicePointManager settings are process-wide, so they also apply to every other
            // request the application makes afterwards.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptValidCertificates);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string result = "-1";
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(webAddr);
            // 30 × 60 × 1000 = 1,800,000 milliseconds.
            httpWebRequest.Timeout = 30 * 60 * 1000; //30 minutos
            // Any value other than "XML", in any case, sends the body as JSON.
            if (typeContent == "XML")
            {
                httpWebRequest.ContentType = "application/xml";
            }
            else
            {
                httpWebRequest.ContentType = "application/json";
            }

            httpWebRequest.KeepAlive = false;
            httpWebRequest.ProtocolVersion = HttpVersion.Version10;
            httpWebRequest.ServicePoint.ConnectionLimit = 1;
            httpWebRequest.Method = "POST";

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(body); 	// Enviando XML
                streamWriter.Flush();
            }

            using (StreamReader streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
            {
                result = streamReader.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Accepts a certificate only when the platform reported no chain, name or availability
        /// errors.
        /// </summary>
        public static bool AcceptValidCertificates(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
