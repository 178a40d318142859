/*
 * Starts an online application-fee payment from a form post. It picks merchant credentials and an
 * amount from session values, loads the student's name, email, mobile and application number, and
 * builds the signed field set for the gateway at PAYU_BASE_URL. The hash is built from the
 * configured hashSequence unless the post already carries one. The transaction id is saved on the
 * student row before the form from PreparePOSTForm is returned as raw content. Every other path,
 * including a zero amount, an empty required field or an exception caught in either try block,
 * ends in View().
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO.Compression;
using System.Text;
using JsonResult = System.Web.Mvc.JsonResult;
using System.Security.Cryptography;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using bratalix.Models;
using bratalix.Gutils;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        //payment start here
        [HttpPost]
        public ActionResult Payment()
        {
            string txnid = string.Empty;
            string action = string.Empty;
            string hash = string.Empty;
            string firstName = "";
            string email = "";
            string Phone = "";
            string mainApp = "";
            string productinfo = "oblenix online application form";
            // Both return URLs are always https on the host that received this request, so the
            // gateway sends the user back to responsepayment or failurepayment on the same site.
            string surl = "https://" + Request.Url.Host + "/home/responsepayment";
            string furl = "https://" + Request.Url.Host + "/home/failurepayment";
            // These are the default credentials; the second branch below swaps them for the IN_
            // prefixed pair.
            string MERCHANT_KEY = ConfigurationManager.AppSettings["MERCHANT_KEY"];
            string SALT = ConfigurationManager.AppSettings["SALT"];
            // The amount stays 0 unless a branch assigns it, and a 0 amount later sends control to
            // the logging else branch without contacting the gateway.
            int amount = 0;

            try
            {
                if (Session["typeofnation"] != null)
                {
                    if (Session["student_id"] != null)
                    {
                        // The first branch needs both conditions. For "indian" with a country
                        // other than "111", the else-if's second clause is true, so the IN_
                        // credentials and "usd" apply. For any other nation type with country
                        // "111", neither branch runs and the amount stays 0.
                        if ((Session["typeofnation"].ToString() == "indian") && (Session["sfb_schoolcountry"].ToString()=="111"))
                        {
                            amount = checkpaymentamount("inr");
                        }
                        else if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                        {
                            MERCHANT_KEY = ConfigurationManager.AppSettings["IN_MERCHANT_KEY"];
                            SALT = ConfigurationManager.AppSettings["IN_SALT"];
                            amount = checkpaymentamount("usd");
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // The exception is logged and execution continues. A throw before the assignment
                // leaves amount at 0, which skips the payment.
                errorlog(e.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
            }

            string amo = amount.ToString();
            Session["amount"] = amo;
            // Convert.ToInt32 turns a missing student_id into 0, and it means only a number is
            // placed in the query text.
            string q = "select top 1 appno,fname,email,mobile,studid from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            DataSet ds = dbu.executeQuery(q);
            if (amount > 0 && ds != null && ds.Tables[0].Rows.Count > 0)
            {
                firstName = ds.Tables[0].Rows[0]["fname"].ToString();
                email = ds.Tables[0].Rows[0]["email"].ToString();
                Phone = ds.Tables[0].Rows[0]["mobile"].ToString();
                // The session id is written back from the row as an int, so later reads of it see
                // the stored value.
                Session["student_id"] = Convert.ToInt32(ds.Tables[0].Rows[0]["studid"]);
                mainApp = ds.Tables[0].Rows[0]["appno"].ToString();
                try
                {
                    string[] hashVarsSeq;
                    string hash_string = string.Empty;

                    // A fresh id hashes 16 random bytes, as Base64, together with the current time
                    // text, then keeps the first 20 characters. A txnid already in the post is
                    // reused as it is.
                    if (string.IsNullOrEmpty(Request.Form["txnid"]))
                    {
                        byte[] rndBytes = new byte[16];
                        using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        {
                            rng.GetBytes(rndBytes);
                        }
                        string strHash = Generatehash512(Convert.ToBase64String(rndBytes) + DateTime.Now);
                        txnid = strHash.Substring(0, 20);
                    }
                    else
                    {
                        txnid = Request.Form["txnid"];
                    }
                    // Either the hash is computed here from server-side values, or a hash sent in
                    // the post is passed through unchanged.
                    if (string.IsNullOrEmpty(Request.Form["hash"]))
                    {
                        // Any empty value returns the view before the hash is computed or the
                        // database is updated.
                        if (string.IsNullOrEmpty(MERCHANT_KEY) ||
                            string.IsNullOrEmpty(txnid) ||
                            string.IsNullOrEmpty(amo) ||
                            string.IsNullOrEmpty(firstName) ||
                            string.IsNullOrEmpty(email) ||
                            string.IsNullOrEmpty(Phone) ||
                            string.IsNullOrEmpty(productinfo) ||
                            string.IsNullOrEmpty(surl) ||
                            string.IsNullOrEmpty(furl))
                        {
                            return View();
                        }
                        else
                        {
                            // Names are matched in the configured order. udf1 to udf4 carry the
                            // first name, email, phone and application number, the same values
                            // posted below. Any other name takes the posted form value, or an
                            // empty string, but still adds a '|'. For example, the sequence
                            // "key|txnid|amount" with amount 500 gives "KEY|TXN|500|" followed by
                            // the salt.
                            hashVarsSeq = ConfigurationManager.AppSettings["hashSequence"].Split('|');
                            hash_string = "";
                            foreach (string hash_var in hashVarsSeq)
                            {
                                if (hash_var == "key")
                                {
                                    hash_string = hash_string + MERCHANT_KEY;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "txnid")
                                {
                                    hash_string = hash_string + txnid;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "productinfo")
                                {
                                    hash_string = hash_string + productinfo;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "firstname")
                                {
                                    hash_string = hash_string + firstName;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "email")
                                {
                                    hash_string = hash_string + email;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "amount")
                                {
                                    // The amount comes from an int, so "500" stays "500". Format
                                    // "g29" drops trailing zeros, so a value such as 500.00 would
                                    // also become "500".
                                    hash_string = hash_string + Convert.ToDecimal(amo.Trim()).ToString("g29");//eliminating trailing zeros
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf1")
                                {
                                    hash_string = hash_string + firstName;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf2")
                                {
                                    hash_string = hash_string + email;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf3")
                                {
                                    hash_string = hash_string + Phone;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf4")
                                {
                                    hash_string = hash_string + mainApp;
                                    hash_string = hash_string + '|';
                                }

                                else
                                {

                                    hash_string = hash_string + (Request.Form[hash_var] != null ? Request.Form[hash_var] : "");
                                    hash_string = hash_string + '|';
                                }
                            }
                            // The salt closes the string with no separator after it.
                            hash_string += SALT;


                            // The result of Generatehash512 is lowercased before it is posted.
                            hash = Generatehash512(hash_string).ToLower();                     //generating hash
                            action = ConfigurationManager.AppSettings["PAYU_BASE_URL"] + "/_payment";// setting URL
                        }
                    }
                    else if (!string.IsNullOrEmpty(Request.Form["hash"]))
                    {
                        hash = Request.Form["hash"];
                        action = ConfigurationManager.AppSettings["PAYU_BASE_URL"] + "/_payment";
                    }
                    if (!string.IsNullOrEmpty(hash))
                    {
                        // Quotes are doubled because txnid may come straight from the posted form.
                        var q1 = "update student_online set merchTxnRef='" + txnid.Replace("'", "''") + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";

                        DataSet ds1 = dbu.executeQuery(q1);
                        // The form is sent only when executeQuery returns a DataSet. Otherwise
                        // control falls through to View().
                        if (ds1 != null)
                        {
                            Hashtable data = new Hashtable(); // adding values in hash table for data post
                            data.Add("hash", hash);
                            data.Add("key", MERCHANT_KEY);
                            data.Add("txnid", txnid);
                            // This uses the same "g29" formatting as the hash, so the posted
                            // amount matches the text that was hashed.
                            string AmountForm = Convert.ToDecimal(amo.Trim()).ToString("g29");
                            amo = AmountForm;
                            data.Add("amount", AmountForm);
                            data.Add("productinfo", productinfo);
                            data.Add("firstname", firstName);
                            data.Add("email", email);
                            data.Add("surl", surl);
                            data.Add("furl", furl);
                            data.Add("udf1", firstName);
                            data.Add("udf2", email);
                            data.Add("udf3", Phone);
                            data.Add("udf4", mainApp);



                            string strForm = PreparePOSTForm(action, data);
                            return Content(strForm);
                        }
                    }

                }
                catch (Exception e)
                {
                    errorlog(e.ToString(), "payment", "payment", Convert.ToInt32(Session["student_id"]));
                }
            }
            else
            {
                // The "dsnull" message is also logged when the row exists but the amount is 0.
                errorlog("dsnull", "payment", "payment", Convert.ToInt32(Session["student_id"]));
            }

            return View();
        }
    }
}
