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

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        public string getLeadIdbyPhone(string phone)
        {
            string leadId = "NA";
            string url = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/RetrieveLeadByPhoneNumber?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&phone=" + phone;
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


                var sSearializer = new JavaScriptSerializer();
                dynamic d = "";

                if (result != null && result != "")
                {
                    d = sSearializer.Deserialize<object>(result);
                    if (d["ProspectID"] != null && d["ProspectID"] != "")
                    {
                        leadId = Convert.ToString(d["ProspectID"]);

                    }
                }

                }


            }
            catch(Exception ex)
            {
                logger.write("get lead id by email catch for "+phone+" : "+ex.StackTrace.ToString());
            }
            return leadId;
        }

        public string getLeadIdbyEmail(string emailid)
        {

            string leadId = "NA";

            string url = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/Leads.GetByEmailaddress?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&emailaddress="+emailid;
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


                    var sSearializer = new JavaScriptSerializer();
                    dynamic t = "";

                    if (result != null && result != "")
                    {
                        t = sSearializer.Deserialize<object>(result);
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
            string QuerySelect = "select appno from student_online where studid='" + (student_id ?? "").Replace("'", "''") + "' ";
            DataSet dsdwld = dbu.executeQuery(QuerySelect);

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
            string QuerySelect = "select fname from student_online where studid='" + (student_id ?? "").Replace("'", "''") + "' ";
            DataSet dsdwld = dbu.executeQuery(QuerySelect);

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
    }
}
