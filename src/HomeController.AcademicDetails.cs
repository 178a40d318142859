/*
 * Takes an applicant's posted academic details (10th, 12th and, for PG courses, graduation marks),
 * sends them as JSON to the SalesForceLeadStep2 endpoint, and saves them to the student's database
 * row. The remote part makes two calls in sequence: a POST to SalesForceTokenurl to get an access
 * token, then a POST of the payload with that token as a Bearer header. Any error text from these
 * calls goes into SF_Status2, and the SF_Flag value is set from that text. If the student_online
 * update returns a DataSet, the support row moves to complete_stage 3 and Session["stage"] is set
 * to 3. Session["student_id"], "typeofnation", "fname", "email" and "appno" must be set first; a
 * missing one throws, and the exception text becomes the JSON result.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web.Services;
using System.Web.Security;
using System.Net;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using bratalix.Gutils;
using System.ComponentModel.DataAnnotations;
using System.Web.UI;
using System.Net.Mime;
using System.Web.UI.WebControls;
using paytm;
using Razorpay.Api;
using System.Web.UI.HtmlControls;
namespace bratalix.Controllers
    {
    public partial class HomeController : Controller
    {
            /// <summary>
            /// The result is "true" once the first update returns a DataSet, and "false" for an
            /// empty nationality. It is an empty string when no student_id is in session or the
            /// update returns null, and the exception text on any other failure. Percentage inputs
            /// may end in "%", which is removed before use.
            /// </summary>
            [HttpPost]
            public ActionResult insertstage2(string tenthmarktype, string tenthyearofpassing, string tenthmarkper, string tenthmarkcgpa, string twyearofpassing, string twper, string twsclclg, string twelfthappearing, string typeofnation, string nriedu, string nricountry, string twelvpcmpercentage, string pgappearing, string pgyearofappearing, string pgpercentage, string ProspectID)
            {
                string stringResult = "";
                // This stays 0 unless a currency amount is looked up below, and it is written to
                // the amount column either way.
                int amountnoindian = 0;
                string gradmark = "";
                try
            {
                    // A null or empty typeofnation returns "false" before any session, remote or
                    // database access.
                    if (String.IsNullOrEmpty(typeofnation) || String.IsNullOrEmpty(typeofnation))
                    {
                        stringResult = "false";
                        return Json(stringResult, JsonRequestBehavior.AllowGet);
                    }
                    else
                    {



                    if (Session["student_id"] != null)
                {
                    // The comparisons are case-sensitive, so any other mark type leaves gradmark
                    // empty, and that empty value is what gets sent and stored.
                    if (tenthmarktype == "Percentage")
                    {
                        gradmark = tenthmarkper;
                    }
                    else if (tenthmarktype == "CGPA")
                    {
                        gradmark = tenthmarkcgpa;
                    }
                    // An amount is only looked up when the posted nationality equals the one in
                    // session; ToString() throws if that session key is missing.
                    if (typeofnation == Session["typeofnation"].ToString())
                    {

                        if (Session["student_id"] != null)
                        {

                            // "indian" gets the inr amount only when sfb_schoolcountry is "111";
                            // an indian applicant with any other country keeps amount 0.
                            if (typeofnation == "indian" && Session["sfb_schoolcountry"].ToString() == "111")
                            {
                                amountnoindian = checkpaymentamount("inr");
                            }
                            else if (typeofnation == "nri")
                            {
                                amountnoindian = checkpaymentamount("usd");

                            }
                        }
                    }
                    // Null inputs become empty strings so Replace cannot throw; for example
                    // "78.5%" becomes "78.5" both in the payload and in the database.
                    gradmark = (gradmark ?? "").Replace("%", "");
                    twper = (twper ?? "").Replace("%", "");
                    pgpercentage = (pgpercentage ?? "").Replace("%", "");
                    // These ServicePointManager settings apply to the whole process, not just the
                    // two requests made here.
                    System.Net.ServicePointManager.Expect100Continue = true;
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                    string studName = Session["fname"].ToString();
                    string Studmailid = Session["email"].ToString();
                    string SF_ProspectID = ProspectID;
                    string Response_StatusMessages = "";
                    int Showmessage = 0;
                    // Only a level of exactly "PG" adds the graduation fields to the payload.
                    string level = getcourseType(Convert.ToString(Session["student_id"]));

                    string sfid = getSalesForceId(Convert.ToString(Session["student_id"]));

                    // ADD For Grad

                    string grad_appearing = pgappearing;
                    string grad_passingyear = pgyearofappearing;
                    string grad_percentage = pgpercentage;

                    // The JSON is built by hand; JavaScriptStringEncode escapes quotes and
                    // backslashes so a value cannot end its string literal early.
                    string outputS2Data = "{\"data\":{";
                    outputS2Data = outputS2Data + "\"id\":\"" + HttpUtility.JavaScriptStringEncode(sfid) + "\",";
                    outputS2Data = outputS2Data + "\"Marksin\":\"" + HttpUtility.JavaScriptStringEncode(tenthmarktype) + "\",";
                    outputS2Data = outputS2Data + "\"Enteryour10thmarks\":\"" + HttpUtility.JavaScriptStringEncode(getdecumalvalue(gradmark)) + "\",";

                    outputS2Data = outputS2Data + "\"selectyear10\":\"" + HttpUtility.JavaScriptStringEncode(tenthyearofpassing) + "\",";
                    outputS2Data = outputS2Data + "\"appearingforexamthisacademicyear12\":\"" + HttpUtility.JavaScriptStringEncode(twelfthappearing) + "\",";
                    // When twelfthappearing is exactly "Yes", marks12 and PcmPcbPecentage are sent
                    // as "0.00". The database update still stores twper and twelvpcmpercentage as
                    // entered.
                    outputS2Data = outputS2Data + "\"marks12\":\"" + HttpUtility.JavaScriptStringEncode((twelfthappearing == "Yes") ? "0.00" : getdecumalvalue(twper)) + "\",";
                    outputS2Data = outputS2Data + "\"selectyear12\":\"" + HttpUtility.JavaScriptStringEncode(twyearofpassing) + "\",";
                    outputS2Data = outputS2Data + "\"PcmPcbPecentage\":\"" + HttpUtility.JavaScriptStringEncode((twelfthappearing == "Yes") ? "0.00" : getdecumalvalue(twelvpcmpercentage)) + "\",";

                    outputS2Data = outputS2Data + "\"nameofschoolcollege\":\"" + HttpUtility.JavaScriptStringEncode(twsclclg) + "\",";

                    if (level == "PG")
                    {
                        outputS2Data = outputS2Data + "\"appearingforexamthisacademicyeargr\":\"" + HttpUtility.JavaScriptStringEncode(grad_appearing) + "\",";

                        outputS2Data = outputS2Data + "\"selectyeargraduation\":\"" + HttpUtility.JavaScriptStringEncode(grad_passingyear) + "\",";
                        // For example, with grad_appearing "yes" the payload holds "0.00"; with
                        // "no" and "72%" it holds getdecumalvalue("72").
                        outputS2Data = outputS2Data + "\"GraduationPercentage\":\"" + HttpUtility.JavaScriptStringEncode((grad_appearing == "yes") ? "0.00" : getdecumalvalue(grad_percentage)) + "\",";

                    }
                    outputS2Data = outputS2Data + "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                    // This last property has no trailing comma, and the next line closes both
                    // objects, giving {"data":{...}}.
                    outputS2Data = outputS2Data + "\"Company\":\"OBLENIX\"";
                    outputS2Data = outputS2Data + "}}";

                    try
                    {

                        // A WebException from the token call, which includes an error HTTP status
                        // from GetResponse, is caught by the outer WebException handler below. Its
                        // text is recorded and the database update still runs.
                        System.Net.HttpWebRequest salesTokenRequest = (HttpWebRequest)System.Net.WebRequest.Create(SalesForceTokenurl);
                        salesTokenRequest.ContentType = "application/json";
                        salesTokenRequest.Method = "POST";

                        using (var streamWriter = new StreamWriter(salesTokenRequest.GetRequestStream()))
                        {
                            logger.write("//// SalesForce-S2-TokenRequest " + studName + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + outputS2Data + "/////");

                            streamWriter.Flush();
                            streamWriter.Close();

                        }

                        var TokenSalesResponse = (HttpWebResponse)salesTokenRequest.GetResponse();

                        using (var TokenstreamReader = new StreamReader(TokenSalesResponse.GetResponseStream()))
                        {
                            var TokenResult = TokenstreamReader.ReadToEnd();
                            if (TokenResult != null && TokenResult != "")
                            {
                                var TokenJsonBundle = new JavaScriptSerializer();
                                // JavaScriptSerializer turns a JSON object into a
                                // Dictionary<string, object>, so reading a key that is absent
                                // throws KeyNotFoundException. The method-level catch handles
                                // that.
                                var TokenJsonObject = TokenJsonBundle.Deserialize<dynamic>(TokenResult);


                                // An empty or null token leads to the else branch. There the token
                                // value itself is appended, and that is an empty string, so
                                // Response_StatusMessages may stay empty.
                                if (!string.IsNullOrEmpty(TokenJsonObject["access_token"]))
                                {
                                    try
                                    {
                                    System.Net.HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(SalesForceLeadStep2);
                                    request.Headers.Add("authorization", "Bearer " + Convert.ToString(TokenJsonObject["access_token"]) + "");
                                    request.ContentType = "application/json";
                                    request.Method = "POST";
                                    // The length is counted in UTF-8 bytes because StreamWriter
                                    // writes UTF-8 without a BOM by default. The declared length
                                    // matches what is written, and HttpWebRequest throws if they
                                    // differ.
                                    request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(outputS2Data);
                                    request.KeepAlive = false;

                                    using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                                    {

                                        // Disposing the writer closes the request stream, which
                                        // must happen before GetResponse is called.
                                        streamWriter.Write(outputS2Data);
                                    }

                                    var sales_response = (HttpWebResponse)request.GetResponse();

                                    using (var streamReader = new StreamReader(sales_response.GetResponseStream()))
                                    {
                                        var result = streamReader.ReadToEnd();
                                        if (result != null && result != "")
                                        {
                                            var jsonBundle = new JavaScriptSerializer();
                                            var jsonObject = jsonBundle.Deserialize<dynamic>(result);

                                            // Success means the response has a non-empty "id". It
                                            // is logged to both logger and loggersummary and adds
                                            // nothing to Response_StatusMessages.
                                            if (jsonObject.ContainsKey("id") && jsonObject["id"] != null)
                                            {
                                                if (!string.IsNullOrEmpty(jsonObject["id"]))
                                                {
                                                    logger.write("//// SalesForce-S1-" + studName + "-" + Studmailid + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfid + " /////");
                                                    loggersummary.write("//// SalesForce-S1-" + studName + "-" + Studmailid + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfid + " /////");
                                                }
                                            }
                                            else
                                            {

                                                // A body without "id" must carry "message";
                                                // otherwise the dictionary lookup throws and the
                                                // method-level catch returns the exception text.
                                                var message = Convert.ToString(jsonObject["message"]);
                                                Response_StatusMessages = Response_StatusMessages + message;
                                                logger.write("//// SalesForce-S1:-" + studName + " - " + Studmailid + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                            }



                                        }


                                        else
                                        {
                                            Response_StatusMessages = Response_StatusMessages + Convert.ToString(result);
                                        }

                                        // The raw response body is logged whether the call
                                        // succeeded or failed.
                                        logger.write("//// SalesForce-S2-" + studName + " - " + Studmailid + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result);

                                    }
                                    }
                                    catch (System.Net.WebException ex)
                                    {
                                        // Only WebException from the lead call is caught here. Its
                                        // text is kept, and the method goes on to save locally, so
                                        // a remote failure does not block the database update.
                                        var errorResponse = ReadErrorResponse(ex);
                                        Response_StatusMessages = Response_StatusMessages + errorResponse;
                                        logger.write("//// SalesForce-S2-Request" + studName + " - " + Studmailid + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");
                                    }
                                }
                                else
                                {

                                    var message = Convert.ToString(TokenJsonObject["access_token"]);
                                    Response_StatusMessages = Response_StatusMessages + message;
                                    logger.write("//// SalesForce-S2-AccessToken :-" + studName + " - " + Studmailid + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + Convert.ToString(TokenJsonObject["access_token"]) + " /////");
                                }

                            }
                        }
                    }
                    catch (System.Net.WebException ex)
                    {
                        var errorResponse = ReadErrorResponse(ex);
                        Response_StatusMessages = Response_StatusMessages + errorResponse;
                        logger.write("//// SalesForce-S2-TokenRequest" + studName + " - " + Studmailid + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");

                    }

                    //If Message is Defined, then exception is True.
                    if (!string.IsNullOrEmpty(Response_StatusMessages))
                    {
                        Showmessage = 1;
                    }
                    else
                    {
                        int SF_exceptionVlaue = getSalesForceException(Convert.ToString(Session["student_id"]));
                        if (SF_exceptionVlaue > 0)   // checking whether SF_execption column is updated
                        {
                            Showmessage = 1;
                        }

                    }
                    DataSet ds = null;
                    string query = "";

                                  
                    // Each text value passes through u.CleanQueryString before concatenation.
                    // studid is converted to int, so a non-numeric session value throws. nriedu is
                    // saved to grdstram and twelvpcmpercentage to twelveotherstram. trdate is set
                    // by the server's getdate().
                    query = "update student_online set tenpassyear='" + u.CleanQueryString(tenthyearofpassing) + "',amount='" + u.CleanQueryString(amountnoindian.ToString()) + "',tenmarks='" + u.CleanQueryString(gradmark) + "',twelveappear='" + u.CleanQueryString(twelfthappearing) + "',twelvepassyear='" + u.CleanQueryString(twyearofpassing) + "',twelvemarks='" + u.CleanQueryString(twper) + "',twelvecollege='" + u.CleanQueryString(twsclclg) + "',grdstram='" + u.CleanQueryString(nriedu) + "',twelveotherstram='" + u.CleanQueryString(twelvpcmpercentage) + "',grdappear='" + u.CleanQueryString(pgappearing) + "',grdpassyear='" + u.CleanQueryString(pgyearofappearing) + "',grdmarks='" + u.CleanQueryString(pgpercentage) + "',trdate=getdate(),Pcountry='" + u.CleanQueryString(nricountry) + "',SF_Status2='" + u.CleanQueryString(Response_StatusMessages) + "',SF_Flag=" + Showmessage + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";

                    
                   
                    ds = dbu.executeQuery(query);


                    // The stage only advances when executeQuery returns a DataSet; otherwise the
                    // result stays an empty string.
                    if (ds != null)
                    {
                        query = "update tb_student_application_support set tenthmarktype='" + u.CleanQueryString(tenthmarktype) + "',complete_stage='3' where student_id=" + Convert.ToInt32(Session["student_id"]) + "";
                        // The result of this second update is not checked, so "true" is returned
                        // whatever it yields.
                        DataSet ds1 = dbu.executeQuery(query);
                        Session["stage"] = 3;
                        stringResult = "true";
                    }
                }

            }
            }                       
                    
                  catch (Exception ex)
                  {
                // Convert.ToInt32 turns a null student_id into 0 for the log entry, and the full
                // exception text is returned to the client.
                errorlog(ex.ToString(), "insertstage2", "form", Convert.ToInt32(Session["student_id"]));
                stringResult = ex.ToString();
            }
            return Json(stringResult, JsonRequestBehavior.AllowGet);
        }
    }
    }
