/*
 * Appends timestamped lines to one file, creating its folder first, and maps a path starting with
 * "~" under the site root. write swallows every exception.
 */
using System;
using System.IO;
using System.Web.Hosting;

namespace bratalix.Gutils
{
    public class Logger
    {
        private string path;

        public Logger(string path)
        {
            this.path = path.StartsWith("~") ? HostingEnvironment.MapPath(path) : path;
        }

        public void write(string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
