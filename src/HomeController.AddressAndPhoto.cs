/*
 * Handles the last application step. It saves an uploaded profile photo under ~/profileimages,
 * then obtains a bearer token and posts the applicant's category, exam cities and address as a
 * JSON lead update to a remote service. After that it writes the same fields, plus the remote
 * outcome, into student_online and marks stage 4 done in tb_student_application_support. The
 * method goes to Thankyou only when both updates return a data set; most other paths, exceptions
 * included, redirect to /apply with hdnstudentid re-encrypted. Remote failures are collected as
 * text in str4 and stored with the row rather than stopping the save.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using bratalix.Models;
using bratalix.Gutils;
using Newtonsoft.Json;
using System.Web.Script.Services;
using Razorpay.Api;
using paytm;
using Microsoft.Win32;
using System.Net.Mail;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        [System.Web.Mvc.HttpPost]
        public ActionResult Apply(string caste, string domicile, string address1, string address2, string pincode, string address3, string cid, string nriaddress, string typeofnation, string hdnstudentid, string examcity1, string examcity2, string typeofgender, string address4, string address5, string address6)
        {
            string studentname = ViewBag.student_id;
            int appno = 0;
            // When the hidden field carries a student id, the name and application number are
            // resolved from it through the query-string helpers.
            if (hdnstudentid != null)
            {
                studentname = getstudentnameqrystring(hdnstudentid);
                appno = getappnoqrystring(hdnstudentid);
            }


            string query = "";
            string selectquery = "";
            string picname = "";
            string serverfilename = "";
            string serverpath = "";
            try
            {
                // Uploads must be strictly smaller than 1,000,000 bytes; a file of exactly 1000000
                // bytes takes the oversize branch.
                int filesize = 1000000;
                int n;
                System.Web.HttpFileCollectionBase files = Request.Files;
                // picname ends up holding the name built for the last non-empty file, and that
                // name is what gets stored in uploadimg.
                for (n = 0; n < files.Count; n++)
                {
                    HttpPostedFileBase file = files[n];

                    // Empty inputs are skipped, so when no photo is posted picname stays "" and
                    // the update clears uploadimg to ''.
                    if (file != null && file.ContentLength > 0)
                    {
                        serverfilename = Path.GetFileName(file.FileName);
                        serverfilename = serverfilename.Replace("'", "`");
                        serverfilename = serverfilename.Replace(" ", string.Empty);
                        serverpath = Server.MapPath("~/profileimages/");

                        string extension1 = Path.GetExtension(file.FileName);
                        // With appno 1234, firstname "abc" and ".jpg" this gives "1234_abc.jpg";
                        // if only firstname is set, Convert.ToInt32(null) yields 0, giving
                        // "0_abc.jpg".
                        if (Session["appno"] != null || Session["firstname"] != null)
                        {
                            picname = Convert.ToInt32(Session["appno"]) + "_" + Convert.ToString(Session["firstname"]) + extension1;
                        }
                        else
                        {
                            // Without session identity the tick count keeps names distinct, e.g.
                            // "temp_<ticks>.png".
                            picname = "temp_" + DateTime.Now.Ticks + extension1;
                        }

                        string path = System.IO.Path.Combine(Server.MapPath("~/profileimages/" + picname));
                        if (file.ContentLength < filesize)
                        {
                            // If the profileimages folder is missing, the file is not saved and
                            // processing carries on to the remote and database steps.
                            if (System.IO.Directory.Exists(serverpath))
                            {
                                // Extensions are lower-cased first, so ".JPG" passes; any other
                                // type returns the default view with the uploadphotosize flag set.
                                if (extension1.ToLower() == ".png" || extension1.ToLower() == ".jpg" || extension1.ToLower() == ".jpeg")
                                {
                                    file.SaveAs(path);

                                }
                                else
                                {
                                    TempData["uploadphotosize"] = true;
                                    return View();
                                }
                                
                            }
                        }
                        else
                        {

                            // Oversize files set the uploadphoto flag and send the user back to
                            // the apply page.
                            TempData["uploadphoto"] = true;
                            return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
                        }
                    }
                }

            }

            catch (Exception ex)
            {
                // Any upload failure is logged under "insertstage4" and returns before the remote
                // call or the database update runs.
                errorlog(ex.ToString(), "insertstage4", "form", Convert.ToInt32(Session["student_id"]));
                return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
            }

            string stage = "";
            string sforceurl = "";
            string dbURLCheckSalesForce = "";
            string address_permanent1 = "";
            string nridata = "";
            try
            {

                #region Save Details

                //Set Addresses
                if (typeofnation == "nri")
                {
                    // NRI applicants have category and domicile blanked, and these blanks flow
                    // into both the JSON and the update; for any typeofnation other than nri or
                    // indian, address_permanent1 stays "".
                    caste = "";
                    domicile = "";
                    address_permanent1 = nriaddress;

                }
                else if (typeofnation == "indian")
                {
                    address_permanent1 = address1;
                }
                // Without a session student_id the whole save is skipped and the final redirect to
                // /apply is taken.
                if (Session["student_id"] != null)
                {

                    System.Net.ServicePointManager.Expect100Continue = true;
                    // These ServicePointManager settings are process-wide, so they apply to every
                    // later outbound request in the application, not only the two below.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


                    string str4 = "";
                    // SF_Flag becomes 1 when the remote exchange produced any error text, or when
                    // earlier exceptions are already recorded for the student.
                    int SF_Flag = 0;

                    string sfId4 = getSalesForceId(Convert.ToString(Session["student_id"]));
                    Session["appno"] = getappnoqrystring(Convert.ToString(Session["student_id"]));


                    #region New JSON
                    // The JSON is assembled by hand as {"data":{...}}. Each user value passes
                    // through JavaScriptStringEncode, so a care-of value of S/O "X" becomes S/O
                    // \"X\" and cannot break the string. The Company entry is last and has no
                    // trailing comma.
                    var leadData = "{\"data\":{";
                    leadData = leadData + "\"id\":\"" + HttpUtility.JavaScriptStringEncode(sfId4) + "\",";
                    leadData = leadData + "\"Citypreference1\":\"" + HttpUtility.JavaScriptStringEncode(examcity1) + "\",";
                    leadData = leadData + "\"Citypreference2\":\"" + HttpUtility.JavaScriptStringEncode(examcity2) + "\",";
                    // The remote side receives the category name from getCategoryName, while the
                    // database keeps the raw caste value.
                    leadData = leadData + "\"Category\":\"" + HttpUtility.JavaScriptStringEncode(getCategoryName(caste)) + "\",";
                    leadData = leadData + "\"Areyoudomicileofuttrakhand\":\"" + HttpUtility.JavaScriptStringEncode(domicile) + "\",";
                    leadData = leadData + "\"Houseno\":\"" + HttpUtility.JavaScriptStringEncode(address1) + "\",";
                    leadData = leadData + "\"Careof\":\"" + HttpUtility.JavaScriptStringEncode(address2) + "\",";
                    leadData = leadData + "\"Address\":\"" + HttpUtility.JavaScriptStringEncode(address3) + "\",";
                    leadData = leadData + "\"Pincode\":\"" + HttpUtility.JavaScriptStringEncode(pincode) + "\",";
                    leadData = leadData + "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";                    
                    leadData = leadData + "\"Company\":\"OBLENIX\"";
                    leadData = leadData + "}}";


                    try
                    {

                        // The first POST goes to SalesForceTokenurl. Opening and closing the
                        // request stream completes it, and the block also logs the lead payload
                        // keyed by session phone and email.
                        var httpWebRequest4 = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                        httpWebRequest4.ContentType = "application/json";
                        httpWebRequest4.Method = "POST";
                        using (var oauthStreamWriter = new StreamWriter(httpWebRequest4.GetRequestStream()))
                        {
                            // A missing phone or email in session makes ToString throw, which the
                            // WebException catch below does not handle, so the outer catch logs it
                            // and redirects.
                            logger.write("//// SalesForce-S4-TokenRequest " + Session["phone"].ToString() + "-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + leadData + "/////");


                            oauthStreamWriter.Flush();
                            oauthStreamWriter.Close();
                        }

                        var httpResponse4 = (HttpWebResponse)httpWebRequest4.GetResponse();
                        using (var streamReader = new StreamReader(httpResponse4.GetResponseStream()))
                        {

                            var result4 = streamReader.ReadToEnd();

                            if (result4 != null && result4 != "")
                            {
                                var js = new JavaScriptSerializer();
                                // Deserialize<object> returns a dictionary, so a response without
                                // an access_token key throws on the indexer and ends in the outer
                                // catch.
                                dynamic AuthobjText = js.Deserialize<object>(result4);

                                if (!string.IsNullOrEmpty(AuthobjText["access_token"]))
                                {
                                    try
                                    {
                                        string accesstoken = "Bearer " + AuthobjText["access_token"];

                                        httpWebRequest4 = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep4);
                                        httpWebRequest4.Headers.Add("authorization", accesstoken);
                                        httpWebRequest4.ContentType = "application/json";
                                        httpWebRequest4.Method = "POST";
                                        // ContentLength is the UTF-8 byte count, not the character
                                        // count, matching what StreamWriter's default UTF-8
                                        // encoding writes when the payload holds multibyte
                                        // characters.
                                        httpWebRequest4.ContentLength = Encoding.UTF8.GetByteCount(leadData);
                                       httpWebRequest4.KeepAlive = false;

                                        using (var streamWriter1 = new StreamWriter(httpWebRequest4.GetRequestStream()))
                                        {

                                            streamWriter1.Write(leadData);
                                           
                                        }

                                        httpResponse4 = (HttpWebResponse)httpWebRequest4.GetResponse();
                                        using (var streamReader1 = new StreamReader(httpResponse4.GetResponseStream()))
                                        {
                                            var result5 = streamReader1.ReadToEnd();

                                            if (result5 != null && result5 != "")
                                            {
                                                var js1 = new JavaScriptSerializer();
                                                dynamic responseobjText = js1.Deserialize<object>(result5);

                                                // Success means a non-empty "id" in the reply, which
                                                // is logged to both logs; otherwise the reply's
                                                // message is appended to str4.
                                                if (responseobjText.ContainsKey("id") && responseobjText["id"] != null)
                                                {
                                                    if (!string.IsNullOrEmpty(responseobjText["id"]))
                                                    {
                                                        logger.write("//// SalesForce-S1-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfId4 + " /////");
                                                        loggersummary.write("//// SalesForce-S1-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfId4 + " /////");
                                                    }
                                                }
                                                else
                                                {
                                                    string message = Convert.ToString(responseobjText["message"]);
                                                    str4 = str4 + message;
                                                    logger.write("//// SalesForce-S1:-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                }


                                            }
                                            else
                                            {
                                                // An empty body adds nothing to str4, so on its own
                                                // it does not raise SF_Flag.
                                                str4 = str4 + Convert.ToString(result5);
                                            }
                                            logger.write("//// SalesForce-S4-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result5);

                                        }


                                    }
                                    catch (WebException e)
                                    {
                                        // A failed lead POST keeps the error body in str4 and the
                                        // method still goes on to the database update.
                                        string errorResponse = ReadErrorResponse(e);
                                        str4 = str4 + errorResponse;

                                        logger.write("//// SalesForce-S4-Request" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");
                                    }
                                }
                                else
                                {
                                    // A blank token is only logged; str4 is untouched, so the flag
                                    // then depends on getSalesForceException alone.
                                    logger.write("//// SalesForce-S4-AccessToken :-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + AuthobjText["access_token"] + " /////");
                                }

                            }
                        }

                    }
                    catch (WebException e)
                    {
                        // Token request failures are handled like lead failures: the error body
                        // goes to str4 and the save continues.
                        string errorResponse = ReadErrorResponse(e);
                        str4 = str4 + errorResponse;

                        logger.write("//// SalesForce-S4-TokenRequest" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");



                    }



                    if (!String.IsNullOrEmpty(str4))
                    {
                        SF_Flag = 1;
                    }
                    else
                    {


                        int exceptionCount = getSalesForceException(Convert.ToString(Session["student_id"]));

                        if (exceptionCount > 0)
                            SF_Flag = 1;
                    }


                    // Writes the photo name, address, category, exam cities and remote status for
                    // the session student and sets fillstatus to Complete. Each string goes
                    // through u.CleanQueryString, and the id is converted to int.
                    query = "update student_online set category='" + u.CleanQueryString(caste) + "', domicle='" + u.CleanQueryString(domicile) + "', address_permanent1='" + u.CleanQueryString(address_permanent1) + "',address_permanent2='" + u.CleanQueryString(address2) + "',address_permanent3='" + u.CleanQueryString(address3) + "' ,address_permanent4='" + u.CleanQueryString(address4) + "',address_permanent5='" + u.CleanQueryString(address5) + "',address_permanent6='" + u.CleanQueryString(address6) + "',Ppincode='" + u.CleanQueryString(pincode) + "',fillstatus='Complete', uploadimg='" + u.CleanQueryString(picname) + "',trdate=getdate(),examcity='" + u.CleanQueryString(examcity1) + "',examcity2='" + u.CleanQueryString(examcity2) + "',SF_Status4='" + u.CleanQueryString(str4) + "',SF_Flag=" + SF_Flag + "  where studid=" + Convert.ToInt32(Session["student_id"]) + " ";


                    DataSet ds = dbu.executeQuery(query);

                    #endregion

                    // Only a non-null result from dbu.executeQuery moves on to marking the stage.
                    if (ds != null)
                    {
                        query = "update tb_student_application_support set complete_stage='4' where student_id=" + Convert.ToInt32(Session["student_id"]);
                        DataSet ds1 = dbu.executeQuery(query);
                        if (ds1 != null)
                        {
                            // Session stage and completion status are set before the redirect so
                            // later requests see the application as finished.
                            Session["stage"] = 4;
                            Session["complate_status"] = "Complete";

                            return RedirectToAction("Thankyou", new { id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                        }
                    }

                }
                #endregion
            }

            catch (Exception ex)
            {
                // Failures in the save or the remote step are logged under the same "insertstage4"
                // tag as upload failures and return the user to the form.
                errorlog(ex.ToString(), "insertstage4", "form", Convert.ToInt32(Session["student_id"]));
                return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
            }
            // Reached when there is no session student or either update returns null.
            return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
        }
    }
}
