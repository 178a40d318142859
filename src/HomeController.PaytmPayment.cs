/*
 * Two POST actions build a signed-looking payment request for a payment gateway and return it as
 * raw response content. Each action fills a parameter dictionary with the merchant id from app
 * settings, the customer contact details, an order id, the amount and a callback URL on the
 * current host. It passes that dictionary, with a transaction URL taken from app settings, to
 * PreparePOSTFormPT, logs the result through loggerpgpt and returns it. PaymentPTTest uses a fixed
 * amount and placeholder contact details. PaymentPT takes the fee from session values and the
 * student row. Both store the amount string in Session["amount"].
 */
using Razorpay.Api;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using bratalix.Models;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Charges a fixed amount of 1 with placeholder contact details; if building the request
        /// throws, the response is the initial text "init".
        /// </summary>
        [HttpPost]
        public ActionResult PaymentPTTest()
        {
            // The callback always uses https and the host of the incoming request, whatever scheme
            // the request came in on.
            string callbackURL = "https://" + Request.Url.Host + "/home/responsepaymentpt";
            string amount = "1";
            Session["amount"] = amount;
            String str_email, str_mobile, str_orderid;
            string CUST_ID = "";
            var paymentRequest = "init";
            var randomnumbers = new Random();
            // An eight-digit suffix, so that test payments seldom draw an order id used before.
            var Pass = randomnumbers.Next(10000000, 99999999);
            // For example, Pass 12345678 gives ORDER_ID "cus12345678" and CUST_ID "12345678".
            string orderid = "cus" + Pass.ToString();
            CUST_ID = Pass.ToString();
            str_email = "testuser@example.com";
            str_mobile = "9000000000";
            str_orderid = orderid;

            try
            {
                String KeyPTM = MERCHANT_KEY_PTM;
                Dictionary<string, string> paramList = new Dictionary<string, string>();
                // A missing app setting makes ToString throw a NullReferenceException, which the
                // catch below logs, leaving "init" as the response.
                paramList.Add("MID", System.Configuration.ConfigurationManager.AppSettings["MID_PTM"].ToString());
                paramList.Add("CHANNEL_ID", "WEB");
                paramList.Add("INDUSTRY_TYPE_ID", "PrivateEducation");
                paramList.Add("WEBSITE", "WEBPROD");
                paramList.Add("EMAIL", str_email);
                paramList.Add("MOBILE_NO", str_mobile);
                paramList.Add("CUST_ID", CUST_ID);
                paramList.Add("ORDER_ID", str_orderid);/// Your own Order Id
                paramList.Add("TXN_AMOUNT", amount);
                paramList.Add("CALLBACK_URL", callbackURL);

                // The same order id goes both in the query string and in the ORDER_ID parameter.
                string transacionURL = System.Configuration.ConfigurationManager.AppSettings["BASE_URL_PTM"] + "?orderid=" + str_orderid;
                paymentRequest = PreparePOSTFormPT(transacionURL, paramList);
                loggerpgpt.write(paymentRequest);
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message.
                loggerpgpt.write("PG-PT Catch" + e.StackTrace.ToString());
            }
            return Content(paymentRequest);
        }

        /// <summary>
        /// Builds the live request only when a positive fee and a student row are both found;
        /// otherwise it logs and returns "init".
        /// </summary>
        [HttpPost]
        public ActionResult PaymentPT()
        {
            // Amount stays 0 when the nationality or student id is missing in session; no form is
            // built then.
            int amount = 0;
            try
            {
                if (Session["typeofnation"] != null)
                {
                    if (Session["student_id"] != null)
                    {
                        // Indian applicants get the INR fee only when sfb_schoolcountry is "111";
                        // as in Payment, an applicant who studied in another country gets the USD
                        // fee. A null sfb_schoolcountry throws here and lands in the catch.
                        if (Session["typeofnation"].ToString() == "indian" && Session["sfb_schoolcountry"].ToString() == "111")
                        {
                            amount = checkpaymentamount("inr");
                        }
                        else if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                        {
                            amount = checkpaymentamount("usd");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Convert.ToInt32 on a null session value gives 0, so a missing student id is
                // logged as 0.
                errorlog(e.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
            }
            string callbackURL = "https://" + Request.Url.Host + "/home/responsepaymentpt";
            string amountstr = amount.ToString();
            // The amount is stored even when it is 0 and no request is built.
            Session["amount"] = amountstr;
            String str_email, str_mobile;
            // The student id is concatenated into the query as an integer; when it is absent, the
            // query asks for studid 0.
            string cmd = "select top 1 appno,fname,email,mobile,studid from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            string CUST_ID = "";
            DataSet dsgetstudid = dbu.executeQuery(cmd);
            var paymentRequest = "init";
            // Tables[0] is read whenever the dataset is non-null, so the query result must contain
            // at least one table.
            if (amount > 0 && dsgetstudid != null && dsgetstudid.Tables[0].Rows.Count > 0)
            {
                CUST_ID = dsgetstudid.Tables[0].Rows[0]["studid"].ToString();
                str_email = dsgetstudid.Tables[0].Rows[0]["email"].ToString();
                str_mobile = dsgetstudid.Tables[0].Rows[0]["mobile"].ToString();
                // The session student id is rewritten from the row that was found.
                Session["student_id"] = Convert.ToInt32(dsgetstudid.Tables[0].Rows[0]["studid"]);
                string tempid = dsgetstudid.Tables[0].Rows[0]["appno"].ToString();
                var randomnumbers = new Random();
                // Next(1000, 9999) yields 1000 to 9998, so appno "A1023" with 4567 gives order id
                // "A10234567".
                var Pass = randomnumbers.Next(1000, 9999);
                string orderid = Pass.ToString();
                orderid = tempid + orderid;
                try
                {
                    String KeyPTM = MERCHANT_KEY_PTM;
                    Dictionary<string, string> paramList = new Dictionary<string, string>();
                    paramList.Add("MID", System.Configuration.ConfigurationManager.AppSettings["MID_PTM"].ToString());
                    paramList.Add("CHANNEL_ID", "WEB");
                    paramList.Add("INDUSTRY_TYPE_ID", System.Configuration.ConfigurationManager.AppSettings["INDUSTRY_TYPE_ID_PTM"].ToString());
                    paramList.Add("WEBSITE", System.Configuration.ConfigurationManager.AppSettings["WEBSITE_PTM"].ToString());
                    paramList.Add("EMAIL", str_email);
                    paramList.Add("MOBILE_NO", str_mobile);
                    paramList.Add("CUST_ID", CUST_ID);
                    paramList.Add("ORDER_ID", orderid);/// Your own Order Id
                    paramList.Add("TXN_AMOUNT", amountstr);
                    paramList.Add("CALLBACK_URL", callbackURL);
                    // For example, appno "A1023" and first name "Sam" give "A1023_Sam_AFF".
                    paramList.Add("MERC_UNQ_REF", tempid + "_" + dsgetstudid.Tables[0].Rows[0]["fname"].ToString()+"_AFF");
                    string transacionURL = System.Configuration.ConfigurationManager.AppSettings["BASE_URL_PTM"] + "?orderid=" + orderid;
                    paymentRequest = PreparePOSTFormPT(transacionURL, paramList);
                    loggerpgpt.write(paymentRequest);
                }
                catch (Exception e)
                {
                    loggerpgpt.write("PG-PT Catch" + e.StackTrace.ToString());
                }
            }
            else
            {
                // This branch also runs when a row exists but the amount is 0, so "dsnull" does
                // not always mean the query returned nothing.
                errorlog("dsnull", "payment", "payment", Convert.ToInt32(Session["student_id"]));
            }
            return Content(paymentRequest);

        }

    }

}
