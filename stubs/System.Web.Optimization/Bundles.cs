// Stand-in for Microsoft.AspNet.Web.Optimization, which is not served here: a bundle is a virtual
// path with the file patterns included in it, kept unoptimised as in debug mode.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Web.Optimization
{
    public class Bundle
    {
        public Bundle(string virtualPath)
        {
            Path = virtualPath;
        }

        public string Path { get; private set; }

        public List<string> Patterns { get; } = new List<string>();

        public Bundle Include(params string[] virtualPaths)
        {
            Patterns.AddRange(virtualPaths);
            return this;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : Collection<Bundle>
    {
    }
}
