using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;
using IframeMidetec.Models;
using JarvisStub;
using Xunit;

namespace IframeMidetec.Tests
{
    /// <summary>The stand-in API server on the port of tests/App.config, with the records of jarvis-test-data.json.</summary>
    public class JarvisFixture : IDisposable
    {
        public JarvisServer Server { get; }

        public JarvisFixture()
        {
            var url = new Uri(ConfigurationManager.AppSettings["jarvisUrl"]);
            Server = new JarvisServer(url.Port, ConfigurationManager.AppSettings["jarvisUsr"], ConfigurationManager.AppSettings["jarvisPass"],
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jarvis-test-data.json")));
            Server.Start();
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<JarvisFixture>
    {
    }

    public static class TestSite
    {
        /// <summary>Encrypts a token under the key pair named by its prefix ("MIDETEC", "MIDETEC_Dmd", ...).</summary>
        public static string Token(string text, string pair)
        {
            return AES256.EncryptString(text, AES256.GetBytesFromString(ConfigurationManager.AppSettings[pair + "_Key"]),
                AES256.GetBytesFromString(ConfigurationManager.AppSettings[pair + "_IV"]));
        }

        public static string V2(string contact)
        {
            return "{\"User\":{\"Id\":\"U1\",\"ContactId\":\"" + contact + "\",\"FirstName\":\"Ana\"}}";
        }

        /// <summary>Sets isDev for one test; the settings collection is read-only outside this.</summary>
        public static void IsDev(bool dev)
        {
            var settings = ConfigurationManager.AppSettings;
            var readOnly = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            readOnly.SetValue(settings, false);
            settings["isDev"] = dev ? "1" : "0";
        }

        /// <summary>Gives the controller what MVC gives it: a request, a response and a working session.</summary>
        public static T Run<T>(T controller, string url = "http://127.0.0.1:8080/") where T : Controller
        {
            var context = new HttpContext(new HttpRequest("", url, new Uri(url).Query.TrimStart('?')), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(context), new RouteData(), controller);
            return controller;
        }
    }
}
