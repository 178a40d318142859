/*
 * Makes Razor find views whatever the letter case in the requested path by rewriting each virtual
 * path into the spelling that exists on disk. Resolve walks the path one segment at a time from
 * the site root. At each folder it takes the first entry whose name matches without regard to
 * case. FileExists reports whether that walk succeeds, and both Create overrides hand the resolved
 * spelling to the base engine.
 */
using System;
using System.IO;
using System.Web.Hosting;
using System.Web.Mvc;

namespace bratalix
{
    // Finds views whatever the case of the controller and action names in the URL, as on Windows:
    // "~/Views/home/Thankyou.cshtml" is served from "~/Views/Home/thankyou.cshtml".
    public class CaseInsensitiveRazorViewEngine : RazorViewEngine
    {
        private static string Resolve(string virtualPath)
        {
            string folder = HostingEnvironment.MapPath("~/");
            string path = "~";
            // virtualPath must start with "~/", which Substring(2) drops, so
            // "~/Views/home/x.cshtml" is walked as Views, home, x.cshtml.
            foreach (string part in virtualPath.Substring(2).Split('/'))
            {
                string found = null;
                if (Directory.Exists(folder))
                {
                    foreach (string entry in Directory.GetFileSystemEntries(folder))
                    {
                        if (string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase))
                        {
                            found = Path.GetFileName(entry);
                            break;
                        }
                    }
                }
                if (found == null)
                {
                    // One unmatched segment leaves the whole path unresolved, which FileExists
                    // reports as false.
                    return null;
                }
                folder = Path.Combine(folder, found);
                path += "/" + found;
            }
            return path;
        }

        protected override bool FileExists(ControllerContext controllerContext, string virtualPath)
        {
            return Resolve(virtualPath) != null;
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            return base.CreateView(controllerContext, Resolve(viewPath), string.IsNullOrEmpty(masterPath) ? masterPath : Resolve(masterPath));
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            return base.CreatePartialView(controllerContext, Resolve(partialPath));
        }
    }
}
