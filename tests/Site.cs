using System.Net;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalTests
{
    // A browser-like client of the running site (./run.sh or ./test.sh start it on 127.0.0.1:8080).
    public class Site
    {
        public static readonly string Root = FindRoot();
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Http;

        public Site()
        {
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080") };
        }

        public async Task<string> Get(string url)
        {
            var response = await Http.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<HttpResponseMessage> Post(string url, params (string, string)[] fields)
        {
            return await Http.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        }

        public async Task<string> PostText(string url, params (string, string)[] fields)
        {
            return await (await Post(url, fields)).Content.ReadAsStringAsync();
        }

        public static int Count(string text, string pattern)
        {
            return Regex.Matches(text, pattern).Count;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Web.config")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
