/*
 * Handles the gateway's post-back after a Paytm payment attempt and records its result. It reads
 * the posted form fields and checks the posted checksum against the merchant key. It then asks the
 * status endpoint in app settings about the order and logs every callback into the payment list
 * table. Only when the checksum holds and STATUS is TXN_SUCCESS does it mark the student paid and
 * move the application to stage 2. It then posts the payment to the CRM endpoints, stores that
 * call's outcome, and redirects to Apply. It uses the Session keys student_id, appno, stage and
 * ProspectID; every other path redirects to failurepayment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.SessionState;
using System.IO;
using System.Net;
using System.Data;
using bratalix.Gutils;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.Script.Serialization;
using Razorpay.Api;
using paytm;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Every step is wrapped in its own try block, so a failing step is logged and later steps
        /// still run. The only redirect to Apply is the return inside the second success block;
        /// every other path ends at the final return.
        /// </summary>
        public ActionResult responsepaymentpt()
        {
            // The same merchant key verifies the incoming checksum and signs the outgoing status
            // request.
            string merchantkey = MERCHANT_KEY_PTM;

            // Each field starts as "NA", so a field that is absent or posted empty shows up as
            // "NA" in the log line and in the queries built from these locals.
            String MID = "NA";
            String ORDERIDR = "NA";
            String STATUS = "NA";
            String TXNID = "NA";
            String TXNAMOUNT = "NA";
            String PAYMENTMODE = "NA";
            String CURRENCY = "NA";
            String TXNDATE = "NA";
            String RESPCODE = "NA";
            String RESPMSG = "NA";
            String GATEWAYNAME = "NA";
            String BANKTXNID = "NA";
            String BANKNAME = "NA";
            String CHECKSUMHASH = "NA";

            // A field counts as present only when it is both non-null and non-empty; for example,
            // MID= posted with no value leaves MID as "NA".
            if (Request.Form["MID"] != null && Request.Form["MID"] != String.Empty)
            { MID = Request.Form["MID"].ToString(); }

            if (Request.Form["ORDERID"] != null && Request.Form["ORDERID"] != String.Empty)
            { ORDERIDR = Request.Form["ORDERID"].ToString(); }

            if (Request.Form["STATUS"] != null && Request.Form["STATUS"] != String.Empty)
            { STATUS = Request.Form["STATUS"].ToString(); }

            if (Request.Form["TXNID"] != null && Request.Form["TXNID"] != String.Empty)
            { TXNID = Request.Form["TXNID"].ToString(); }

            if (Request.Form["TXNAMOUNT"] != null && Request.Form["TXNAMOUNT"] != String.Empty)
            { TXNAMOUNT = Request.Form["TXNAMOUNT"].ToString(); }

            if (Request.Form["PAYMENTMODE"] != null && Request.Form["PAYMENTMODE"] != String.Empty)
            { PAYMENTMODE = Request.Form["PAYMENTMODE"].ToString(); }

            if (Request.Form["CURRENCY"] != null && Request.Form["CURRENCY"] != String.Empty)
            { CURRENCY = Request.Form["CURRENCY"].ToString(); }

            if (Request.Form["TXNDATE"] != null && Request.Form["TXNDATE"] != String.Empty)
            { TXNDATE = Request.Form["TXNDATE"].ToString(); }

            if (Request.Form["RESPCODE"] != null && Request.Form["RESPCODE"] != String.Empty)
            { RESPCODE = Request.Form["RESPCODE"].ToString(); }

            if (Request.Form["RESPMSG"] != null && Request.Form["RESPMSG"] != String.Empty)
            { RESPMSG = Request.Form["RESPMSG"].ToString(); }

            if (Request.Form["GATEWAYNAME"] != null && Request.Form["GATEWAYNAME"] != String.Empty)
            { GATEWAYNAME = Request.Form["GATEWAYNAME"].ToString(); }

            if (Request.Form["BANKTXNID"] != null && Request.Form["BANKTXNID"] != String.Empty)
            { BANKTXNID = Request.Form["BANKTXNID"].ToString(); }

            if (Request.Form["BANKNAME"] != null && Request.Form["BANKNAME"] != String.Empty)
            { BANKNAME = Request.Form["BANKNAME"].ToString(); }

            // If CHECKSUMHASH is missing, the literal "NA" is what gets passed to the verifier
            // below.
            if (Request.Form["CHECKSUMHASH"] != null && Request.Form["CHECKSUMHASH"] != String.Empty)
            { CHECKSUMHASH = Request.Form["CHECKSUMHASH"].ToString(); }

            // Verification uses the raw posted form, not the defaulted locals. Its result gates
            // both success blocks further down, so a bad or missing checksum never updates
            // student_online, whatever STATUS says.
            bool checksumValid = IsGatewayChecksumValid(merchantkey, CHECKSUMHASH);

            // This stays "failurepayment" on every path that reaches the final return; only the
            // early return to Apply avoids it.
            string action = "failurepayment";

            String ResponseData = "";
            ResponseData += "/****/ ORDERID : " + ORDERIDR;
            ResponseData += "/****/ MID : " + MID;
            ResponseData += "/****/ TXNID : " + TXNID;
            ResponseData += "/****/ TXNAMOUNT : " + TXNAMOUNT;
            ResponseData += "/****/ CURRENCY : " + CURRENCY;
            ResponseData += "/****/ STATUS: " + STATUS;
            ResponseData += "/****/ RESPCODE : " + RESPCODE;
            ResponseData += "/****/ RESPMSG : " + RESPMSG;
            ResponseData += "/****/ GATEWAYNAME : " + GATEWAYNAME;
            ResponseData += "/****/ BANKTXNID : " + BANKTXNID;
            ResponseData += "/****/ BANKNAME  :" + BANKNAME;
            ResponseData += "/****/ CHECKSUMHASH : " + CHECKSUMHASH;


            // Logging has its own try block so a logger failure cannot stop the payment from being
            // recorded.
            try
            {
                logger.write("Response Form Data : " + ResponseData);

            }
            catch (Exception exd)
            {
                logger.write("Response Form Data-catch ex: " + exd.StackTrace.ToString());    
            }

            Dictionary<String, String> paytmParams = new Dictionary<String, String>();

            paytmParams.Add("MID", MID);
            paytmParams.Add("ORDERID", ORDERIDR);

            String paytmChecksum = CheckSum.generateCheckSum(merchantkey, paytmParams);
            paytmParams.Add("CHECKSUMHASH", paytmChecksum);

            JavaScriptSerializer js = new JavaScriptSerializer();

            // The status request carries its JSON twice: appended to this URL after JsonData= and
            // also written as the request body.
            string requestParamList = ConfigurationManager.AppSettings["RESP_URL_PTM"] + "?JsonData=";

            string ResponseJasonData = string.Empty;

            try //Server Comminucation using JSON 
            {
                // TLS 1.2 is set process-wide before the request is made, and this setting stays
                // in effect for the later CRM calls until they change it.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                Dictionary<String, String> body = new Dictionary<String, String>();

                body.Add("MID", MID);
                body.Add("ORDERID", ORDERIDR);

                String bodyjson = js.Serialize(body);
                bodyjson = bodyjson.Replace("\\", "").Replace(":\"{", ":{").Replace("}\",", "},"); //For formatting JSON

                // The checksum covers only MID and ORDERID. It is URL-encoded before it is added
                // to the body, because the body JSON also travels inside the query string.
                String checksum = CheckSum.generateCheckSum(merchantkey, body);
                string checkSum = Server.UrlEncode(checksum);


                body.Add("CHECKSUMHASH", checkSum);

                String postjson = js.Serialize(body);
                // Backslashes are stripped and quoted objects are unquoted, so a value serialized
                // as "{...}" becomes a nested JSON object instead of a string.
                postjson = postjson.Replace("\\", "").Replace(":\"{", ":{").Replace("}\",", "},"); //For formatting JSON


                string url = requestParamList + postjson;
                logger.write(url);


                logger.write(postjson);
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Headers.Add("ContentType", "application/json");
                httpWebRequest.Method = "POST";
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(postjson);
                }



                // If this request fails, the catch below logs the error and ResponseJasonData
                // stays empty. That empty text is what then gets stored in the response column.
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    ResponseJasonData = streamReader.ReadToEnd();
                    loggerpgpt.write("Response Json :" + ResponseJasonData);
                }
            }
            catch (Exception ex)
            {

                loggerpgpt.write("catch message : " + ex.Message.ToString() + ex.StackTrace.ToString());
            }

            //Payment_Link_paytm Log
            try
            {
                // Every callback is inserted, valid or not. Amount, MERC_UNQ_REF and ORDERID are
                // read straight from the form rather than from the defaulted locals. If one of
                // them is missing, ToString throws, the insert is skipped, and so is the update
                // block in this same try.
                string insertPayment = "insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,\r\n                                                transactionNo,vpcmessage,Payment_mode,response,ORDERID)\r\n                                                values('1',getdate(),'" + EscapeSql(Request.Form["TXNAMOUNT"].ToString()) + "','" + EscapeSql(Request.Form["MERC_UNQ_REF"].ToString()) + "','" + EscapeSql(TXNID) + "','" + EscapeSql(STATUS) + "','Pay with Paytm','" + EscapeSql(ResponseJasonData) + "','" + EscapeSql(Request.Form["ORDERID"].ToString()) + "')";
                DataSet ds = dbu.executeQuery(insertPayment);

                loggerpgpt.write("Response Json :" + insertPayment);

                //update payment status
                if (checksumValid && STATUS == "TXN_SUCCESS")
                {
                    // The last four characters of the order id are dropped to get the application
                    // number; for example, 123450007 gives 12345. An id shorter than four
                    // characters throws, which this block's catch logs.
                    String appno = ORDERIDR.Remove(ORDERIDR.Length - 4);
                    string query = "select top 1 * from student_online where appno = '" + EscapeSql(appno) + "'";
                    DataSet dsFullRecord = dbu.executeQuery(query);

                    // A non-null DataSet with no rows still throws on Rows[0]. A null DataSet
                    // leaves whatever student_id the session already held; if none is held,
                    // Convert.ToInt32 of null gives 0 and the update targets studid 0.
                    if (dsFullRecord != null)
                    {
                        Session["student_id"] = Convert.ToInt32(dsFullRecord.Tables[0].Rows[0]["studid"]);
                        Session["appno"] = Convert.ToInt32(dsFullRecord.Tables[0].Rows[0]["appno"]);
                    }
                    // Here orderInfo is the full gateway order id, while the second block below
                    // writes the session appno instead.
                    string updatePayment = "update student_online set amount='" + EscapeSql(Request.Form["TXNAMOUNT"].ToString()) + "', feepayment='1',paymentdate=getdate(),orderInfo='" + EscapeSql(ORDERIDR) + "',transactionNo='" + EscapeSql(TXNID) + "',vpcmessage='" + EscapeSql(STATUS) + "',Payment_mode='Pay with Paytm',paymentsubmode='" + EscapeSql(PAYMENTMODE) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                    DataSet updatePaymentRecord = dbu.executeQuery(updatePayment);
                    // complete_stage 2 is the application stage that follows payment.
                    string updateStaus = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                    DataSet updateStatusData = dbu.executeQuery(updateStaus);
                    loggerpgpt.write("Update payTM payment Status :" + updatePayment);
                }
            }
            catch (Exception ex)
            {
                loggerpgpt.write("catch message : " + ex.Message.ToString() + ex.StackTrace.ToString());
            }

            try
            {
                // The same lookup and updates run again here so that this block's own results
                // decide the redirect. If the block above threw part-way, this one still tries the
                // updates.
                if (checksumValid && STATUS == "TXN_SUCCESS")
                {
                    String appno = ORDERIDR.Remove(ORDERIDR.Length - 4);
                    string query = "select top 1 * from student_online where appno = '" + EscapeSql(appno) + "'";
                    DataSet dsFullRecord = dbu.executeQuery(query);
                    if (dsFullRecord != null)
                    {
                        Session["student_id"] = Convert.ToInt32(dsFullRecord.Tables[0].Rows[0]["studid"]);
                        Session["appno"] = Convert.ToInt32(dsFullRecord.Tables[0].Rows[0]["appno"]);
                    }
                    // Amount comes from the raw form again, so a missing TXNAMOUNT throws into the
                    // outer catch and leads to the failure redirect.
                    string updatePayment = "update student_online set amount='" + EscapeSql(Request.Form["TXNAMOUNT"].ToString()) + "', feepayment='1',paymentdate=getdate(),orderInfo='" + EscapeSql(Convert.ToString(Session["appno"])) + "',transactionNo='" + EscapeSql(TXNID) + "',vpcmessage='" + EscapeSql(STATUS) + "',Payment_mode='Pay with Paytm',paymentsubmode='" + EscapeSql(PAYMENTMODE) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                    DataSet updatePaymentRecord = dbu.executeQuery(updatePayment);
                    // The stage update, the CRM sync and the redirect to Apply happen only when
                    // executeQuery returned a DataSet for the payment update.
                    if (updatePaymentRecord != null)
                    {
                        if (STATUS == "TXN_SUCCESS")
                        {
                            string updateStaus = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                            DataSet updateStatusData = dbu.executeQuery(updateStaus);
                            if (updateStatusData != null)
                            {
                                // Session stage is set only when the stage update returned a
                                // result, so the session and the table can disagree if that query
                                // failed.
                                Session["stage"] = 2;
                            }

                            // The student row is reread after the updates so that amount and
                            // paymentdate reflect the values just written.
                            string querySql = "select * from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                            DataSet dSetStud = dbu.executeQuery(querySql);
                            if (dSetStud != null && dSetStud.Tables[0].Rows.Count > 0)
                            {
                                var firstName = dSetStud.Tables[0].Rows[0]["fname"].ToString();
                                var emailId = dSetStud.Tables[0].Rows[0]["email"].ToString();
                                var amount = dSetStud.Tables[0].Rows[0]["amount"].ToString();
                                var paymentDate = dSetStud.Tables[0].Rows[0]["paymentdate"].ToString();
                                var phone = dSetStud.Tables[0].Rows[0]["mobile"].ToString();
                                string appNumber = dSetStud.Tables[0].Rows[0]["appno"].ToString();
                                string prospectId = dSetStud.Tables[0].Rows[0]["crmleadguid"].ToString();

                                ServicePointManager.Expect100Continue = true;
                                // This widens the process-wide protocol list set earlier and also
                                // enables Expect100Continue for the CRM requests that follow.
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


                                var stage = "1";
                                // A prospect id already held in the session takes priority over
                                // crmleadguid from the row.
                                if (Session["ProspectID"] != null)
                                {
                                    prospectId = Session["ProspectID"].ToString();
                                }
                                string profileName = firstName;
                                string profileId = prospectId;
                                string fpsfResult = "";
                                int flagFpsf = 0;
                                // The id sent in the payload comes from getSalesForceId for the
                                // current student, not from the prospect id.
                                string sfId = getSalesForceId(Convert.ToString(Session["student_id"]));
                                string dataBody = "{\"data\":{";
                                dataBody += "\"id\":\"" + sfId + "\",";
                                dataBody += "\"paymentmode\":\"Pay with Paytm\",";
                                dataBody += "\"paymentsubmode\":\"" + PAYMENTMODE + "\",";
                                dataBody += "\"paymentstatus\":\"Paid\",";
                                dataBody += "\"Status\":\"Paid\",";
                                // paymentdate is parsed with the server's culture and sent as UTC
                                // in ISO form. A parse failure is not a WebException, so it skips
                                // the handlers below and reaches the outer catch, which ends in
                                // the failure redirect even though the database was already
                                // updated.
                                dataBody += "\"paymentdate\":\"" + DateTime.Parse(paymentDate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
                                dataBody += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                                dataBody += "\"Company\":\"OBLENIX\"";
                                dataBody += "}}";

                                // Only WebException is caught here. Any other error, such as
                                // reading a key the token response lacks, reaches the outer catch
                                // and skips the SF_Status3 update.
                                try
                                {
                                    /* Request For Generate Access_Token*/
                                    HttpWebRequest req_SF = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                    req_SF.ContentType = "application/json";
                                    req_SF.Method = "POST";
                                    // Nothing is written to the token request stream. dataBody
                                    // goes only to the log, and the stream is flushed and closed
                                    // before the request is sent.
                                    using (var streamWriter = new StreamWriter(req_SF.GetRequestStream()))
                                    {
                                        logger.write("//// SalesForce-S3-Paytm-TokenRequest " + firstName + "-" + emailId + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + dataBody + "/////");
                                        streamWriter.Flush();
                                        streamWriter.Close();
                                    }

                                    var resp_SF = (HttpWebResponse)req_SF.GetResponse();
                                    using (StreamReader _streamReader = new StreamReader(resp_SF.GetResponseStream()))
                                    {
                                        var result = _streamReader.ReadToEnd();

                                        if (result != null && result != "")
                                        {
                                            var serializer = new JavaScriptSerializer();
                                            var data = serializer.Deserialize<dynamic>(result);



                                            // Only a non-empty access_token leads to the data
                                            // request. Otherwise the token value itself is
                                            // recorded as the failure text.
                                            if (!string.IsNullOrEmpty(data["access_token"]))
                                            {
                                                try
                                                {


                                                    // The token is sent as a bearer authorization header
                                                    // on the second request.
                                                    string token = "Bearer " + data["access_token"];
                                                    /* Request For Send json data to SalesForce.*/
                                                    req_SF = (HttpWebRequest)WebRequest.Create((SalesForceLeadStep3));
                                                    req_SF.Headers.Add("authorization", token);
                                                    req_SF.ContentType = "application/json";
                                                    req_SF.Method = "POST";
                                                    // The length is set from dataBody before the body is
                                                    // written, since a fixed ContentLength has to be
                                                    // known before the request stream is opened.
                                                    req_SF.ContentLength = dataBody.Length;
                                                    req_SF.KeepAlive = false;
                                                    using (var streamWriter = new StreamWriter(req_SF.GetRequestStream()))
                                                    {

                                                        streamWriter.Write(dataBody);
                                                    }

                                                    resp_SF = (HttpWebResponse)req_SF.GetResponse();
                                                    using (StreamReader _streamReader1 = new StreamReader(resp_SF.GetResponseStream()))
                                                    {
                                                        var result1 = _streamReader1.ReadToEnd();
                                                        if (result1 != null && result1 != "")
                                                        {
                                                            var serializer1 = new JavaScriptSerializer();

                                                            var data1 = serializer1.Deserialize<dynamic>(result1);

                                                            // A non-null id in the response counts as success
                                                            // and adds nothing to fpsfResult. A missing id adds
                                                            // the response's message text instead.
                                                            if (data1["id"] != null)
                                                            {
                                                                if (!string.IsNullOrEmpty(data1["id"]))
                                                                {
                                                                    logger.write("//// SalesForce-S1-" + firstName + "-" + emailId + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfId + " /////");
                                                                    loggersummary.write("//// SalesForce-S1-" + firstName + "-" + emailId + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + sfId + " /////");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                string message = Convert.ToString(data1["message"]);
                                                                fpsfResult += message;
                                                                logger.write("//// SalesForce-S1:-" + firstName + " - " + emailId + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // An empty response body adds nothing here, because
                                                            // converting an empty string yields an empty string.
                                                            fpsfResult += Convert.ToString(result1);
                                                        }

                                                        logger.write("//// SalesForce-S3-" + firstName + " - " + emailId + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result1);
                                                    }

                                                }

                                                catch (WebException wex)
                                                {
                                                    // The error body from the WebException is added to
                                                    // fpsfResult, so a rejected request still leaves its
                                                    // text in the result.
                                                    var errorResponse = ReadErrorResponse(wex);
                                                    fpsfResult += errorResponse;
                                                    logger.write("//// SalesForce-S3-Paytm-Request" + firstName + " - " + emailId + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");
                                                }
                                            }
                                            else
                                            {
                                                fpsfResult += Convert.ToString(data["access_token"]);
                                                logger.write("//// SalesForce-S3-Paytm-AccessToken :-" + firstName + " - " + emailId + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + data["access_token"] + " /////");
                                            }

                                        }
                                    }
                                }
                                catch (WebException wex)
                                {
                                    var errorResponse = ReadErrorResponse(wex);
                                    fpsfResult += errorResponse;
                                    logger.write("//// SalesForce-S3-Paytm-TokenRequest" + firstName + " - " + Convert.ToString(Session["email"]) + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");

                                }

                                // fpsfResult doubles as the failure signal: any collected text
                                // sets the flag. When no text was collected, the flag can still be
                                // set by getSalesForceException returning more than zero for this
                                // student.
                                if (!string.IsNullOrEmpty((fpsfResult)))
                                {
                                    flagFpsf = 1;
                                }
                                else
                                {
                                    int flagexception = getSalesForceException(Convert.ToString(Session["student_id"]));
                                    if (flagexception > 0)
                                        flagFpsf = 1;
                                }
                                string sfbyfpupdate = "";

                                // The collected text and the flag are stored on the student row,
                                // with the text first passed through u.CleanQueryString. An empty
                                // string and flag 0 mark a CRM sync that reported no error.
                                sfbyfpupdate = "update student_online set SF_Status3='" + u.CleanQueryString(fpsfResult) + "',SF_Flag=" + flagFpsf + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";

                                DataSet dssfbyfpupdate = dbu.executeQuery(sfbyfpupdate);
                            }

                            // This redirect is reached even when the student row could not be
                            // reread and the CRM sync was skipped. The student id is passed in the
                            // query string through cr.EncryptForQueryString.
                            return RedirectToAction("Apply", new { q = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                        }
                    }
                }
                else
                {
                   
                    // A failed checksum or a non-success status is only logged, with the
                    // status-query response, before the method falls through to the failure
                    // redirect.
                    loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERIDR + "Response :" + ResponseJasonData);
                }
               
            }
            catch (Exception ex)
            {
                loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERIDR + " Catch MSG :" + ex.StackTrace.ToString() + ex.Message);

                // action already holds "failurepayment", so any exception in the success path ends
                // with the same failure redirect.
                action = "failurepayment";


            }


            return RedirectToAction(action);

        }

        /// <summary>
        /// Every posted field except CHECKSUMHASH and null keys is copied into the dictionary, and
        /// the checksum is checked over that set. Any exception from the verifier is treated as an
        /// invalid checksum, so the caller never has to handle it.
        /// </summary>
        private bool IsGatewayChecksumValid(string merchantKey, string checksum)
        {
            Dictionary<String, String> parameters = new Dictionary<String, String>();
            foreach (string key in Request.Form.Keys)
            {
                if (key == null || key == "CHECKSUMHASH")
                {
                    continue;
                }
                // Indexing by key keeps one entry per field name, so a duplicate key cannot make
                // Add throw.
                parameters[key] = Request.Form[key];
            }

            try
            {
                return CheckSum.verifyCheckSum(merchantKey, parameters, checksum);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
