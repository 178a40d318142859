/*
 * Part of the home controller that holds shared helpers, loggers and configuration values read
 * from appSettings, plus three small utilities. The fee lookup reads a currency's base amount and
 * its cached converted amount from the fee master table. When the cache is at least an hour old,
 * it refreshes the conversion from a live exchange-rate feed and writes the new figure back, so
 * later calls within the hour reuse it. The decimal formatter turns numeric strings into
 * two-decimal text, and the Salesforce check counts a student's recorded sync statuses.
 */
using System;
using System.Web.Mvc;
using bratalix.Gutils;

using bratalix.Models;
using System.Linq;
using System.Data;
using System.Configuration;
using System.IO;
using System.Security.Policy;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;

using System.Web.Security;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;



namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        Mailer ma = new Mailer();
        DBUtils dbu = new DBUtils();
        Utils u = new Utils();

        Crypt cr = new Crypt();
        /// <summary>
        /// Each setting is read once when the class is first used; a missing key yields null, so
        /// the ToString call throws and the controller cannot be created.
        /// </summary>
        private static string log_file_path = System.Configuration.ConfigurationManager.AppSettings["leadsquaredlogfilepath"].ToString();
        private static string log_file_path_summary = System.Configuration.ConfigurationManager.AppSettings["leadsquaredlogfilepath_summary"].ToString();
        /// <summary>
        /// These instance loggers can use paths declared further down because all static fields are
        /// initialized before any instance field initializer runs.
        /// </summary>
        Logger logger = new Logger(log_file_path);
        Logger loggerpg = new Logger(log_file_path_pg);
        Logger loggerpgpt = new Logger(log_file_path_pg_pt);
        Logger loggersummary = new Logger(log_file_path_summary);
        private static string log_file_path_pg = System.Configuration.ConfigurationManager.AppSettings["pglogfilepath"].ToString();
        private static string log_file_path_pg_pt = System.Configuration.ConfigurationManager.AppSettings["pglogfilepath_pt"].ToString();
        public string MERCHANT_KEY_PTM = System.Configuration.ConfigurationManager.AppSettings["MERCHANT_KEY_PTM"].ToString();
        private static string SalesForceTokenurl = System.Configuration.ConfigurationManager.AppSettings["SalesForceTokenurl"].ToString();
        private static string SalesForceAddLead = System.Configuration.ConfigurationManager.AppSettings["SalesForceAddLead"].ToString();
        private static string SalesForceUpdateLead = System.Configuration.ConfigurationManager.AppSettings["SalesForceUpdateLead"].ToString();
        private static string SalesForceLeadStep1 = System.Configuration.ConfigurationManager.AppSettings["SalesForceLeadStep1"].ToString();
        private static string SalesForceLeadStep2 = System.Configuration.ConfigurationManager.AppSettings["SalesForceLeadStep2"].ToString();
        private static string SalesForceLeadStep3 = System.Configuration.ConfigurationManager.AppSettings["SalesForceLeadStep3"].ToString();
        private static string SalesForceLeadStep4 = System.Configuration.ConfigurationManager.AppSettings["SalesForceLeadStep4"].ToString();

        /// <summary>
        /// Returns the application fee for the currency converted with the INR rate, or 0 when the
        /// currency has no row in the fee master.
        /// </summary>
        public decimal checkpaymentamountByCurrency(string currency)
        {
            decimal app_fee_master_Amount = 0;
            // Diff_hours counts the hour boundaries crossed since the last conversion update and
            // is null when CurrencyUpdateDate has never been set.
            string sqlquery = "select amount,AmountCurrencyWise,DATEDIFF(hh,CurrencyUpdateDate,getdate())Diff_hours from tb_application_fee_master where currency='" + EscapeSql(currency) + "'";
            DataSet dscurr = dbu.executeQuery(sqlquery);
            if (dscurr != null && dscurr.Tables[0].Rows.Count > 0)
            {
                // -1 marks a never-updated row so it is treated as stale below.
                int diff_hours = -1;
                if (!string.IsNullOrEmpty(dscurr.Tables[0].Rows[0]["Diff_hours"].ToString()))
                {
                    diff_hours = Convert.ToInt32(dscurr.Tables[0].Rows[0]["Diff_hours"].ToString());
                }
                // Refresh when never converted or last converted in an earlier clock hour;
                // otherwise the cached AmountCurrencyWise is used.
                if (diff_hours == -1 || diff_hours >= 1)
                {
                    // These ServicePointManager settings are process-wide, so forcing TLS 1.2 here
                    // also applies to every later request in the app domain.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://openexchangerates.org/api/latest.json?app_id=YOUR_APP_ID");
                    request.Method = "GET";
                    request.Accept = "application/json; charset=utf-8";
                    try
                    {
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                        using (var stream = new StreamReader(response.GetResponseStream()))
                        {
                            var result = stream.ReadToEnd();
                            if (result != null && result != "")
                            {
                                var serializer = new JavaScriptSerializer();
                                var value = serializer.Deserialize<dynamic>(result);

                                if (value["rates"] != null)
                                {
                                    var rates = value["rates"];
                                    if (rates["INR"] != null)
                                    {
                                        var inr_rate = rates["INR"];
                                        // The base amount must parse as a whole number; for
                                        // example amount 50 with an INR rate of 83.1234 gives
                                        // 4156.17 after rounding to two places.
                                        decimal amt_curr_wise = Convert.ToInt32(dscurr.Tables[0].Rows[0]["amount"].ToString()) * Convert.ToDecimal(Convert.ToString(inr_rate));
                                        app_fee_master_Amount = Math.Round(amt_curr_wise, 2);
                                        string strquery = "";
                                        // Storing the new value with the current time lets calls
                                        // in the same hour skip the web request.
                                        strquery = "update tb_application_fee_master set AmountCurrencyWise=" + app_fee_master_Amount + ",CurrencyUpdateDate=getdate() where currency='" + EscapeSql(currency) + "' ";
                                        DataSet dsquery = dbu.executeQuery(strquery);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the request, parsing or update falls back to the last
                        // cached amount, leaving 0 if none was ever stored.
                        if (dscurr.Tables[0].Rows[0]["AmountCurrencyWise"].ToString() != "")
                            app_fee_master_Amount = Convert.ToDecimal(dscurr.Tables[0].Rows[0]["AmountCurrencyWise"].ToString());
                    }
                }
                else
                {
                    // The cache is fresh, so the stored converted amount is returned without a
                    // network call.
                    app_fee_master_Amount = Convert.ToDecimal(dscurr.Tables[0].Rows[0]["AmountCurrencyWise"].ToString());
                }
            }

            return app_fee_master_Amount;
        }

        /// <summary>
        /// Formats a numeric string with at least one integer digit and exactly two decimals, so
        /// "7.5" becomes "7.50"; null or empty gives "0.00".
        /// </summary>
        public string getdecumalvalue(string dValue)
        {
            string ret = "";
            try
            {
                if (!string.IsNullOrEmpty(dValue))
                    ret = (Convert.ToDouble(dValue).ToString("#0.00"));
                else
                    ret = "0.00";
            }
            catch (Exception ex)
            {
                // Text that is not a number is returned unchanged rather than failing the caller.
                ret = dValue;
            }
            return ret;
        }

        /// <summary>
        /// Returns how many rows for the student have any of the four Salesforce status columns
        /// filled, so a non-zero result means a status was recorded.
        /// </summary>
        public int getSalesForceException(string student_id)
        {
            int ret = 0;
            string sqlquery = "select count(*) EXPStatus from student_online where studid='" + EscapeSql(student_id) + "'  and (isnull(SF_Status1,'')<>'' or isnull(SF_Status2,'')<>'' or isnull(SF_Status3,'')<>'' or isnull(SF_Status4,'')<>'') ";
            DataSet dscurr = dbu.executeQuery(sqlquery);
            try
            {
                if (dscurr != null && dscurr.Tables[0].Rows.Count > 0)
                {
                    ret = Convert.ToInt32(dscurr.Tables[0].Rows[0]["EXPStatus"]);
                }
                else
                {
                    // No result, or a value that cannot be converted, is reported as 1, the same
                    // as a recorded status.
                    ret = 1;
                }
            }
            catch (Exception ex)
            {
                ret = 1;
            }
            return ret;
        }
    }
}
