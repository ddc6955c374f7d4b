using System.Web.Optimization;

namespace Brimero
{
    public class BundleConfig
    {
        /// <summary>
        /// The settings page loads its form script through this bundle.
        /// </summary>
        public static void RegisterBundles(BundleCollection bundles)
        {
            bundles.Add(new ScriptBundle("~/bundles/settings").Include("~/Scripts/settings.js"));
        }
    }
}
