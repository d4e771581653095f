// Stand-in for Microsoft.AspNet.Web.Optimization (see Bundles.cs): renders a bundle as debug mode
// does, one tag for every file under the site that an include pattern of the bundle matches.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }

    public static class Scripts
    {
        public static IHtmlString Render(params string[] paths)
        {
            return BundleFiles.Tags("<script src=\"{0}\"></script>", paths);
        }
    }

    public static class Styles
    {
        public static IHtmlString Render(params string[] paths)
        {
            return BundleFiles.Tags("<link href=\"{0}\" rel=\"stylesheet\"/>", paths);
        }
    }

    static class BundleFiles
    {
        public static IHtmlString Tags(string format, string[] paths)
        {
            var html = new StringBuilder();
            foreach (var bundle in BundleTable.Bundles.Where(b => paths.Contains(b.Path)))
            {
                foreach (var pattern in bundle.Patterns)
                {
                    // "{version}" stands for a version number and "*" for any text in the file name.
                    string folder = pattern.Substring(0, pattern.LastIndexOf('/') + 1);
                    var name = new Regex("^" + Regex.Escape(pattern.Substring(folder.Length))
                        .Replace(@"\{version}", @"\d+(\.\d+)*").Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
                    string directory = HostingEnvironment.MapPath(folder);
                    if (!Directory.Exists(directory))
                    {
                        continue;
                    }
                    foreach (var file in Directory.GetFiles(directory).Select(Path.GetFileName).Where(f => name.IsMatch(f)).OrderBy(f => f))
                    {
                        html.AppendLine(string.Format(format, VirtualPathUtility.ToAbsolute(folder + file)));
                    }
                }
            }
            return new HtmlString(html.ToString());
        }
    }
}
