using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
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
            // Under Mono, System.Web's first use outside a host (IndexL's HttpUtility.UrlEncode)
            // puts its own configuration system in place, one without App.config's settings: it
            // is started here once, and the original put back.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var original = system.GetValue(null);
            HttpUtility.UrlEncode(",");
            system.SetValue(null, original);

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

    /// <summary>
    /// What MVC hands a controller: a request, a response and a working session, with custom
    /// errors on as the site's Web.config sets them.
    /// </summary>
    public class SiteContext : HttpContextBase
    {
        class SiteRequest : HttpRequestBase
        {
            readonly Uri url;
            public SiteRequest(Uri url) { this.url = url; }
            public override Uri Url => url;
            public override string AppRelativeCurrentExecutionFilePath => "~" + url.AbsolutePath;
            public override string PathInfo => "";
        }

        class SiteResponse : HttpResponseBase
        {
            public override int StatusCode { get; set; } = 200;
            public override bool TrySkipIisCustomErrors { get; set; }
            public override void Clear() { }
        }

        class SiteSession : HttpSessionStateBase
        {
            readonly Dictionary<string, object> items = new Dictionary<string, object>();
            public override object this[string name]
            {
                get { return items.TryGetValue(name, out var value) ? value : null; }
                set { items[name] = value; }
            }
        }

        readonly HttpRequestBase request;
        readonly HttpResponseBase response = new SiteResponse();
        readonly HttpSessionStateBase session = new SiteSession();

        public SiteContext(string url = "http://127.0.0.1:8080/") { request = new SiteRequest(new Uri(url)); }
        public override HttpRequestBase Request => request;
        public override HttpResponseBase Response => response;
        public override HttpSessionStateBase Session => session;
        public override bool IsCustomErrorEnabled => true;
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

        /// <summary>
        /// Sets isDev for one test. Mono builds AppSettings anew from the loaded configuration on
        /// every read, so the loaded configuration itself is changed.
        /// </summary>
        public static void IsDev(bool dev)
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var loaded = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            loaded.AppSettings.Settings["isDev"].Value = dev ? "1" : "0";
        }

        public static T Run<T>(T controller, string url = "http://127.0.0.1:8080/") where T : Controller
        {
            controller.ControllerContext = new ControllerContext(new SiteContext(url), new RouteData(), controller);
            return controller;
        }
    }
}
