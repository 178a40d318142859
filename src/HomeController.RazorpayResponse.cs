/*
 * Handles the browser's return from Razorpay checkout. It checks the payment signature, fetches
 * the payment from the Razorpay REST API, records the attempt in
 * tb_student_application_Payment_List and, on a confirmed payment, marks the student's fee as paid
 * and moves the application to stage 2. Session state ties the request to the applicant:
 * student_id, appno, amount and orderId must be set before checkout, and the method rewrites
 * student_id and appno from student_online as it goes. A confirmed payment is then sent to the CRM
 * endpoints through a token request and a fee request, and the result is stored in SF_Status3 and
 * SF_Flag. A missing or rejected signature and a recorded success redirect to Apply; other paths
 * fall through to the failurepayment action.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Razorpay.Api;
using bratalix.Gutils;
using bratalix.Models;
namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Reads razorpay_payment_id, razorpay_order_id and razorpay_signature from the query
        /// string. Every exit either redirects to Apply with the encrypted student id or to the
        /// action held in action.
        /// </summary>
        public ActionResult ResponseRazorpay()
        {

            // This value is never changed to anything else, so the final fall-through redirect
            // always targets failurepayment.
            string action = "failurepayment";
            string razorpay_payment_id = Request.QueryString["razorpay_payment_id"];
            int student_id = Convert.ToInt32(Session["student_id"]);
            string key = System.Configuration.ConfigurationManager.AppSettings["RAZOR_Key"].ToString();
            string secret = System.Configuration.ConfigurationManager.AppSettings["RAZOR_key_secret"].ToString();
            // Constructing the client gives the Razorpay SDK the key and secret, and the SDK's
            // static signature check in IsRazorpaySignatureValid relies on them. Keep this line
            // before that call even though client is not used directly.
            RazorpayClient client = new RazorpayClient(key, secret);
            Dictionary<string, string> attributes = new Dictionary<string, string>();

            
                // The three values are collected in the shape the SDK's verifyPaymentSignature
                // expects. A missing parameter is stored as a null value rather than rejected
                // here.
                attributes.Add("razorpay_payment_id", razorpay_payment_id);
                attributes.Add("razorpay_order_id", Request.QueryString["razorpay_order_id"]);
                attributes.Add("razorpay_signature", Request.QueryString["razorpay_signature"]);
                // The payment id is stored in session so the API lookup below reads it back from
                // Session["paymentId"].
                Session["paymentId"] = razorpay_payment_id;
            try
            {
                string text1 = string.Empty;

                // With no signature parameter at all, control goes to the else branch at the end.
                // That branch records a TXN_FAILURE row and redirects to Apply.
                if (Request.QueryString["razorpay_signature"] != null)
                {
                    string SignatureValidation = string.Empty;
                    string Logresp = "";


                    try
                    {

                        // A rejected signature records a TXN_FAILURE row using the session amount
                        // and appno, not any gateway data. It then redirects to Apply, so no fee
                        // status is changed.
                        if (Request.QueryString["razorpay_signature"] == null || !IsRazorpaySignatureValid(attributes))
                        {
                            text1 = "TXN_FAILURE";
                            // Session["appno"] must be set here; a null session value throws, and
                            // the outer catch only logs it.
                            String failedOrderInfo = Session["appno"].ToString();

                            // The gateway-supplied ids go through EscapeSql before being
                            // concatenated, while the session values are inserted as they are.
                            String query3 = @"insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,transactionNo,vpcmessage,Payment_mode,response,ORDERID)
                                                values('1',getdate(),'" + Session["amount"] + "','" + failedOrderInfo + "','" + EscapeSql(razorpay_payment_id) + "','" + text1 + @"','Pay with RazorPay','','" + EscapeSql(Request.QueryString["razorpay_order_id"]) + @"')";
                            DataSet dst3 = dbu.executeQuery(query3);
                            loggerpgpt.write("Response Json :" + query3);
                             return RedirectToAction("Apply", new
                            {
                                id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString())
                            });
                        }
                        // Each gateway field starts as "NA" so the log line built below still
                        // shows a value for fields the API response never fills.
                        String MID = System.Configuration.ConfigurationManager.AppSettings["MID_RAZOR"].ToString();
                        String ORDERID = "NA";
                        String TXNID = "NA";
                        String TXNAMOUNT = "NA";
                        String PAYMENTMODE = "NA";
                        String CURRENCY = "NA";
                        String TXNDATE = "NA";
                        String STATUS = "NA";
                        String RESPCODE = "NA";
                        String RESPMSG = "NA";
                        String GATEWAYNAME = "NA";
                        String BANKTXNID = "NA";
                        String BANKNAME = "NA";
                        String CHECKSUMHASH = "NA";
                        String orderInfo = "NA";

                        string paymentID = Session["paymentId"].ToString();

                        // The configured RAZOR_API_URL must end with a slash, because "payments/"
                        // plus the payment id is appended directly to it.
                        string url = ConfigurationManager.AppSettings["RAZOR_API_URL"] + "payments/" + paymentID + "";

                        WebRequest request = WebRequest.Create(url);
                        request.Method = "GET";

                        // The payments API uses HTTP Basic authentication: the key and secret are
                        // joined as key:secret and Base64-encoded into the Authorization header.
                        request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(key + ":" + secret));
                        HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                        var encoding = ASCIIEncoding.ASCII;
                        using (var reader = new StreamReader(response.GetResponseStream(), encoding))
                        {
                            string responseText = reader.ReadToEnd();

                            // The JObject indexer returns null for an absent key, so the ToString
                            // calls below throw on a missing field. That exception is caught by
                            // the outer catch, which only logs, and the request ends on
                            // failurepayment. A key present with a JSON null value yields an empty
                            // string instead.
                            Newtonsoft.Json.Linq.JObject jObject = Newtonsoft.Json.Linq.JObject.Parse(responseText);

                            
                            TXNID = jObject["id"].ToString();
                            // The amount recorded comes from the session, not from the API, so the
                            // stored figure is the fee that was asked for.
                            TXNAMOUNT = Session["amount"].ToString();
                            // STATUS keeps the raw gateway status, for example captured or failed,
                            // unless the check below turns it into TXN_SUCCESS.
                            STATUS = jObject["status"].ToString();
                            // only a payment of the order made in this session, for the fee asked, is a success
                            if ((STATUS == "captured" || STATUS == "authorized") && jObject["order_id"].ToString() == Convert.ToString(Session["orderId"]) && jObject["amount"].ToString() == (Convert.ToInt32(Session["amount"]) * 100).ToString())
                            {
                                // The gateway amount is in the smallest currency unit. A session
                                // amount of 500 must therefore match an API amount of 50000, and a
                                // captured payment for any other order or amount keeps its raw
                                // status and is not treated as paid.
                                STATUS = "TXN_SUCCESS";
                            }
                            PAYMENTMODE = jObject["method"].ToString();
                            CURRENCY = jObject["currency"].ToString();
                            TXNDATE = "";
                            ORDERID = jObject["order_id"].ToString();
                            RESPMSG = jObject["captured"].ToString();
                            BANKNAME = jObject["bank"].ToString();
                            RESPCODE = "";
                            GATEWAYNAME = "";
                            BANKTXNID = "";
                            CHECKSUMHASH = "";
                            // orderInfo is taken from Session["appno"], so appno must still be in
                            // session when the gateway response is processed.
                            orderInfo = Session["appno"].ToString();
                        }

                        string info = "";
                        info += "/****/ ORDERID : " + ORDERID;
                        info += "/****/ MID : " + MID;
                        info += "/****/ TXNID : " + TXNID;
                        info += "/****/ TXNAMOUNT : " + TXNAMOUNT;
                        info += "/****/ CURRENCY : " + CURRENCY;
                        info += "/****/ STATUS: " + STATUS;
                        info += "/****/ RESPCODE : " + RESPCODE;
                        info += "/****/ RESPMSG : " + RESPMSG;
                        info += "/****/ GATEWAYNAME : " + GATEWAYNAME;
                        info += "/****/ BANKTXNID : " + BANKTXNID;
                        info += "/****/ BANKNAME  :" + BANKNAME;
                        info += "/****/ CHECKSUMHASH : " + CHECKSUMHASH;
                        // Logging is wrapped separately so a logger failure cannot stop the
                        // payment from being recorded.
                        try
                        {
                            logger.write("Response Form Data : " + info);
                        }
                        catch (Exception ex1)
                        {

                            logger.write("Response Form Data-catch ex: " + ex1.StackTrace.ToString());
                        }

                        Dictionary<string, string> parameters = new Dictionary<string, string>();
                        parameters.Add("MID", MID);
                        parameters.Add("ORDERID", ORDERID);

                        {
                            try
                            {
                                // Every response that passes the signature check gets a row, with
                                // STATUS being either TXN_SUCCESS or the raw gateway status.
                                // CHECKSUMHASH is empty at this point, so the response column is
                                // blank.
                                String query2 = @"insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,
                                                transactionNo,vpcmessage,Payment_mode,response,ORDERID)
                                                values('1',getdate(),'" + TXNAMOUNT + "','" + orderInfo + "','" + TXNID + "','" + STATUS + @"','Pay with RazorPay','"+ CHECKSUMHASH + @"','"+ORDERID+@"')";
                                DataSet dst2 = dbu.executeQuery(query2);
                                loggerpgpt.write("Response Json :"+query2);
                                if (STATUS == "TXN_SUCCESS")
                                {
                                    // Dropping the last four characters assumes ORDERID has at
                                    // least four. A shorter id throws, and the catch below logs it
                                    // and skips this block's updates. When the student row is
                                    // found, this value is replaced by the stored appno.
                                    String appno = ORDERID.Remove(ORDERID.Length - 4);
                                    string studquery = "select top 1 * from student_online where studid = " + Convert.ToInt32(Session["student_id"]);
                                    DataSet studdetails = dbu.executeQuery(studquery);
                                    // A non-null DataSet with an empty table still throws on
                                    // Rows[0]. In that case the updates below are skipped and only
                                    // the catch's log entry remains.
                                    if (studdetails != null)
                                    {
                                        Session["student_id"] = Convert.ToInt32(studdetails.Tables[0].Rows[0]["studid"]);
                                        Session["appno"] = Convert.ToInt32(studdetails.Tables[0].Rows[0]["appno"]);
                                        appno = Session["appno"].ToString();
                                    }

                                    // The first update stores ORDERID in orderInfo. The second
                                    // block below overwrites that column with the appno, so after
                                    // a success the row ends up holding the appno.
                                    string query = "update student_online set amount='" + TXNAMOUNT + "', feepayment='1',paymentdate=getdate(),orderInfo='" + ORDERID + @"',transactionNo='" + TXNID + "',vpcmessage='" + STATUS + "',Payment_mode='Pay with Razor',paymentsubmode='" + PAYMENTMODE + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                                    DataSet dst = dbu.executeQuery(query);

                                    // complete_stage 2 marks the application as having passed the
                                    // payment step.
                                    string query1 = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                                    DataSet dst1 = dbu.executeQuery(query1);
                                    loggerpgpt.write("Update Razor payment Status :" + query);
                                }
                            }
                            catch (Exception ex)
                            {
                                loggerpgpt.write("catch message : " + ex.Message.ToString() + ex.StackTrace.ToString());
                            }

                            try
                            {
                                // This block runs independently of the first: even if the first
                                // block threw, a successful payment is recorded again here.
                                if (STATUS == "TXN_SUCCESS")
                                {
                                    String appno = Session["appno"].ToString();
                                    // The lookup uses the appno left in session, which the first
                                    // block may already have replaced with the value stored in
                                    // student_online.
                                    string studquery = "select top 1 * from student_online where appno = " + appno + "";
                                    DataSet studdetails = dbu.executeQuery(studquery);
                                    if (studdetails != null)
                                    {
                                        Session["student_id"] = Convert.ToInt32(studdetails.Tables[0].Rows[0]["studid"]);
                                        Session["appno"] = Convert.ToInt32(studdetails.Tables[0].Rows[0]["appno"]);
                                    }
                                    string query = "update student_online set amount='" + TXNAMOUNT + "', feepayment='1',paymentdate=getdate(),orderInfo='" + Convert.ToString(Session["appno"]) + "',transactionNo='" + TXNID + "',vpcmessage='" + STATUS + "',Payment_mode='Pay with Razor',paymentsubmode='" + PAYMENTMODE + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                                    DataSet dst = dbu.executeQuery(query);
                                    // When the update returns null, no redirect happens here and
                                    // the method falls through to failurepayment, even though the
                                    // payment row was already inserted.
                                    if (dst != null)
                                    {
                                        if (STATUS == "TXN_SUCCESS")
                                        {
                                            string query1 = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                                            DataSet dst1 = dbu.executeQuery(query1);
                                            if (dst1 != null)
                                            {
                                                // Session["stage"] is only advanced when the stage
                                                // update returns a DataSet, so later pages see stage
                                                // 2 only after that update.
                                                Session["stage"] = 2;

                                            }

                                            string paymentdetailsquery = "select * from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                                            DataSet paymentdetails = dbu.executeQuery(paymentdetailsquery);
                                            // The CRM push only runs when the student row can be
                                            // read back; otherwise the method still redirects to
                                            // Apply.
                                            if (paymentdetails != null && paymentdetails.Tables[0].Rows.Count > 0)
                                            {
                                                string fname = paymentdetails.Tables[0].Rows[0]["fname"].ToString();
                                                String aemail = paymentdetails.Tables[0].Rows[0]["email"].ToString();
                                                string amount = paymentdetails.Tables[0].Rows[0]["amount"].ToString();
                                                string paymentdate = paymentdetails.Tables[0].Rows[0]["paymentdate"].ToString();

                                                string mobile = paymentdetails.Tables[0].Rows[0]["mobile"].ToString();
                                                string appno3 = paymentdetails.Tables[0].Rows[0]["appno"].ToString();
                                                string leadid = paymentdetails.Tables[0].Rows[0]["crmleadguid"].ToString();


                                                #region Salesforce POST SaveApplicationFee --> START

                                                System.Net.ServicePointManager.Expect100Continue = true;
                                                // These settings apply to the whole process, so they
                                                // also govern later outgoing HTTPS requests in the
                                                // app, not only the ones below.
                                                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                                                string ProspectLookup = "1";
                                                // A prospect id held in session takes precedence
                                                // over the crmleadguid column.
                                                if (Session["ProspectID"] != null)
                                                {
                                                    leadid = Session["ProspectID"].ToString();
                                                }
                                                string userName = fname;
                                                String proID = leadid;
                                                string sfStatus = "";
                                                int SF_Flag = 0;
                                                // The record id sent in the payload comes from
                                                // getSalesForceId for this student, not from leadid.
                                                string salesForceId = getSalesForceId(Convert.ToString(Session["student_id"]));
                                                #region "Creating Json Construct For FeePayment in SalesForce"
                                                // The JSON body is built by hand, so any value
                                                // containing a double quote or backslash would break
                                                // the body. PAYMENTMODE comes from the gateway and
                                                // the appno from session.
                                                string arq = "{\"data\":{";
                                                arq = arq + "\"id\":\"" + salesForceId + "\",";
                                                arq += "\"paymentmode\":\"Pay with RazorPay\",";
                                                arq = arq + "\"paymentsubmode\":\"" + PAYMENTMODE + "\",";
                                                arq += "\"paymentstatus\":\"Paid\",";
                                                arq += "\"Status\":\"Paid\",";

                                                // The stored paymentdate is parsed as local time and
                                                // converted to UTC in ISO 8601 form with a trailing
                                                // Z.
                                                arq = arq + "\"paymentdate\":\"" + Convert.ToDateTime(paymentdate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
                                                arq = arq + "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                                                arq += "\"Company\":\"OBLENIX\"";
                                                arq += "}}";
                                                #endregion
                                                #region "Check For Lead : SFProspectLookup"
                                                try
                                                {
                                                    // First step: POST to the token URL. The
                                                    // access_token in its reply authorizes the second
                                                    // step.
                                                    String getUrl = SalesForceTokenurl;
                                                    var tokenRequest = (HttpWebRequest)WebRequest.Create(getUrl);
                                                    tokenRequest.ContentType = "application/json";
                                                    tokenRequest.Method = "POST";
                                                    var streamWriter = new StreamWriter(tokenRequest.GetRequestStream());
                                                    logger.write("//// SalesForce-S3-Paytm-TokenRequest " + userName + "-" + aemail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + arq + "/////");
                                                    streamWriter.Flush();
                                                    streamWriter.Close();
                                                    var response1 = (HttpWebResponse)tokenRequest.GetResponse();
                                                    using (var streamReader = new StreamReader(response1.GetResponseStream()))
                                                    {
                                                        string responseToken = streamReader.ReadToEnd();

                                                        if (responseToken != null && responseToken != "")
                                                        {
                                                            var jss = new JavaScriptSerializer();
                                                            dynamic dynObj1 = jss.Deserialize<dynamic>(responseToken);
                                                            // A missing access_token key makes the dictionary
                                                            // indexer throw. That exception is not a
                                                            // WebException, so it skips the local catches and is
                                                            // caught further out, which leaves SF_Status3 and
                                                            // SF_Flag unchanged and ends on failurepayment.
                                                            if (!string.IsNullOrEmpty(dynObj1["access_token"]))
                                                            {
                                                                try
                                                                {
                                                                    // Second step: the fee payload is posted with the
                                                                    // bearer token.
                                                                    string getCreateUrl = SalesForceLeadStep3;

                                                                    var request1 = (HttpWebRequest)WebRequest.Create(getCreateUrl);

                                                                    string content = "Bearer " + dynObj1["access_token"];
                                                                    request1.Headers.Add("authorization", content);
                                                                    request1.ContentType = "application/json";
                                                                    request1.Method = "POST";

                                                                    // ContentLength is set from the string's character
                                                                    // count, so it equals the byte count only while the
                                                                    // body is plain ASCII.
                                                                    request1.ContentLength = arq.Length;
                                                                    request1.KeepAlive = false;

                                                                    var streamWriter1 = new StreamWriter(request1.GetRequestStream());
                                                                    streamWriter1.Write(arq);
                                                                    streamWriter1.Close();

                                                                    HttpWebResponse leadResponse = (HttpWebResponse)request1.GetResponse();
                                                                    using (var streamReader1 = new StreamReader(leadResponse.GetResponseStream()))
                                                                    {
                                                                        String responseLead = streamReader1.ReadToEnd();
                                                                        if (responseLead != null && responseLead != "")
                                                                        {
                                                                            var jss2 = new JavaScriptSerializer();
                                                                            dynamic dyObjleadid = jss2.Deserialize<dynamic>(responseLead);
                                                                            // A reply with an id counts as success and adds
                                                                            // nothing to sfStatus. A reply without one
                                                                            // contributes its message text, which also
                                                                            // overwrites text1.
                                                                            if (dyObjleadid["id"] != null)
                                                                            {
                                                                                if (!string.IsNullOrEmpty(dyObjleadid["id"]))
                                                                                {
                                                                                    logger.write("//// SalesForce-S1-" + userName + "-" + aemail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                                                    loggersummary.write("//// SalesForce-S1-" + userName + "-" + aemail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                text1 = Convert.ToString(dyObjleadid["message"]);
                                                                                sfStatus += text1;
                                                                                logger.write("//// SalesForce-S1:-" + userName + " - " + aemail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + text1 + " /////");
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // An empty reply body leaves sfStatus unchanged,
                                                                            // because appending an empty string adds nothing.
                                                                            sfStatus += Convert.ToString(responseLead);
                                                                        }
                                                                        logger.write("//// SalesForce-S3-" + userName + " - " + aemail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + responseLead);
                                                                    }
                                                                }
                                                                catch (WebException ex)
                                                                {
                                                                    // HTTP error statuses arrive as WebException. The
                                                                    // error body read by ReadErrorResponse is kept in
                                                                    // sfStatus so the failure reaches SF_Status3.
                                                                    var defResponse = ReadErrorResponse(ex);
                                                                    sfStatus += defResponse;
                                                                    logger.write("//// SalesForce-S3-Paytm-Request" + userName + " - " + aemail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + defResponse + " /////");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // This branch runs only when the token is null or
                                                                // empty, and Convert.ToString of either gives an
                                                                // empty string. sfStatus therefore stays as it was,
                                                                // and SF_Flag then depends on
                                                                // getSalesForceException.
                                                                sfStatus += Convert.ToString(dynObj1["access_token"]);
                                                                logger.write("//// SalesForce-S3-Paytm-AccessToken :-" + userName + " - " + aemail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + dynObj1["access_token"] + " /////");
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (WebException ex)
                                                {
                                                    // Failures of the token request itself are recorded
                                                    // the same way as failures of the fee request.
                                                    var defResponse1 = ReadErrorResponse(ex);
                                                    sfStatus += defResponse1;
                                                    logger.write("//// SalesForce-S3-Paytm-TokenRequest" + userName + " - " + Convert.ToString(Session["email"]) + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + defResponse1 + " /////");
                                                }
                                                // SF_Flag becomes 1 when any error text was
                                                // collected, or when getSalesForceException reports
                                                // a count above zero for this student. Otherwise it
                                                // stays 0.
                                                if (!string.IsNullOrEmpty(sfStatus))
                                                {
                                                    SF_Flag = 1;
                                                }
                                                else
                                                {
                                                    int exceptionCount = getSalesForceException(Convert.ToString(Session["student_id"]));
                                                    if (exceptionCount > 0)
                                                        SF_Flag = 1;
                                                }
                                                #endregion
                                                #region "Update Entry"
                                                string updateQuery = "";
                                                // sfStatus passes through u.CleanQueryString before
                                                // being placed in the SQL text; SF_Flag is an int
                                                // and is inserted directly.
                                                updateQuery = "update student_online set SF_Status3='" + u.CleanQueryString(sfStatus) + "',SF_Flag=" + SF_Flag + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";

                                                DataSet Updtdata = dbu.executeQuery(updateQuery);

                                                #endregion
                                                #endregion
                                            }
                                            // After a recorded success the student returns to
                                            // Apply whether or not the CRM push worked. The CRM
                                            // outcome is kept only in SF_Status3 and SF_Flag.
                                            return RedirectToAction("Apply", new
                                            {
                                                id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString())
                                            });
                                        }

                                    }
                                }
                                else
                                {
                                    // A payment that passed the signature check but was not
                                    // confirmed is only logged here. Its row was already inserted
                                    // above, and the method then falls through to failurepayment.
                                    loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + "Response :" + SignatureValidation);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Any non-WebException error from the success path, including CRM
                                // parsing errors, lands here after the payment updates may already
                                // have run.
                                loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + " Catch MSG :" + ex.StackTrace.ToString()+ ex.Message);
                                action = "failurepayment";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the gateway lookup, such as an unreachable API or a missing
                        // JSON field, are only logged. No payment row is written for them, and the
                        // request ends on failurepayment.
                        loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + Convert.ToString(Session["appno"]) + " Catch MSG :" + ex.Message);
                    }
                }
                else
                {
                    // No signature parameter at all is treated like a rejected one: a TXN_FAILURE
                    // row with the session amount, then a redirect to Apply.
                    text1 = "TXN_FAILURE";
                    String orderInfo = Session["appno"].ToString();

                    String query3 = @"insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,
                                                transactionNo,vpcmessage,Payment_mode,response,ORDERID)
                                                values('1',getdate(),'" + Session["amount"] + "','" + orderInfo + "','" + EscapeSql(razorpay_payment_id) + "','" + text1 + @"','Pay with RazorPay','','"+ EscapeSql(Request.QueryString["razorpay_order_id"]) + @"')";
                    DataSet dst3 = dbu.executeQuery(query3);
                    loggerpgpt.write("Response Json :" + query3);
                    return RedirectToAction("Apply", new
                    {
                        id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString())
                    });
                }
            }
            catch (Exception ex)
            { }
            // Reached after a swallowed exception or an unconfirmed payment; action always holds
            // failurepayment here.
            return RedirectToAction(action);
        }

        /// <summary>
        /// Returns false only for a signature mismatch reported by the SDK as
        /// SignatureVerificationError. Any other exception thrown by the check propagates to the
        /// caller's catch. The check relies on the secret the SDK received when the RazorpayClient
        /// was constructed.
        /// </summary>
        private bool IsRazorpaySignatureValid(Dictionary<string, string> attributes)
        {
            try
            {
                Razorpay.Api.Utils.verifyPaymentSignature(attributes);
                return true;
            }
            catch (Razorpay.Api.Errors.SignatureVerificationError)
            {
                return false;
            }
        }
    }
}
