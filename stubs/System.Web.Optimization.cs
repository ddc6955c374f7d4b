// Stand-in for System.Web.Optimization (package Microsoft.AspNet.Web.Optimization, not served
// here), compiled into the application. Only what the application calls: a bundle table of
// script bundles, and Scripts.Render, which writes one script tag per file of a bundle (as the
// package does with optimizations off).
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace System.Web.Optimization
{
    public class Bundle
    {
        public string Path { get; }
        public List<string> Files { get; } = new List<string>();

        public Bundle(string virtualPath)
        {
            Path = virtualPath;
        }

        public Bundle Include(params string[] virtualPaths)
        {
            Files.AddRange(virtualPaths);
            return this;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : List<Bundle>
    {
        public Bundle GetBundleFor(string virtualPath)
        {
            return this.FirstOrDefault(b => string.Equals(b.Path, virtualPath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class BundleTable
    {
        public static BundleCollection Bundles { get; } = new BundleCollection();
    }

    public static class Scripts
    {
        /// <summary>
        /// A path that names a bundle gives its files; any other path is written as it is.
        /// </summary>
        public static IHtmlString Render(params string[] paths)
        {
            var html = new StringBuilder();
            foreach (string path in paths)
            {
                Bundle bundle = BundleTable.Bundles.GetBundleFor(path);
                foreach (string file in bundle != null ? bundle.Files : new List<string> { path })
                {
                    html.AppendFormat("<script src=\"{0}\"></script>\n", VirtualPathUtility.ToAbsolute(file));
                }
            }
            return new HtmlString(html.ToString());
        }
    }
}
