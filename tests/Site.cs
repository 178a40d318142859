/*
 * Drives the running portal the way a browser would, and checks its side effects directly in the
 * mail folder, the config file and the database. Each Site instance owns its own cookie jar, so
 * one instance is one user session. Register posts stage 1 in that session, reads the application
 * number and password from the newest matching mail, and reads the student id from the database.
 * Root is found once, and every file path here is built from it. Tests run one at a time because
 * they all share the same site, mail folder and database.
 */
using System.Data.SqlClient;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortalTests
{
    public class Applicant
    {
        /// <summary>
        /// Register fills these fields: Email and Phone are random, AppNo and Password are parsed
        /// from the welcome mail, and StudentId is read from the database.
        /// </summary>
        public string Email, Phone, Password, AppNo, StudentId;
    }

    // A browser-like client of the running site (./run.sh or ./test.sh start it on 127.0.0.1:8080),
    // with a look into the mail folder and the database that the site writes to.
    public class Site
    {
        public static readonly string Root = FindRoot();
        private static readonly Random random = new Random();
        public readonly CookieContainer Cookies = new CookieContainer();
        public readonly HttpClient Http;

        public Site()
        {
            // Redirects are not followed, so tests can read the Location header. The shared cookie
            // container carries the session from one call to the next.
            Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080") };
        }

        /// <summary>
        /// Returns the body whatever the status code is, because no success check is made.
        /// </summary>
        public async Task<string> Get(string url)
        {
            var response = await Http.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Each tuple becomes one url-encoded name/value pair, in the given order.
        /// </summary>
        public async Task<HttpResponseMessage> Post(string url, params (string, string)[] fields)
        {
            return await Http.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        }

        public async Task<string> PostText(string url, params (string, string)[] fields)
        {
            return await (await Post(url, fields)).Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The pattern is a regex. For example, "&lt;option" counts every option tag in the text.
        /// </summary>
        public static int Count(string text, string pattern)
        {
            return Regex.Matches(text, pattern).Count;
        }

        /// <summary>
        /// With nation "indian", the Indian country, state and city ids and applicationmade "exam"
        /// are sent. Any other value sends the other country and the free-text city "Austin", and
        /// leaves the state blank.
        /// </summary>
        public static (string, string)[] Stage1Fields(string email, string phone, string nation, string otp)
        {
            bool indian = nation == "indian";
            return new[]
            {
                ("firstname", "Asha"), ("middlename", ""), ("lastname", "Rawat"), ("dob", "2005-04-12"), ("email", email), ("phone", phone),
                ("study", "UG"), ("course", "B.Tech"), ("courseid", "1"), ("cid", "1"), ("source", "Website"), ("coachinginstitute", "0"),
                ("typeofnation", nation), ("country", indian ? "111" : "231"), ("state", indian ? "1" : ""), ("indiancity", indian ? "1" : ""),
                ("nricity", indian ? "" : "Austin"), ("otp", otp), ("applicationmade", indian ? "exam" : ""), ("Applying_year", "2026"),
                ("typeofgender", "Female"), ("schoolcountry", indian ? "111" : "231"), ("schoolname", "City School"), ("Bcode", "")
            };
        }

        // Registers a new applicant through stage 1 in this client's session and reads the welcome mail.
        public async Task<Applicant> Register(string nation = "indian", string otp = "")
        {
            // Phone is "9" followed by 9 digits from 100000000..999999998, so it always has 10
            // digits, for example 9123456789.
            var a = new Applicant { Email = "applicant" + random.Next(100000000) + "@example.org", Phone = "9" + random.Next(100000000, 999999999) };
            // The site answers with a JSON string, so the body is "true" with its quotes.
            Assert.Equal("\"true\"", await PostText("/Home/insertstage1", Stage1Fields(a.Email, a.Phone, nation, otp)));
            string mail = Mail(a.Email, "OBLENIX | Application Form");
            // If the mail lacks this text, Groups[1].Value is an empty string, not null.
            a.AppNo = Regex.Match(mail, @"Application Number is :(\d+)").Groups[1].Value;
            // The password is the run of non-space characters that ends at the next space.
            a.Password = Regex.Match(mail, @"Password: (\S+) ").Groups[1].Value;
            a.StudentId = Scalar("select studid from student_online where email=@p0", a.Email);
            return a;
        }

        // The body of the newest mail to that address with that subject.
        public static string Mail(string to, string subject)
        {
            // Files are sorted newest first, so First takes the latest mail whose To and Subject
            // header lines match exactly, including CRLF. It throws if no file matches.
            var file = new DirectoryInfo(Path.Combine(Root, "src", "App_Data", "mail")).GetFiles("*.eml").OrderByDescending(f => f.LastWriteTimeUtc)
                .First(f => { string t = File.ReadAllText(f.FullName); return t.Contains("To: " + to + "\r\n") && t.Contains("Subject: " + subject + "\r\n"); });
            string text = File.ReadAllText(file.FullName);
            // The body starts after the first blank line; the + 4 skips the CRLFCRLF that ends the
            // headers.
            return text.Substring(text.IndexOf("\r\n\r\n") + 4);
        }

        public static string Scalar(string sql, params object[] values)
        {
            // Every call opens and disposes its own connection.
            using (var connection = new SqlConnection("Data Source=127.0.0.1,1433;Initial Catalog=admission;User ID=sa;Password=x;Encrypt=false;"))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind in order to @p0, @p1 and so on, matching the placeholders in
                    // sql.
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                connection.Open();
                // When there is no row, a null value, or an update statement, the result is an
                // empty string.
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        public static string Setting(string key)
        {
            // Reloads the file on every call and returns the value of the first add element with
            // that key. It throws if the key is absent.
            return System.Xml.Linq.XDocument.Load(Path.Combine(Root, "src", "Web.config")).Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;
        }

        // The hidden fields of a form that the site built for a gateway.
        public static Dictionary<string, string> FormFields(string html)
        {
            // Matches only inputs written with exactly this attribute order. Duplicate names make
            // ToDictionary throw.
            return Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\"").ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value));
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binary's folder until a parent contains src/Web.config.
            while (!File.Exists(Path.Combine(dir.FullName, "src", "Web.config")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
