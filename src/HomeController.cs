/*
 * Helpers for the home controller. They look up a remote lead ID by phone or email over HTTP, read
 * a student's application number or first name from student_online, and allocate new application
 * numbers. They also make random passwords, record SMS and mail outcomes, and build
 * self-submitting HTML POST forms, one of which carries a checksum. Database work goes through
 * dbu, either as SQL built with EscapeSql or as parameterized statements. Mail, SMS and error
 * logging go to a new LoginController on each call. Lookups signal failure with a fallback value
 * ("NA", 0 or an empty string) rather than throwing.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Razorpay.Api;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using paytm;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        public string getLeadIdbyPhone(string phone)
        {
            // Stays "NA" unless the answer has a non-empty ProspectID. That covers an empty body,
            // a missing ID and any exception caught below.
            string leadId = "NA";
            string url = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/RetrieveLeadByPhoneNumber?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&phone=" + HttpUtility.UrlEncode(phone);
            // ServicePointManager settings are static, so these lines change every later HTTP
            // request in the process, not just this one.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                var getresUrl = (HttpWebRequest)WebRequest.Create(url);
                getresUrl.Method = "GET";
                var responseUrl = (HttpWebResponse)getresUrl.GetResponse();


                using (var streamReader = new System.IO.StreamReader(responseUrl.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();


                var serializer = new JavaScriptSerializer();
                dynamic d = "";

                if (result != null && result != "")
                {
                    // A JSON object comes back as a string-keyed dictionary. If ProspectID is
                    // absent, the indexer throws, and the catch block returns "NA".
                    d = serializer.Deserialize<object>(result);
                    if (d["ProspectID"] != null && d["ProspectID"] != "")
                    {
                        leadId = Convert.ToString(d["ProspectID"]);

                    }
                }

                }


            }
            catch(Exception ex)
            {
                // The phone number and stack trace are logged, but the exception is swallowed, so
                // callers see only "NA".
                logger.write("get lead id by email catch for "+phone+" : "+ex.StackTrace.ToString());
            }
            return leadId;
        }

        /// <summary>
        /// Works the same way as the phone lookup but queries by email address. Callers must treat
        /// "NA" as not found or failed.
        /// </summary>
        public string getLeadIdbyEmail(string emailid)
        {

            string leadId = "NA";

            string url = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/Leads.GetByEmailaddress?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&emailaddress="+HttpUtility.UrlEncode(emailid);
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                var getresUrl = (HttpWebRequest)WebRequest.Create(url);
                getresUrl.Method = "GET";
                var responseUrl = (HttpWebResponse)getresUrl.GetResponse();


                using (var streamReader = new System.IO.StreamReader(responseUrl.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();


                    var serializer = new JavaScriptSerializer();
                    dynamic t = "";

                    if (result != null && result != "")
                    {
                        t = serializer.Deserialize<object>(result);
                        // Both a null and an empty ProspectID leave leadId as "NA". Any other
                        // value is turned into a string by Convert.ToString.
                        if (t["ProspectID"] != null && t["ProspectID"] != "")
                        {
                            leadId = Convert.ToString(t["ProspectID"]);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                logger.write("get lead id by email catch for "+emailid+" : "+ex.StackTrace.ToString());
            }

            return leadId;

        }

        public int getappnoqrystring(string student_id)
        {

            int app_no = 0;
            // The ID is put straight into the SQL text, so EscapeSql is the only step that keeps
            // quotes in it from ending the literal.
            string QuerySelect = "select appno from student_online where studid='" + EscapeSql(student_id) + "' ";
            DataSet dsdwld = dbu.executeQuery(QuerySelect);

            // When the query returns no rows, the result is 0, so 0 means "no application" to
            // callers. Only the first row is read if there are several.
            if (dsdwld != null && dsdwld.Tables[0].Rows.Count > 0)
            {
                app_no = Convert.ToInt32(dsdwld.Tables[0].Rows[0]["appno"]);
            }
            else
            {
                app_no = 0;
            }

            return app_no;
        }

        public string getstudentnameqrystring(string student_id)
        {

            string student_name = "";
            string QuerySelect = "select fname from student_online where studid='" + EscapeSql(student_id) + "' ";
            DataSet dsdwld = dbu.executeQuery(QuerySelect);

            // An unknown student gives an empty string, not null.
            if (dsdwld != null && dsdwld.Tables[0].Rows.Count > 0)
            {
                student_name = dsdwld.Tables[0].Rows[0]["fname"].ToString();

            }
            else
            {
                student_name = "";
            }

            return student_name;
        }

        public ActionResult failurepayment()
        {
            return View();
        }

        string Nationality = "";

        private int generateappno(string student_id, string courseid, string Applying_year)
        {
            // Null arguments become empty strings, so the insert runs even when values are
            // missing.
            SqlParameter[] p = { new SqlParameter("@student_id", student_id ?? ""), new SqlParameter("@courseid", courseid ?? ""), new SqlParameter("@Applying_year", Applying_year ?? "") };
            // The insert and the SELECT of @@IDENTITY run as one batch, so the new row's identity
            // comes back as the appno column. If nothing comes back, the method returns 0.
            DataSet ds = dbu.executeSP(false, "insert into tb_application_no(student_id,courseid,Applying_year) values(@student_id,@courseid,@Applying_year);select @@IDENTITY as appno", p);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                return Convert.ToInt32(ds.Tables[0].Rows[0]["appno"]);
            }
            return 0;
        }

        private string CreateRandomPassword(int length)
        {
            // The alphabet has 57 characters. It leaves out l, I, O, 0 and 1, which are easy to
            // confuse. Each random byte picks a character by remainder, for example 200 % 57 = 29,
            // which is 'E'.
            const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            // One random byte is drawn per character, so the password is exactly length characters
            // long. A length of 0 gives an empty string.
            byte[] rb = new byte[length];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(rb);
            }
            return new string(rb.Select(b => chars[b % chars.Length]).ToArray());
        }

        private void insert_sms_mail_result(int is_sms, int is_mail, string result, string student_id, string mobile, string type)
        {
            SqlParameter[] p = { new SqlParameter("@is_sms", is_sms), new SqlParameter("@is_mail", is_mail), new SqlParameter("@result", result ?? ""), new SqlParameter("@student_id", student_id ?? ""), new SqlParameter("@mobile", mobile ?? ""), new SqlParameter("@type", type ?? "") };
            // Every SMS or mail attempt adds a row stamped with the server's getdate(). Null text
            // fields are stored as empty strings.
            dbu.executeSP(false, "insert into tb_sms_mail_result(is_sms,is_mail,result,student_id,mobile,type,created_on) values(@is_sms,@is_mail,@result,@student_id,@mobile,@type,getdate())", p);
        }

        private string PreparePOSTForm(string url, Hashtable data)
        {
            StringBuilder form = new StringBuilder();
            // The URL, keys and values are all attribute-encoded, so a quote in the data cannot
            // end an attribute early.
            form.Append("<form id=\"gatewayform\" name=\"gatewayform\" action=\"" + HttpUtility.HtmlAttributeEncode(url) + "\" method=\"POST\">");
            // Hashtable enumeration order is not fixed, so the hidden inputs may appear in any
            // order. Only their names matter to the receiver.
            foreach (DictionaryEntry entry in data)
            {
                form.Append("<input type=\"hidden\" name=\"" + HttpUtility.HtmlAttributeEncode(Convert.ToString(entry.Key)) + "\" value=\"" + HttpUtility.HtmlAttributeEncode(Convert.ToString(entry.Value)) + "\">");
            }
            // The script submits the form as soon as the page loads, so the returned HTML must be
            // rendered as the whole response for the browser to post it.
            form.Append("</form><script type=\"text/javascript\">document.gatewayform.submit();</script>");
            return form.ToString();
        }

        private string PreparePOSTFormPT(string url, Dictionary<string, string> data)
        {
            Hashtable fields = new Hashtable();
            foreach (KeyValuePair<string, string> entry in data)
            {
                fields.Add(entry.Key, entry.Value);
            }
            // The checksum is computed over the original fields only, before it is added itself.
            // If data already holds a CHECKSUMHASH key, Hashtable.Add throws ArgumentException.
            fields.Add("CHECKSUMHASH", CheckSum.generateCheckSum(MERCHANT_KEY_PTM, data));
            return PreparePOSTForm(url, fields);
        }

        // The body of a failed request's answer, or the error's message where no answer came; the answer is closed.
        private static string ReadErrorResponse(WebException ex)
        {
            if (ex.Response == null)
            {
                return ex.Message;
            }
            using (WebResponse response = ex.Response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Each of these three wrappers creates a new LoginController and passes the arguments and
        /// return value straight through.
        /// </summary>
        private string mail_common(string fromname, string fromaddress, string body, string email, string subject, string cc) { return new LoginController().mail_common(fromname, fromaddress, body, email, subject, cc); }

        private string sms_common(string msg, string mobile) { return new LoginController().sms_common(msg, mobile); }

        private bool errorlog(string error_msg, string error_action, string error_type, int student_id) { return new LoginController().errorlog(error_msg, error_action, error_type, student_id); }
    }
}
