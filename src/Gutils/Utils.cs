/*
 * SqlFriendly doubles single quotes for SQL text and turns null into "". GetIP prefers the first
 * X-Forwarded-For entry over the connection's address.
 */
using System.Web;

namespace bratalix.Gutils
{
    public class Utils
    {
        public string SqlFriendly(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        public string CleanQueryString(string value)
        {
            return SqlFriendly(value).Trim();
        }

        public string GetIP()
        {
            string ip = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            return string.IsNullOrEmpty(ip) ? HttpContext.Current.Request.UserHostAddress : ip.Split(',')[0].Trim();
        }
    }
}
