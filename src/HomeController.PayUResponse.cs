/*
 * Handles the browser post-back from the PayU gateway after a student pays the application fee. It
 * picks the SALT or IN_SALT setting from the student's stored nationality and school country and
 * logs every posted field. For a "success" status it recomputes the response hash and compares it
 * with the posted one. Whatever the outcome, it adds a row to tb_student_application_Payment_List
 * and updates student_online, but marks the fee paid only when the hash matched. A verified
 * payment also moves the application to stage 2, posts the payment to the SalesForceTokenurl and
 * SalesForceLeadStep3 endpoints, stores the outcome flag and redirects to Apply; every other path
 * ends at failurepayment.
 */
namespace bratalix.Controllers
{
    #region Using Directives
    using System;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.WebPages;
    using System.Security.Cryptography;
    using System.Web.Configuration;
    using System.Data;
    using System.Net.Mail;
    using System.IO.Compression;
    using Newtonsoft.Json.Linq;
    using System.Data.SqlClient;
    using System.Windows;

    using bratalix.Models;
    using bratalix.Gutils;
    using System.Json;
    using Newtonsoft.Json;
    using System.Web.Script.Serialization;

    using System.ComponentModel.DataAnnotations;
    using System.ServiceModel.Channels;
    using Microsoft.SqlServer.Server;
    using bratalix.Controllers;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    #endregion
    #region Code

