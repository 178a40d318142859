/*
 * Registers a new applicant from the first stage of the online application form and returns a JSON
 * string to the caller. The action checks required fields, derives the next student id from the
 * current maximum, works out lead source labels and inserts the student row. It then stores the
 * applicant's details in the session, creates a stage-1 support row, generates an application
 * number and password, and pushes the lead to a CRM through a token request followed by a lead
 * request. Finally it records the CRM outcome, handles mobile verification by nationality, and
 * sends an SMS and two emails. The result is "true", "false", "init" or the text of an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Security;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using System.Security.Policy;
using System.Web.UI.HtmlControls;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using bratalix.Gutils;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Posted form fields arrive as strings, and any field may be null or empty; only the
        /// fields checked at the top are required. The JSON result is "false" when a required field
        /// is missing, "init" when the max-id query returns no table, and "true" once the support
        /// row is written. When a non-web exception escapes any later step, the result is the
        /// exception text. JsonRequestBehavior.AllowGet only allows GET serialization of the
        /// result; the HttpPost attribute still limits the action to POST.
        /// </summary>
        [HttpPost]
        public ActionResult insertstage1(string firstname, string middlename, string lastname, string dob, string email, string phone, string study, string course, string source, string coachinginstitute, string othercoachingcentre, string courseid, string typeofnation, string country, string state, string indiancity, string nricity, string otp, string applicationmade, string jeescore, string crmleadguid, string crminsertflag, string utm_source, string utm_medium, string utm_campaign, string Bcode, string ProspectID, string typeofgender, string Mcode, string Applying_year, string nrischoolcity, string cid, string schoolcountry, string otherschoolcountry, string schoolname, string term , string device , string creative , string loc_physical_ms , string adgroup , string placement , string target , string gclid )
        {
            // A coachinginstitute of "0" means no choice was made, so coaching stays empty for the
            // insert and the session. Any other value, including null, is copied through
            // unchanged.
            string coaching = "";
            if (coachinginstitute != "0")
            {
                coaching = coachinginstitute;
            }
            // "init" survives only if neither the validation branch nor the success path sets a
            // value. For example, a null DataSet from the max-id query leaves "init".
            string result = "init";
            // Program ids stay empty unless cid splits into one to three entries. The insert
            // always writes all three columns, empty or not.
            string program1 = "", program2 = "", program3 = "";
            try
            {
                
                // middlename, state, city, otp, UTM fields and the rest are optional. Only these
                // ten fields must be non-empty before anything touches the database.
                if (string.IsNullOrEmpty(firstname) || string.IsNullOrEmpty(lastname) || string.IsNullOrEmpty(dob) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(course) || string.IsNullOrEmpty(study) || string.IsNullOrEmpty(country) || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(cid))
                {
                    // Nothing is written when validation fails; the caller receives the JSON
                    // string "false".
                    result = "false";
                }
                else
                {
                    string admissiontype1 = "";
                    string applicationmade1 = "";
                    // ISNULL turns the MAX over an empty table into 0, so the aggregate always
                    // yields exactly one row. That is why Rows[0] below can be read without a
                    // row-count check.
                    string q3 = "select isnull(max(studid),0) as id  from student_online";
                    DataSet dsAssignsm1 = dbu.executeQuery(q3);
                    // The table check matters because the new id is computed from this row.
                    // Without a table the whole registration is skipped and the result stays
                    // "init".
                    if (dsAssignsm1 != null && dsAssignsm1.Tables.Count > 0)
                    {
                        // This holds the highest existing studid. Example: a maximum of 1041 gives
                        // a new student id of 1042 further down, and an empty table gives 1.
                        var lastStudentId = Convert.ToInt32(dsAssignsm1.Tables[0].Rows[0]["id"].ToString());
                        var specialization = "";
                        // cid is a comma-separated list of program ids. Example: "12,15" gives two
                        // entries, so program1 is "12", program2 is "15", and specialization
                        // becomes the two program names joined by "; ".
                        string[] cidindividual = cid.Split(',');
                        // Switching on the length as a string handles one, two or three entries.
                        switch (cidindividual.Length.ToString())
                        {
                            case "1":
                                program1 = cidindividual[0];
                                specialization = getprogramname(program1);
                                break;
                            case "2":
                                program1 = cidindividual[0];
                                program2 = cidindividual[1];
                                specialization = getprogramname(program1) + "; " + getprogramname(program2);
                                break;
                            case "3":
                                program1 = cidindividual[0];
                                program2 = cidindividual[1];
                                program3 = cidindividual[2];
                                specialization = getprogramname(program1) + "; " + getprogramname(program2) + "; " + getprogramname(program3);
                                break;                            
                            // Four or more entries, for example "1,2,3,4", match no case. All
                            // three program ids stay empty and specialization stays "", which is
                            // then sent to the CRM as PrefferSpecialization.
                            default:
                                break;
                        }
                        // For Indian applicants, "exam" sets the admission type to "Exam" with an
                        // empty mode. Any other applicationmade sets "Non Exam" and keeps the
                        // given mode. These feed the appcat and examcat columns, while the raw
                        // applicationmade goes into its own column.
                        if (typeofnation == "indian")
                        {
                            if (applicationmade == "exam")
                            {
                                admissiontype1 = "Exam";
                                applicationmade1 = "";
                            }
                            else
                            {
                                admissiontype1 = "Non Exam";
                                applicationmade1 = applicationmade;
                            }
                        }
                        else if (typeofnation == "nri")
                        {
                            // NRI applicants get empty admission type and mode. A typeofnation
                            // that is neither "indian" nor "nri" also leaves both empty, because
                            // they start as "".
                            admissiontype1 = "";
                            applicationmade1 = "";
                        }

                        // The CRM insert flag is normalized to "1" only for the exact string
                        // "Success". Anything else, including null or "success", becomes "0"
                        // before it reaches the crminsertflag column.
                        if (crminsertflag != "Success")
                        {
                            crminsertflag = "0";
                        }
                        else
                        {
                            crminsertflag = "1";
                        }


                        var Bcodes = "";
                        Bcodes = Bcode;
                        // Bcode is passed through cr.DecryptForQueryString whenever it is not the
                        // empty string, including the "Mobileapp" value. The result, not Bcode, is
                        // written to bookseller_code and used as the bookseller sub-source.
                        if (Bcode != "")
                        {
                            Bcodes = cr.DecryptForQueryString(Bcodes);
                        }
                        string leadCaptureUrl = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/Lead.Capture?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY";

                        System.Net.ServicePointManager.Expect100Continue = true;
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


                        var results = "";
                        var request1 = (HttpWebRequest)WebRequest.Create(leadCaptureUrl);
                        request1.ContentType = "application/json";
                        request1.Method = "POST";

                                // dataSource and subSource become the Datasource and
                                // Lead_Subsource1 columns and the DataSource and SubSource CRM
                                // fields. They are settled in three passes: the UTM source, then
                                // the form's own source, then the Bcode override.
                                string dataSource = "Online Leads";
                                string subSource = "Online Leads";
                                // A non-empty utm_source always yields "Online Leads". Only the
                                // sub-source varies, according to the switch below.
                                if (utm_source != "" && utm_source != null)
                                {
                                    // Matching is exact and case-sensitive. For example,
                                    // "Facebook" does not match "facebook" and falls to the
                                    // default "unknown" sub-source.
                                    switch (utm_source)
                                    {
                                        case "bing_d":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "bing_s":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "quinstreet":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "adwords_d":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "adwords_s":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "affiliate":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Careers360":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Collegedunia.com":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "collegeduniya":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "fb_ctw":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "facebook":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "organic":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "SMS":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "twigz":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "GetMyUni":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Shiksha":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "microsite-admission":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "website":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "pop-up-leads":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "microsite-programs":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Organic Search":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Referral Sites":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Direct Traffic":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Social Media":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        case "Pay per Click Ads":
                                            dataSource = "Online Leads";
                                            subSource = "Education/Other Websites";
                                            break;
                                        // These two UTM values are the only ones mapped to the
                                        // "PP" sub-source. Every other listed value maps to
                                        // "Education/Other Websites".
                                        case "Careers3601":
                                            dataSource = "Online Leads";
                                            subSource = "PP";
                                            break;
                                        case "collegeduniyaCPA":
                                            dataSource = "Online Leads";
                                            subSource = "PP";
                                            break;
                                        // Any unlisted non-empty utm_source is still counted as
                                        // "Online Leads", with sub-source "unknown".
                                        default:
                                            dataSource = "Online Leads";
                                            subSource = "unknown";
                                            break;
                                    }

                                }
                                else
                                {
                                    // Without a UTM source, the lead counts as coming from the
                                    // application form itself. The sub-source is then taken from
                                    // what the applicant said about how they heard of the
                                    // institution.
                                    dataSource = "Application Form";
                                    subSource = "Online Leads";

                                    // source is guaranteed non-empty by the validation above, so
                                    // calling ToLower here cannot meet an empty required field.
                                    // Example: source "Coaching Centre" with coachinginstitute
                                    // "Others" uses the free-text othercoachingcentre as the
                                    // sub-source.
                                    if (source.ToLower().Equals("coaching centre"))
                                    {
                                        if (coachinginstitute.ToLower() == "others")
                                        {
                                            subSource = othercoachingcentre;
                                        }
                                        else
                                        {
                                            subSource = coachinginstitute;
                                        }
                                    }
                                    else
                                    {
                                        subSource = source;
                                    }
                                }
                                // A real bookseller code overrides both earlier passes. It also
                                // rewrites utm_source to "Bookseller", so the utm_source column
                                // and the CRM Source field carry "Bookseller" instead of the
                                // submitted UTM value.
                                if(Bcode != "" && Bcode != null && Bcode != "Mobileapp")
                                {
                                    dataSource = "Bookseller";
                                    subSource = Bcodes;
                                    utm_source = "Bookseller";
                                }
                                else if(Bcode == "Mobileapp")
                                {
                                    // The "Mobileapp" code marks submissions from the mobile
                                    // application. It overrides the labels but leaves utm_source
                                    // as submitted.
                                    dataSource = "Application Form";
                                    subSource = "Mobile Application";
                                }
                                // The CRM outcome starts empty and unflagged. These values go into
                                // the first insert as they are, and the later update overwrites
                                // them once the CRM calls finish.
                                var sfStatus = "";
                                var SF_Flag = 0;
                                var salesForceId = "";
                                // The new id is one more than the maximum read earlier. It is
                                // written explicitly into studid and used as student_id for the
                                // rest of the method.
                                var newStudentId = lastStudentId + 1;


                                var dobDate = DateTime.ParseExact(dob, "yyyy-mm-dd", null);


                                 // The client IP is stored in the ip column of the new row.
                                 string ip = u.GetIP();


                                //        ****sql insert ****///
                                
                                string q1 = "insert into student_online(studid,fname,mname,lname,dob,email,mobile,level,\r\n                                        enquirysourse,coaching,othercoaching,trdate,facebookuser,UpdatedStatus,crminsertflag,\r\n                                        crmleadguid,isopportunitycreated,adminlock,contactflag,nationality,ccountry,cstate,Ccity,\r\n                                        address_current2,courseid,appcat,examcat,score,ip,fillstatus,utm_source,utm_medium,\r\n                                        utm_campaign,Applying_year,appstatus,addeddate,feepayment,bookseller_code,SalesForceID,gender,SF_Status1,SF_Flag,Datasource,Lead_Subsource1,nricity,applicationmade,marketing_code\r\n                                                    ,nrischoolcity,program1,program2,program3,schoolname,schoolcountry,otherschoolcountry\r\n                                                    , term\u00A0, device, creative\u00A0, loc_physical_ms, adgroup, placement\u00A0, target, gclid\r\n                                                    )\r\n                                        values('" + newStudentId + "','" + u.CleanQueryString(firstname) + "','" + u.CleanQueryString(middlename) + "','" + u.CleanQueryString(lastname) + "','" + dob + "','" + u.CleanQueryString(email) + "','" + u.CleanQueryString(phone) + "','" + u.CleanQueryString(study) + "','" + u.CleanQueryString(source) + "','" + u.CleanQueryString(coaching) + "','" + u.CleanQueryString(othercoachingcentre) + "',getdate(),0,0,'" +
                                        crminsertflag + "','" + u.CleanQueryString(crmleadguid) + "',0,0,0,'" + u.CleanQueryString(typeofnation) + "','" + u.CleanQueryString(country) + "','" +
                                        u.CleanQueryString(state) + "','" + u.CleanQueryString(indiancity) + "','" + u.CleanQueryString(nricity) + "','" + u.CleanQueryString(courseid) + "','" + u.CleanQueryString(admissiontype1) + "','" + u.CleanQueryString(applicationmade1) + "','" + u.CleanQueryString(jeescore) + "','" + ip + "','Incomplete','" + u.CleanQueryString(utm_source) + "','" + u.CleanQueryString(utm_medium) + "',"
                                        + "'" + u.CleanQueryString(utm_campaign) + "','" + u.CleanQueryString(Applying_year) + "','In Process',getdate(),'0','" + u.CleanQueryString(Bcodes) + "','" + salesForceId + "','" + u.CleanQueryString(typeofgender) + "','" + u.CleanQueryString(sfStatus) + "'," + SF_Flag + ",'" + dataSource + "','" + u.CleanQueryString(subSource) + "','" + u.CleanQueryString(nricity) + "','" + u.CleanQueryString(applicationmade) + "','" + u.CleanQueryString(Mcode) + "','" + u.CleanQueryString(nrischoolcity) + "','" + u.CleanQueryString(program1) + "','" + u.CleanQueryString(program2) + "','" + u.CleanQueryString(program3) + "','" + u.CleanQueryString(schoolname) + "','" + u.CleanQueryString(schoolcountry) + "','" + u.CleanQueryString(otherschoolcountry) + "','" + u.CleanQueryString(term) + "','" + u.CleanQueryString(device) + "','" + u.CleanQueryString(creative) + "','" + u.CleanQueryString(loc_physical_ms) + "','" + u.CleanQueryString(adgroup) + "','" + u.CleanQueryString(placement) + "','" + u.CleanQueryString(target) + "','" + u.CleanQueryString(gclid) + "');SELECT @@IDENTITY as id";

                                // The insert writes the computed studid together with fixed
                                // initial states: fillstatus 'Incomplete', appstatus 'In Process',
                                // feepayment '0', and zero flags. dob is stored as the raw
                                // submitted string. The trailing SELECT @@IDENTITY returns a value
                                // that is never read; only the presence of a table is checked.
                                DataSet dsAssignsm = dbu.executeQuery(q1);
                                // The session is filled and later steps run only when the insert
                                // returns a result table. If it does not, result stays "init" and
                                // nothing else happens.
                                if (dsAssignsm != null && dsAssignsm.Tables.Count > 0)
                                {
                                    // These keys hold the applicant's details for the rest of the
                                    // request and the session. Key names are used exactly as
                                    // spelled, for example "sourse", so anything reading them must
                                    // use the same spelling. Session["phone"] set here is also the
                                    // number the thank-you SMS is sent to below.
                                    Session["courseid"] = courseid;
                                    Session["fname"] = firstname;
                                    Session["firstname"] = firstname;
                                    Session["lname"] = lastname;
                                    Session["mname"] = middlename;
                                    Session["dob"] = dob;
                                    Session["email"] = email;
                                    Session["phone"] = phone;
                                    Session["course"] = course;
                                    Session["sourse"] = source;
                                    Session["coachinginstitute"] = coaching;
                                    Session["typeofnation"] = typeofnation;


                                    // The sfb_ entries copy the same form values under a second
                                    // set of keys, with the course name resolved from courseid
                                    // through getcoursename.
                                    Session["sfb_coursename"] = getcoursename(courseid);
                                    Session["sfb_dob"] = dob.ToString();
                                    Session["sfb_firstname"] = firstname;
                                    Session["sfb_middlename"] = middlename;
                                    Session["sfb_lastname"] = lastname;
                                    Session["sfb_state"] = state;
                                    Session["sfb_city"] = indiancity;
                                    Session["sfb_country"] = country;
                                    Session["sfb_nricity"] = nricity;
                                    Session["sfb_nrischoolcity"] = nrischoolcity;
                                    Session["sfb_schoolcountry"] = schoolcountry;
                                    Session["sfb_otherschoolcountry"] = otherschoolcountry;
                                    Session["sfb_schoolname"] = schoolname;

                                    // salesForceId is still empty at this point. The CRM id
                                    // obtained later is written to the database but not copied
                                    // back into this session entry.
                                    Session["SalesForceID"] = salesForceId;
                                    Session["typeofgender"] = typeofgender;
                                    Session["sfb_gender"] = typeofgender;


                                    // studytype becomes 1 for "UG", 2 for "PG" and 3 for
                                    // "Integrated". Any other study value leaves whatever the
                                    // session already held.
                                    if (study == "UG") { Session["studytype"] = 1; } else if (study == "PG") { Session["studytype"] = 2; } else if (study == "Integrated") { Session["studytype"] = 3; }
                                    // The session keeps the student id as a string. Error logging
                                    // converts it back with Convert.ToInt32.
                                    var student_id = Convert.ToString(newStudentId);
                                    Session["student_id"] = student_id;

                                    // This creates the tracking row that marks stage 1 as complete
                                    // for the new student.
                                    string q2 = "insert into tb_student_application_support(student_id,complete_stage)values('" + student_id + "',1)";
                                    DataSet dsAssignsm1_ = dbu.executeQuery(q2);
                                    // Only a null DataSet counts as failure here. An insert that
                                    // returns no table still proceeds to the application-number
                                    // step.
                                    if (dsAssignsm1_ != null)
                                    {
                                        var thankyousms = "";
                                        var smsResult = "";
                                        var mailResult = "";

                                        // The stage and the "true" result are set before the
                                        // application number exists. If number generation fails
                                        // below, the caller still receives "true" and only the
                                        // error log records the failure.
                                        Session["stage"] = 1;
                                        result = "true";

                                        // generateappno gets the student id, course and applying
                                        // year. A return value of 0 is treated as failure by the
                                        // check below.
                                        int appno = generateappno(student_id, courseid, Applying_year);
                                        // A six-character password is created for the applicant's
                                        // login. The plain value goes into the SMS and email, and
                                        // only the value returned by cr.Encrypt is stored.
                                        string pass = CreateRandomPassword(6);
                                        // Both an application number and a non-empty password are
                                        // required before the number is saved and any CRM, SMS or
                                        // mail work happens.
                                        if (appno != 0 && pass != "")
                                        {
                                            Session["appno"] = appno;


                                            // The stored password is whatever cr.Encrypt returns
                                            // for the plain password. The plain text is kept only
                                            // in local strings for the outgoing messages.
                                            var EnPassword = cr.Encrypt(pass);
                                            // The SMS text carries the application number, the
                                            // email as user name and the plain password. It is
                                            // sent only in the Indian branch further down.
                                            thankyousms = "Account verified. Your Application Number is :" + appno + " OBLENIX User name is :" + email + " Password: " + pass + ", Team OBLENIX";


                                            // The password and application number are saved on the
                                            // row identified by the new studid.
                                            string q12 = "update student_online set password='" + EnPassword + "',appno='" + appno + "' where studid='" + student_id + "'";
                                            DataSet dsAssignsm2 = dbu.executeQuery(q12);
                                            // The CRM push and all notifications depend on this
                                            // update returning a DataSet. When it is null, none of
                                            // them run and result remains "true".
                                            if (dsAssignsm2 != null)
                                            {
                                                
                                                // The CRM payload is built as a JSON string by
                                                // concatenation, inside a "data" wrapper object.
                                                // Each free-text value goes through
                                                // JavaScriptStringEncode so that quotes or
                                                // backslashes in user input stay inside their JSON
                                                // string. Every property line ends with a comma
                                                // except the final Company line.
                                                string sforcedata = "{\"data\":{";
                                                sforcedata = sforcedata + "\"FirstName\":\"" + HttpUtility.JavaScriptStringEncode(firstname) + "\",";
                                                sforcedata = sforcedata + "\"MiddleName\":\"" + HttpUtility.JavaScriptStringEncode(middlename) + "\",";
                                                sforcedata = sforcedata + "\"LastName\":\"" + HttpUtility.JavaScriptStringEncode(lastname) + "\",";
                                                sforcedata = sforcedata + "\"DOB\":\"" + HttpUtility.JavaScriptStringEncode(dob) + "\",";
                                                sforcedata = sforcedata + "\"Gender\":\"" + HttpUtility.JavaScriptStringEncode(typeofgender) + "\",";
                                                sforcedata = sforcedata + "\"Email\":\"" + HttpUtility.JavaScriptStringEncode(email) + "\",";
                                                sforcedata = sforcedata + "\"MobilePhone\":\"" + HttpUtility.JavaScriptStringEncode(phone) + "\",";
                                                // Only "indian" maps to "Indian Resident". "nri" and
                                                // any other value map to the NRI/international
                                                // label.
                                                sforcedata = sforcedata + "\"ResidentType\":\"" + (typeofnation == "indian" ? "Indian Resident" : "NRI/ International Student") + "\",";
                                                sforcedata = sforcedata + "\"Country\":\"" + HttpUtility.JavaScriptStringEncode(getCountryName(country)) + "\",";
                                                // State is resolved to a name only for Indian
                                                // applicants and sent empty otherwise. Both city
                                                // fields use the resolved Indian city name, or the
                                                // raw nricity for everyone else.
                                                sforcedata = sforcedata + "\"State\":\"" + HttpUtility.JavaScriptStringEncode(typeofnation == "indian" ? getStateName(state) : "") + "\",";
                                                sforcedata = sforcedata + "\"IndiaCity\":\"" + HttpUtility.JavaScriptStringEncode(typeofnation == "indian" ? getCityName(indiancity) : nricity) + "\",";
                                                sforcedata = sforcedata + "\"City\":\"" + HttpUtility.JavaScriptStringEncode(typeofnation == "indian" ? getCityName(indiancity) : nricity) + "\",";
                                                // Only "UG" maps to "Under Graduate". Every other
                                                // study value, including "Integrated", is sent as
                                                // "Post Graduate".
                                                sforcedata = sforcedata + "\"CourseType\":\"" + (study == "UG" ? "Under Graduate" : "Post Graduate") + "\",";
                                                sforcedata = sforcedata + "\"SelectCourse\":\"" + HttpUtility.JavaScriptStringEncode(getcoursename(courseid)) + "\",";
                                                sforcedata = sforcedata + "\"Stream\":\"\",";
                                                sforcedata = sforcedata + "\"HDYKUPES\":\"" + HttpUtility.JavaScriptStringEncode(source) + "\",";
                                                // The coaching value is sent as "" for "0", matching
                                                // the coaching variable used for the database. Other
                                                // values pass through as submitted.
                                                sforcedata = sforcedata + "\"SelectCoaching\":\"" + HttpUtility.JavaScriptStringEncode(coachinginstitute == "0" ? "" : coachinginstitute) + "\",";
                                                sforcedata = sforcedata + "\"ModeOfApplication\":\"" + HttpUtility.JavaScriptStringEncode(getModeOfApplicationName(applicationmade)) + "\",";
                                                // An empty jeescore is sent as "0.00"; any other
                                                // score is formatted through getdecumalvalue before
                                                // encoding.
                                                sforcedata = sforcedata + "\"EnterScore\":\"" + HttpUtility.JavaScriptStringEncode(jeescore == "" ? "0.00" : getdecumalvalue(jeescore)) + "\",";
                                                sforcedata = sforcedata + "\"Status\":\"ANP- Verified\",";
                                                sforcedata = sforcedata + "\"DataSource\":\"" + HttpUtility.JavaScriptStringEncode(dataSource) + "\",";
                                                sforcedata = sforcedata + "\"Source\":\"" + HttpUtility.JavaScriptStringEncode(utm_source) + "\",";
                                                sforcedata = sforcedata + "\"SubSource\":\"" + HttpUtility.JavaScriptStringEncode(subSource) + "\",";
                                                sforcedata = sforcedata + "\"ApplingYear\":\"" + HttpUtility.JavaScriptStringEncode(Applying_year) + "\",";
                                                // appno is an int, so it is concatenated without
                                                // encoding; digits cannot break the JSON.
                                                sforcedata = sforcedata + "\"ApplicationNo\":\"" + appno + "\",";
                                                sforcedata = sforcedata + "\"AgentCode\":\"" + HttpUtility.JavaScriptStringEncode(Bcode) + "\",";
                                                sforcedata = sforcedata + "\"PrefferSpecialization\":\"" + HttpUtility.JavaScriptStringEncode(specialization) + "\",";
                                                sforcedata = sforcedata + "\"schoolcity\":\"" + HttpUtility.JavaScriptStringEncode(nrischoolcity) + "\",";
                                                sforcedata = sforcedata + "\"SourceMedium\":\"" + HttpUtility.JavaScriptStringEncode(utm_medium) + "\",";
                                                sforcedata = sforcedata + "\"SourceCampaign\":\"" + HttpUtility.JavaScriptStringEncode(utm_campaign) + "\",";
                                                // The csid field is derived from the first program
                                                // only. It is converted to a string before encoding
                                                // because getprogramCSCode's result goes through
                                                // Convert.ToString.
                                                sforcedata = sforcedata + "\"csid\":\"" + HttpUtility.JavaScriptStringEncode(Convert.ToString(getprogramCSCode(program1))) + "\",";
                                                sforcedata = sforcedata + "\"SourceTerm\":\"" + HttpUtility.JavaScriptStringEncode(term) + "\",";
                                                sforcedata = sforcedata + "\"device\":\"" + HttpUtility.JavaScriptStringEncode(device) + "\",";
                                                sforcedata = sforcedata + "\"creative\":\"" + HttpUtility.JavaScriptStringEncode(creative) + "\",";
                                                sforcedata = sforcedata + "\"loc_physical_ms\":\"" + HttpUtility.JavaScriptStringEncode(loc_physical_ms) + "\",";
                                                sforcedata = sforcedata + "\"adgroup\":\"" + HttpUtility.JavaScriptStringEncode(adgroup) + "\",";
                                                sforcedata = sforcedata + "\"placement\":\"" + HttpUtility.JavaScriptStringEncode(placement) + "\",";
                                                sforcedata = sforcedata + "\"target\":\"" + HttpUtility.JavaScriptStringEncode(target) + "\",";
                                                sforcedata = sforcedata + "\"gclid\":\"" + HttpUtility.JavaScriptStringEncode(gclid) + "\",";

                                                // The final property has no trailing comma, and the
                                                // two closing braces end the "data" object and the
                                                // outer object.
                                                sforcedata = sforcedata + "\"Company\":\"OBLENIX\"";
                                                sforcedata = sforcedata + "}}";
                                                // This block asks SalesForceTokenurl for an access
                                                // token and then posts the lead to
                                                // SalesForceLeadStep1. Web errors are caught and
                                                // appended to sfStatus so registration continues.
                                                // Any other exception type escapes to the outer
                                                // handler, which skips the status update and all
                                                // messages.
                                                try
                                                {
                                                    var request2 = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                                    request2.ContentType = "application/json";
                                                    request2.Method = "POST";
                                                    using (var sw = new StreamWriter(request2.GetRequestStream()))
                                                    {
                                                        logger.write("//// SalesForce-S1-TokenRequest"+ firstname+"-"+ email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data"+ sforcedata +"/////");
                                                        sw.Flush();
                                                        sw.Close();
                                                    }

                                                    // A non-success HTTP status makes GetResponse throw
                                                    // a WebException, which is handled by the catch at
                                                    // the end of this block.
                                                    var response2 = (HttpWebResponse)request2.GetResponse();
                                                    var sb1 = "";
                                                    using (var sr3 = new StreamReader(response2.GetResponseStream()))
                                                    {
                                                        sb1 = sr3.ReadToEnd();
                                                    }

                                                    // An empty token response skips the lead request
                                                    // entirely. sfStatus then stays empty and SF_Flag
                                                    // stays 0.
                                                    if (sb1 != "" && sb1 != null)
                                                    {
                                                        var serializer = new JavaScriptSerializer();
                                                        // JavaScriptSerializer turns a JSON object into a
                                                        // dictionary, so fields are read by key through the
                                                        // dynamic item.
                                                        dynamic item = serializer.Deserialize<object>(sb1);
                                                        // A non-empty access_token is required to send the
                                                        // lead. The token is sent as a Bearer authorization
                                                        // header.
                                                        if (!string.IsNullOrEmpty(item["access_token"]))
                                                        {
                                                            try
                                                            {
                                                                string token = "Bearer " + (item["access_token"]);

                                                                var request3 = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep1);
                                                                request3.Headers.Add("authorization", token);
                                                                request3.ContentType = "application/json";
                                                                request3.Method = "POST";
                                                                // ContentLength is the UTF-8 byte count of the
                                                                // payload because StreamWriter writes UTF-8 by
                                                                // default. Non-ASCII names would make a character
                                                                // count too short for the body that is actually
                                                                // written.
                                                                request3.ContentLength = Encoding.UTF8.GetByteCount(sforcedata);
                                                                // KeepAlive is false so this request does not reuse
                                                                // a pooled connection after the response is read.
                                                                request3.KeepAlive = false;
                                                                using (var sw = new StreamWriter(request3.GetRequestStream()))
                                                                {
                                                                    sw.Write(sforcedata);
                                                                }

                                                                // The lead response is read in full before its JSON
                                                                // is inspected. The raw text is logged after
                                                                // inspection.
                                                                var response = (HttpWebResponse)request3.GetResponse();
                                                                var sb2 = "";
                                                                using (var sr1_ = new StreamReader(response.GetResponseStream()))
                                                                {
                                                                    sb2 = sr1_.ReadToEnd();
                                                                    // An empty lead response leaves salesForceId empty
                                                                    // and adds nothing to sfStatus.
                                                                    if (sb2 != "" && sb2 != null)
                                                                    {
                                                                        JavaScriptSerializer serializer3 = new JavaScriptSerializer();
                                                                        dynamic item3 = serializer3.Deserialize<object>(sb2);
                                                                        // A non-empty "id" in the response is taken as the
                                                                        // CRM lead id and logged to both logs. Otherwise the
                                                                        // response's "message" text is appended to sfStatus,
                                                                        // which later sets SF_Flag to 1.
                                                                        if (item3.ContainsKey("id") && item3["id"] != null)
                                                                        {
                                                                            if (!string.IsNullOrEmpty(item3["id"]))
                                                                            {
                                                                                salesForceId = Convert.ToString(item3["id"]);
                                                                                logger.write("//// SalesForce-S1-" + firstname + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                                                loggersummary.write("//// SalesForce-S1-" + firstname + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // The message is appended rather than assigned, so
                                                                            // sfStatus can collect text from more than one
                                                                            // failure point within one request.
                                                                            string message = Convert.ToString(item3["message"]);
                                                                            sfStatus += message;
                                                                            logger.write("//// SalesForce-S1:-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                                        }
                                                                    }

                                                                    // The full raw response is logged whether or not an
                                                                    // id was found.
                                                                    logger.write("//// SalesForce-S1-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + sb2 + "");
                                                                }
                                                            }
                                                            catch (WebException exc)
                                                            {
                                                                // The body of the error response is appended to
                                                                // sfStatus and logged. If reading it throws, for
                                                                // example because the exception carries no response,
                                                                // the WebException message is appended instead.
                                                                try
                                                                {
                                                                    var Responsereader = new StreamReader(exc.Response.GetResponseStream());
                                                                    var errorText = Responsereader.ReadToEnd();
                                                                    sfStatus = sfStatus + errorText;
                                                                    logger.write("//// SalesForce-S1-Request" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorText + " /////");
                                                                }
                                                                catch (Exception ec)
                                                                {
                                                                    // The fallback keeps the failure visible in sfStatus
                                                                    // even when no error body could be read.
                                                                    sfStatus = sfStatus + exc.Message;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // This branch runs when the token response has no
                                                            // usable access_token. Whatever value that key held
                                                            // is appended to sfStatus and logged.
                                                            sfStatus = sfStatus + Convert.ToString(item["access_token"]);
                                                            logger.write("//// SalesForce-S1-AccessToken :-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + (item["access_token"]) + " /////");
                                                        }
                                                    }
                                                }
                                                catch (WebException exc)
                                                {
                                                    // Web failures of the token request itself are
                                                    // recorded the same way as lead-request failures.
                                                    // The body text is used when readable, otherwise the
                                                    // exception message.
                                                    try
                                                    {
                                                        var Responsereader = new StreamReader(exc.Response.GetResponseStream());
                                                        var errorText = Responsereader.ReadToEnd();
                                                        sfStatus = sfStatus + errorText;
                                                        logger.write("//// SalesForce-S1-TokenRequest" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorText + " /////");
                                                    }
                                                    catch (Exception ec)
                                                    {
                                                        sfStatus = sfStatus + exc.Message;
                                                    }
                                                }

                                                // Any collected failure text sets SF_Flag to 1; a
                                                // clean run leaves it at 0. Example: a lead response
                                                // carrying only a "message" of "Duplicate" sets
                                                // sfStatus to "Duplicate" and the flag to 1.
                                                if (!string.IsNullOrEmpty(sfStatus))
                                                {
                                                    SF_Flag = 1;
                                                }

                                                // status becomes 1, and the CRM id, status text and
                                                // flag replace the empty values written by the first
                                                // insert.
                                                string q14 = "update student_online set status=1,SalesForceID='" + u.CleanQueryString(salesForceId) + "',SF_Status1='" + u.CleanQueryString(sfStatus) + "',SF_Flag=" + SF_Flag + " where studid='" + student_id + "'";
                                                DataSet dsAssignsm4 = dbu.executeQuery(q14);
                                                // A failed update is only logged under the "appno
                                                // not updated" message; mobile verification and
                                                // messaging still go ahead.
                                                if (dsAssignsm4 != null)
                                                {
                                                }
                                                else
                                                {
                                                    // The student id is read back from the session and
                                                    // converted to an int for the error log.
                                                    errorlog("appno not updated", "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                                                    
                                                }

                                                // Indian applicants go through OTP verification and
                                                // receive the thank-you SMS. NRI applicants are
                                                // marked mobile-verified without an OTP and get no
                                                // SMS. Any other typeofnation gets neither.
                                                if (typeofnation == "indian")
                                                {
                                                    // The submitted otp is compared as a string with the
                                                    // session's userotp. On a match, mobileverify is set
                                                    // and the code is kept in checkcode.
                                                    if (otp == Convert.ToString(Session["userotp"]))
                                                    {
                                                        string emailupdatesql = "update student_online set mobileverify='1',checkcode='" + otp + "' where studid='" + student_id + "'";
                                                        dbu.executeQuery(emailupdatesql);
                                                    }
                                                    // The SMS is sent whether or not the OTP matched.
                                                    // Its result is logged through
                                                    // insert_sms_mail_result, with the first two
                                                    // arguments 1 and 0 used for SMS entries.
                                                    smsResult = sms_common(thankyousms, Convert.ToString(Session["phone"]));
                                                    insert_sms_mail_result(1, 0, smsResult, student_id, Convert.ToString(Session["phone"]), "Thankyousms");
                                                }
                                                else if (typeofnation == "nri")
                                                {
                                                    // NRI rows are marked mobile-verified directly; no
                                                    // OTP comparison is made.
                                                    string emailupdatesql = "update student_online set mobileverify='1' where studid='" + student_id + "'";
                                                    dbu.executeQuery(emailupdatesql);
                                                }

                                                //****** Mail Setting ******

                                                string emailadmissionbody = "<b>Dear Applicant,</b>  <br/><br/>  Account verified. Your Application Number is :" + appno + "  <br/>  User name :" + email + "  <br/> Password: " + pass + " <br/> <br/>\r\n                                                        To complete the OBLENIX Application Form please visit - <a href='https://apply-portal.example/login'>https://apply-portal.example/login</a> <br/><br/> \r\n                                                        After you complete the application, stay connected, informed and updated about your admission process via the OBLENIX Mobile App. Download now. <br/> <br/>\r\n                                                        Android - <a href='https://play.google.com/store/apps/details?id=com.example.studentapp'>https://play.google.com/store/apps/details?id=com.example.studentapp</a>  <br/> <br/>\r\n                                                        iOS - <a href='https://apps.apple.com/app/id0000000000'>https://apps.apple.com/app/id0000000000</a> <br/> <br/> \r\n                                                        Regards,<br/> \r\n                                                        Team OBLENIX";
                                                string emailadmissionsubject = "OBLENIX | Application Form";
                                                string emailadmissionsendername = "OBLENIX";
                                                // NRI applicants get the mail from a separate sender
                                                // address; everyone else gets it from the
                                                // enrollments address.
                                                string emailadmissionsenderemail = "enrollments@apply-portal.example";
                                                if (typeofnation == "nri")
                                                {
                                                    emailadmissionsenderemail = "international.office@apply-portal.example";
                                                }
                                                string emailadmissionfileattachment = "";

                                                // The credentials mail wraps the message body in a
                                                // bordered table with a logo header. It repeats the
                                                // application number, user name and plain password
                                                // from the SMS.
                                                string email1body = "";
                                                email1body = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                                                email1body += "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://apply-portal.example/img/application/upeslogo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                                                email1body += "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + emailadmissionbody + "<br/></td></tr><br/><br/><br/><br/>";
                                                email1body += "</table>";
                                                // The mail goes to the submitted email address with
                                                // no attachment, since the attachment path is empty.
                                                mailResult = mail_common(emailadmissionsendername, emailadmissionsenderemail, email1body, email, emailadmissionsubject, emailadmissionfileattachment);
                                                // The mail result is logged with 0 and 1 as the
                                                // first two arguments, the reverse of the SMS entry.
                                                // The session phone is still passed as the contact.
                                                insert_sms_mail_result(0, 1, mailResult, student_id, Convert.ToString(Session["phone"]), "Thankyoumail");

                                                // Email Verify
                                                string mailsubject = "OBLENIX | Application Form | Verify Email ID";
                                                // The verification link carries the value returned
                                                // by cr.Encrypt for the student id in the vL query
                                                // parameter.
                                                string verifymaillink = "http://apply-portal.example/verifyemail?vL=" + cr.Encrypt(student_id);

                                                string emailbody = "Hello " + firstname + ", <br/> Thank you for registering with OBLENIX. <br/> Please click the following link to verify your email address: <br/><a href='" + verifymaillink + "' target='_blank'>Click here to verify</a> ";

                                                string _1emailbody = "";
                                                _1emailbody = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                                                _1emailbody += "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://apply-portal.example/img/application/oblenix%20logo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                                                _1emailbody += "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + emailbody + "<br/></td></tr><br/><br/><br/><br/>";
                                                _1emailbody += "</table>";
                                                // The result of the verification mail is not stored
                                                // or logged, unlike the credentials mail.
                                                mail_common(emailadmissionsendername, emailadmissionsenderemail, _1emailbody, email, mailsubject, emailadmissionfileattachment);

                                                // The result is set to "true" again after all
                                                // notifications, and it was already "true" from the
                                                // stage-1 step.
                                                result = "true";
                                            }
                                        }
                                        else
                                        {
                                            // When the application number is 0 or the password is
                                            // empty, no number or password is saved, no CRM push
                                            // or message is sent, and result remains "true".
                                            errorlog("appno not generated", "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                                        }
                                    }
                                }

                    }

                }

            }
            catch (Exception ex)
            {
                // Any exception that escapes, including from the inserts, lookups, mail and SMS
                // helpers, is logged with the session student id. Convert.ToInt32 of a missing
                // session value gives 0.
                errorlog(ex.ToString(), "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                // The caller receives the full exception text, including the stack trace, as the
                // JSON result instead of "true" or "false".
                result = ex.ToString();
            }
            // The single string result is serialized as a JSON string, so the client receives a
            // quoted value such as "true".
            return Json(result, JsonRequestBehavior.AllowGet);
        }
    }
}
