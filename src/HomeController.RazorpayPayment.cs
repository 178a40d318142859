/*
 * Starts an online fee payment from a POST. Session values set earlier choose the currency and
 * fee. The student's contact details are then read from the database and a Razorpay order is
 * created through the client library. The order id goes into both the view model and Session. If
 * no fee was set or no student row is found, the view is rendered with a model that has no order
 * id.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.UI;
using System.Web.Mvc;
using bratalix.Gutils;
using bratalix.Models;
using Razorpay.Api;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        [HttpPost]
        public ActionResult PaymentRazorpay()
        {

            OnlineApplicantsModels OAM = new OnlineApplicantsModels();
            int amount = 0;
            try
            {
                if (Session["typeofnation"] != null)
                {

                    if (Session["student_id"] != null)
                    {
                        if (Session["typeofnation"].ToString() == "indian")
                        {
                            // For "indian" with school country "111", no order is created: the
                            // action returns at once with a redirect to Apply, passing the
                            // encrypted student id.
                            if (Session["sfb_schoolcountry"].ToString() == "111")
                            {
                                Nationality = "INR";
                                amount = checkpaymentamount("inr");
                                Session["amount"] = amount;
                                // Razorpay takes amounts in the smallest currency unit, so a fee
                                // of 500 becomes 50000. Session keeps the unscaled 500.
                                amount = amount * 100;
                                return RedirectToAction("Apply", new { ApplicationNo = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                            }

                        }
                        // An "indian" student only reaches this branch when the country is not
                        // "111", because that case has already returned.
                        if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                        {
                            Nationality = "USD";
                            amount = checkpaymentamount("usd");
                            Session["amount"] = amount;
                            amount = amount * 100;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and the method carries on, so amount may still be 0 and
                // the order step below is skipped.
                errorlog(e.ToString(), "paymentrazorpay", "payment", Convert.ToInt32(Session["student_id"]));
            }
            string tamount = amount.ToString();
            string query = "select top 1 appno,fname,email,mobile,studid from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            DataSet ds = dbu.executeQuery(query);
            if (amount > 0 && ds != null && ds.Tables[0].Rows.Count > 0)
            {
                OAM.Name = ds.Tables[0].Rows[0]["fname"].ToString();
                OAM.email = ds.Tables[0].Rows[0]["email"].ToString();
                OAM.phone = ds.Tables[0].Rows[0]["mobile"].ToString();

                Session["student_id"] = Convert.ToInt32(ds.Tables[0].Rows[0]["studid"]);

                // Sets TLS 1.2 for the whole process before the API call.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                Dictionary<string, object> options = new Dictionary<string, object>();
                options.Add("amount", tamount); // amount in the smallest currency unit
                options.Add("currency", Nationality);
                options.Add("receipt", "");
                // The value 1 asks Razorpay to capture the payment automatically once it is
                // authorised.
                options.Add("payment_capture", 1);
                string RAZOR_Key = ConfigurationManager.AppSettings["RAZOR_Key"].ToString();
                string RAZOR_key_secret = ConfigurationManager.AppSettings["RAZOR_key_secret"].ToString();
                RazorpayClient client = new RazorpayClient(RAZOR_Key, RAZOR_key_secret);

                Razorpay.Api.Order order = client.Order.Create(options);

                // The order id is kept in Session so that later requests can refer to the same
                // order.
                Session["orderId"] = order["id"].ToString();
                OAM.orderId = order["id"].ToString();
            }

            return View(OAM);
        }
    }
}