    public partial class HomeController : Controller
    {
        /// <summary>
        /// Uses the posted udf4 field as the application number for every lookup and log line, and
        /// carries student_id and appno between steps only through the Session, so the order of the
        /// lookups below matters.
        /// </summary>
        public ActionResult responsepayment()
        {
            string ystatus = "";
            string action = "";
            string mail_to = "";
            string from_dt = "OBLENIX";
            string reply = "enrollments@university.example";
            string sub = "";
            string body = "";
            string email = "";
            string ord_no = string.Empty;
            string to_dt = "developer@vendor.example";
            // Default salt for the hash check; the block below may replace it with IN_SALT.
            string salt = ConfigurationManager.AppSettings["SALT"];
            try
            {
                // Indian SALT change in case of nri
                string sqlds_nri = "select top 1 * from student_online where appno = '" + EscapeSql(Request.Form["udf4"]) + "'";
                DataSet data_nri = dbu.executeQuery(sqlds_nri);
                if (data_nri != null)
                {
                    // An empty result table makes Rows[0] throw, and the catch below then leaves
                    // salt at SALT. A null DataSet skips these assignments, so any values already
                    // in the Session from earlier requests decide the salt.
                    Session["typeofnation"] = Convert.ToString(data_nri.Tables[0].Rows[0]["nationality"]);
                    Session["sfb_schoolcountry"] = Convert.ToString(data_nri.Tables[0].Rows[0]["schoolcountry"]);
                }
                if (Session["typeofnation"] != null)
                {
                    // IN_SALT is chosen when nationality is exactly "nri" or the school country is
                    // anything other than "111". The second test runs only for non-"nri" students,
                    // and a missing sfb_schoolcountry session value throws there, leaving SALT in
                    // place.
                    if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                    {
                        salt = ConfigurationManager.AppSettings["IN_SALT"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while choosing the salt are only logged, under the label insertstage3.
                // Processing continues with whichever salt had been set by then.
                errorlog(ex.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
            }
            try
            {

                string[] str = null;

                string hashVarsSeq = string.Empty;
                string hash_string = string.Empty;
                string txn_id = string.Empty;
                // Fields the response hash covers, in request order; the loop below walks them in
                // reverse.
                string hashSequenece = "key|txnid|amount|productinfo|firstname|email|udf1|udf2|udf3|udf4|udf5|udf6|udf7|udf8|udf9|udf10";
                string data = "";
                // Each ToString() throws NullReferenceException when its field is absent from the
                // post. A response missing any of these fields therefore goes straight to the
                // outer catch and ends at failurepayment before anything is written.
                data += "/****/ mihpayid : " + Request.Form["mihpayid"].ToString();
                data += "/****/ mode : " + Request.Form["mode"].ToString();
                data += "/****/ status : " + Request.Form["status"].ToString();
                data += "/****/ key : " + Request.Form["key"].ToString();
                data += "/****/ txnid : " + Request.Form["txnid"].ToString();
                data += "/****/ amount: " + Request.Form["amount"].ToString();
                data += "/****/ productinfo : " + Request.Form["productinfo"].ToString();
                data += "/****/ firstname : " + Request.Form["firstname"].ToString();
                data += "/****/ email : " + Request.Form["email"].ToString();
                data += "/****/ phone : " + Request.Form["phone"].ToString();
                data += "/****/ udf1  :" + Request.Form["udf1"].ToString();
                data += "/****/ udf2 : " + Request.Form["udf2"].ToString();
                data += "/****/ udf3 : " + Request.Form["udf3"].ToString();
                data += "/****/ udf4  :" + Request.Form["udf4"].ToString();
                data += "/****/ Hash  : " + Request.Form["Hash"].ToString();
                data += "/****/ Error : " + Request.Form["Error"].ToString();
                data += "/****/ bankcode : " + Request.Form["bankcode"].ToString();
                data += "/****/ PG_TYPE : " + Request.Form["PG_TYPE"].ToString();
                data += "/****/ bank_ref_num : " + Request.Form["bank_ref_num"].ToString();
                data += "/****/ unmappedstatus : " + Request.Form["unmappedstatus"].ToString();

                loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + " : " + data + "///////////////////");

                // Only the literal status "success" is verified. Any other value skips the hash
                // check and is treated as a failure.
                if (Request.Form["status"] == "success")
                {
                    str = hashSequenece.Split('|');
                    Array.Reverse(str);
                    // The verification string is salt|status, then udf10 down to udf1, email,
                    // firstname, productinfo, amount, txnid and key. Each absent field still adds
                    // an empty segment, so with udf5 to udf10 missing the string reads
                    // salt|success, then seven pipes, then the udf4 value.
                    hashVarsSeq = salt + "|" + Request.Form["status"];
                    foreach (string hashVarSeq in str)
                    {
                        if (hashVarSeq == "txnid")
                        {
                            // ord_no picks up the gateway transaction id during the loop. The
                            // transaction number stored below comes from txn_id instead, which is
                            // set only after the hash matches.
                            ord_no = Request.Form[hashVarSeq];
                        }
                        hashVarsSeq += "|";
                        hashVarsSeq += (Request.Form[hashVarSeq] != null) ? Request.Form[hashVarSeq] : "";
                    }
                    // The Generatehash512 output is lowercased and then compared exactly with the
                    // posted hash field, so any difference in case counts as a mismatch.
                    hash_string = Generatehash512(hashVarsSeq).ToLower();
                    if (hash_string != Request.Form["hash"])
                    {
                        // On a mismatch txn_id stays empty, so the rows written below carry no
                        // transaction number and feepayment is not set. The message itself is
                        // stored as vpcmessage.
                        ystatus = "Hash value did not matched";
                        body = ystatus;
                        sub = ystatus;
                        action = "failurepayment";
                    }
                    else
                    {
                        txn_id = Request.Form["txnid"];
                        ystatus = "success";
                    }
                }
                else
                {
                    ystatus = Request.Form["status"].ToString();
                    // Convert.ToInt32 on udf4 throws for a non-numeric application number, which
                    // sends this path to the outer catch before any row is written.
                    errorlog(ystatus, "responsepayment", "payment", Convert.ToInt32(Request.Form["udf4"]));
                    body = ystatus + "///////// APP NO /////// :" + Request.Form["udf4"].ToString();
                    sub = ystatus;
                    action = "failurepayment";
                }

                // A second lookup of the same record, this time to put studid and appno in the
                // Session. The writes below identify the student only through these session
                // values.
                string sqlds = "select top 1 * from student_online where appno = '" + EscapeSql(Request.Form["udf4"]) + "'";
                DataSet dataapp = dbu.executeQuery(sqlds);
                if (dataapp != null)
                {
                    // If the lookup returns null, any earlier session values are kept. With none,
                    // Convert.ToInt32 yields 0 and the update below targets studid '0'.
                    Session["student_id"] = Convert.ToInt32(dataapp.Tables[0].Rows[0]["studid"]);
                    Session["appno"] = Convert.ToInt32(dataapp.Tables[0].Rows[0]["appno"]);
                }
                // Only a hash-verified success counts as paid, and this flag drives feepayment in
                // both writes below.
                bool paymentVerified = ystatus == "success";
                // Errors from this insert are swallowed so the student_online update still runs;
                // only a null result is logged.
                try
                {
                    // Every response, verified or not, gets a row here, with feepayment 1 or 0 and
                    // the raw posted status as vpcmessage.
                    string sqlds1 = "insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,\r\n                                                transactionNo,vpcmessage,Payment_mode)\r\n                                                values('" + (paymentVerified ? "1" : "0") + "',getdate(),'" + EscapeSql(Request.Form["amount"].ToString()) + "','" + Convert.ToString(Session["appno"]) + "','" + EscapeSql(txn_id) + "','" + EscapeSql(Request.Form["status"].ToString()) + "','Pay with PayU')";
                    DataSet data1 = dbu.executeQuery(sqlds1);
                    if (data1 == null)
                    {
                        loggerpg.write("///////////////////Payment List insert failed For STUDENT APP NO: " + Request.Form["udf4"].ToString());
                    }
                }
                catch (Exception)
                {
                }

                // Amount, date, order info, transaction number and vpcmessage are overwritten on
                // every response. feepayment='1' is added only when verified, so this statement
                // never clears a paid flag set by an earlier verified response.
                string sqlds2 = "update student_online set amount='" + EscapeSql(Request.Form["amount"].ToString()) + "', " + (paymentVerified ? "feepayment='1'," : "") + "paymentdate=getdate(),orderInfo='"
                                      + Convert.ToString(Session["appno"]) + "',transactionNo='" + EscapeSql(txn_id) + "',vpcmessage='" + EscapeSql(ystatus) + "',Payment_mode='Pay with PayU',paymentsubmode='' where studid='" + Convert.ToInt32(Session["student_id"]) + "'" ;
                DataSet data2 = dbu.executeQuery(sqlds2);
                // A null result is treated as a database error and reported through mail_common
                // with subject "ds error". A non-null result continues to the stage and CRM steps,
                // but only when verified.
                if (data2 != null)
                {
                    if (ystatus == "success")
                    {
                        // The session stage becomes 2 only when this update returns a DataSet.
                        string sqldsstage = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                        DataSet datastage = dbu.executeQuery(sqldsstage);
                        if (datastage != null)
                        {
                            Session["stage"] = 2;
                        }

                        string email_sql = "select * from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                        DataSet email_sql_data = dbu.executeQuery(email_sql);
                        // With no matching row the CRM push is skipped, but the redirect to Apply
                        // below still happens.
                        if (email_sql_data != null && email_sql_data.Tables[0].Rows.Count > 0)
                        {
                            string name = email_sql_data.Tables[0].Rows[0]["fname"].ToString();
                            string email_id = email_sql_data.Tables[0].Rows[0]["email"].ToString();
                            string amount = email_sql_data.Tables[0].Rows[0]["amount"].ToString();
                            string paymentdate = email_sql_data.Tables[0].Rows[0]["paymentdate"].ToString();
                            string mblno = email_sql_data.Tables[0].Rows[0]["mobile"].ToString();
                            string appno = email_sql_data.Tables[0].Rows[0]["appno"].ToString();
                            string leaguid = email_sql_data.Tables[0].Rows[0]["crmleadguid"].ToString();
                            //SF API TOKEN INTEGRATION
                            ServicePointManager.Expect100Continue = true;
                            // ServicePointManager settings are static, so they apply to every
                            // later outgoing request in the process, not just the two below.
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            string SFApplicationFlag = "1";
                            if (Session["ProspectID"] != null)
                            {
                                // A ProspectID in the session takes precedence over the stored
                                // crmleadguid.
                                leaguid = Session["ProspectID"].ToString();
                            }
                            string Param2 = name;
                            string Param3 = leaguid;
                            string ErrorDescription = "";
                            int SF_Flag = 0;
                            string salesForceId = getSalesForceId(Convert.ToString(Session["student_id"]));
                            // The JSON body is built by hand and later posted to
                            // SalesForceLeadStep3. paymentstatus and Status are always Paid
                            // because this branch runs only after verification.
                            string strData = "{\"data\":{";
                            strData += "\"id\":\"" + salesForceId + "\",";
                            strData += "\"paymentmode\":\"Pay with PayU\",";
                            strData += "\"paymentsubmode\":\"\",";
                            strData += "\"paymentstatus\":\"Paid\",";
                            strData += "\"Status\":\"Paid\",";
                            // paymentdate is the database value as text, parsed with the server
                            // culture and converted to UTC. For example, a stored 10:30 on a
                            // server five hours ahead of UTC is sent as 05:30 with a Z suffix. An
                            // empty or unparsable value throws and reaches the outer catch after
                            // the payment rows have already been written.
                            strData += "\"paymentdate\":\"" + DateTime.Parse(paymentdate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
                            strData += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";                                    
                            strData += "\"Company\":\"OBLENIX\"";                                    
                            strData += "}}";
                            try
                            {
                                // A two-step exchange: the POST to SalesForceTokenurl should
                                // return an access_token, which is then sent as a Bearer header
                                // with strData to SalesForceLeadStep3. Only WebException is
                                // caught; any other exception, such as one from parsing a reply,
                                // skips the SF_Status3 update and reaches the outer catch.
                                var webRequest = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                webRequest.ContentType = "application/json";
                                webRequest.Method = "POST";
                                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                                {
                                    logger.write("//// SalesForce-S3-PayU-TokenRequest " + Param2 + "-" + email_id + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + strData + "/////");
                                    streamWriter.Flush();
                                    streamWriter.Close();
                                }
                                var httpResponse = (HttpWebResponse)webRequest.GetResponse();
                                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    var responseText = streamReader.ReadToEnd();
                                    if (responseText != null && responseText != "")
                                    {
                                        var serializer = new JavaScriptSerializer();
                                        dynamic tokenJsonObj = serializer.Deserialize<object>(responseText);
                                        // A missing or empty access_token skips the second request
                                        // and is only logged. ErrorDescription stays empty in that
                                        // case, so SF_Flag then depends only on
                                        // getSalesForceException.
                                        if (!string.IsNullOrEmpty(tokenJsonObj["access_token"]))
                                        {
                                            try
                                            {
                                                string token = "Bearer " + tokenJsonObj["access_token"];
                                                webRequest = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep3);
                                                webRequest.Headers.Add("authorization", token);
                                                webRequest.ContentType = "application/json";
                                                webRequest.Method = "POST";
                                                webRequest.ContentLength = strData.Length;
                                                webRequest.KeepAlive = false;
                                                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                                                {
                                                    streamWriter.Write(strData);
                                                }
                                                httpResponse = (HttpWebResponse)webRequest.GetResponse();
                                                using (var streamReader1 = new StreamReader(httpResponse.GetResponseStream()))
                                                {
                                                    var responseText1 = streamReader1.ReadToEnd();
                                                    if (responseText1 != null && responseText1 != "")
                                                    {
                                                        var serializer1 = new JavaScriptSerializer();
                                                        dynamic resultJsonObj = serializer1.Deserialize<object>(responseText1);
                                                        // A non-empty id in the reply counts as success and
                                                        // is only logged. A reply whose id is null adds its
                                                        // message to ErrorDescription.
                                                        if (resultJsonObj["id"] != null)
                                                        {
                                                            if (!string.IsNullOrEmpty(resultJsonObj["id"]))
                                                            {
                                                                logger.write("//// SalesForce-S1-" + Param2 + "-" + to_dt + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                                loggersummary.write("//// SalesForce-S1-" + Param2 + "-" + to_dt + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesForceId + " /////");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            string errorDesc = Convert.ToString(resultJsonObj["message"]);
                                                            ErrorDescription += errorDesc;
                                                            logger.write("//// SalesForce-S1:-" + Param2 + " - " + to_dt + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorDesc + " /////");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty reply is appended as-is, which adds
                                                        // nothing, so it is not counted as an error.
                                                        ErrorDescription += Convert.ToString(responseText1);
                                                    }
                                                    logger.write("//// SalesForce-S2-PayU-" + Param2 + " - " + to_dt + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + responseText1);
                                                }
                                            }
                                            catch (WebException ex)
                                            {
                                                // Error bodies from either request are read through
                                                // ReadErrorResponse and appended to
                                                // ErrorDescription, which marks the push as failed.
                                                string responseFromServer = ReadErrorResponse(ex);
                                                ErrorDescription += responseFromServer;
                                                logger.write("//// SalesForce-S3-PayU-Request" + Param2 + " - " + to_dt + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + responseFromServer + " /////");
                                            }
                                        }
                                        else
                                        {
                                            logger.write("//// SalesForce-S3-PayU-AccessToken :-" + Param2 + " - " + to_dt + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + tokenJsonObj["access_token"] + " /////");
                                        }
                                    }
                                }
                            }
                            catch (WebException ex)
                            {
                                string responseFromServer = ReadErrorResponse(ex);
                                ErrorDescription += responseFromServer;
                                logger.write("//// SalesForce-S3-PayU-TokenRequest" + Param2 + " - " + to_dt + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + responseFromServer + " /////");
                            }
                            // SF_Flag is 1 when this request produced any error text, or else when
                            // getSalesForceException reports at least one recorded exception for
                            // the student; otherwise it stays 0.
                            if (!string.IsNullOrEmpty(ErrorDescription))
                            {
                                SF_Flag = 1;
                            }
                            else
                            {
                                int count = getSalesForceException(Convert.ToString(Session["student_id"]));
                                if (count > 0)
                                    SF_Flag = 1;
                            }
                            string sSQLStr = "";
                            // ErrorDescription passes through u.CleanQueryString before being
                            // stored in SF_Status3. SF_Flag and studid are numeric and are
                            // inserted without quotes.
                            sSQLStr = "update student_online set SF_Status3='" + u.CleanQueryString(ErrorDescription) + "',SF_Flag=" + SF_Flag + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";
                            DataSet dsResult = dbu.executeQuery(sSQLStr);
                        }
                        // A verified payment always redirects to Apply with the student id
                        // encrypted by cr.EncryptForQueryString, whatever the CRM outcome.
                        return RedirectToAction("Apply", new { id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                    }
                    else
                    {
                        // An unverified response has already been recorded above; it is only
                        // logged here before falling through to the failurepayment redirect.
                        loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + "Response :" + (ystatus));
                    }
                }
                else
                {
                    sub = "ds error";
                    action = "failurepayment";
                    // body is empty here when the payment was verified, since only the failure
                    // branches above fill it.
                    mail_to = mail_common(from_dt, reply, body, to_dt, sub, email);
                    loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + "Response :" + (ystatus));
                }

            }
            catch (Exception ex)
            {
                // Any exception lands here, including missing form fields, a bad udf4 and date
                // parse errors. The full exception text is logged and mailed, and the flow ends at
                // failurepayment.
                ystatus = ex.ToString();
                errorlog(ystatus, "responsepayment", "payment", Convert.ToInt32(Request.Form["udf4"]));
                body = ex.ToString() + "///////// APP NO /////// :" + Request.Form["udf4"].ToString();
                sub = "payment try catch error";
                mail_to = mail_common(from_dt, reply, body, to_dt, sub, email);
                action = "failurepayment";
            }

            // Every path that reaches this line has set action to failurepayment: a hash mismatch,
            // a non-success status, a null update result, or an exception.
            return RedirectToAction(action);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. it's becomes
        /// it''s; null becomes an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
        #endregion
    }
}
