/*
 * Looks up the application fee for a currency, marks a student's email as verified from an
 * encrypted link value, and loads a returning student's saved application before the apply form
 * renders. Each action builds a SQL string with EscapeSql around its input, runs it through
 * dbu.executeQuery, and reads only the first row of the first table. Student ids arrive encrypted
 * and are turned back into plain ids by cr.DecryptForQueryString. Apply copies the joined student,
 * state and city row into many Session keys and a few ViewBag values.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Data.SqlClient;
using System.Net.Mail;
using Razorpay.Api;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {

        #region checkpaymentamount
        /// <summary>
        /// Returns the fee for the given currency, or 0 when executeQuery gives back null or no row
        /// matches; if several rows match, the first wins. The stored amount text must be a whole
        /// number, since Convert.ToInt32 on a string like "1500.00" throws, while "1500" gives
        /// 1500.
        /// </summary>
        public int checkpaymentamount(string currency)
        {
            int amount = 0;
            string sql = "select amount from tb_application_fee_master where currency='" + EscapeSql(currency) + "'";
            DataSet ds2 = dbu.executeQuery(sql);

            // The null check comes first so Tables[0] is never read on a null dataset.
            if (ds2 != null && ds2.Tables[0].Rows.Count > 0)
            {
                amount = Convert.ToInt32(ds2.Tables[0].Rows[0]["amount"].ToString());
            }
            return amount;
        }

        #endregion

        public ActionResult VerifyEmail(string vL)
        {
            if (string.IsNullOrEmpty(vL))
            {
                return RedirectToAction("Index", "Login", new { @id = "vLs3Wm" });

            }
            // The link value is decrypted back into the plain studid used by both queries below.
            string student_id = cr.DecryptForQueryString(vL);
            string sql = "select * from student_online where studid = '" + EscapeSql(student_id) + "'";
            DataSet ds = dbu.executeQuery(sql);
            // Only an existing student is updated; an unknown id redirects with a different id
            // value than an empty link, so the two cases stay distinguishable. Opening the link
            // again just sets emailverify to 1 again.
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                string sql2 = "update student_online set emailverify = 1  where studid = '" + EscapeSql(student_id) + "'";
                DataSet ds1 = dbu.executeQuery(sql2);

            }
            else
            {
                return RedirectToAction("Index", "Login", new { @id = "vLs3Wm0" });

            }


            return View();
        }
        
        #region Apply
        public ActionResult Apply(string student_id)
        {
            if (string.IsNullOrEmpty(student_id))
            {
                // Seeds typeofnation with "init" only when it is absent, so a value set earlier in
                // the session is kept.
                if (Session["typeofnation"] == null)
                {
                    Session["typeofnation"] = null;
                    Session["typeofnation"] = "init";
                }
            }
            else
            {
                
                string student_id_cookie = cr.DecryptForQueryString(student_id);
                string own_student_id = Convert.ToString(Session["student_id"]);
                // The record is loaded only when the request carries query string parameters;
                // without them the empty form view is returned.
                if (Request.QueryString.Count > 0)
                {
                    string sql = "";
                    sql = "select sm.STATENAME,cm.cityname,CONVERT(VARCHAR(10), s.dob, 103) as dob,\r\n" +
                                "                                s.Cstate as sfb_state,s.Ccity as sfb_city,s.address_current2 as nricity,s.ccountry as country,\r\n" +
                                "                                s.appno,s.fname,s.lname,s.mname,sp.complete_stage,s.email,s.mobile,s.courseid,s.Nationality,\r\n" +
                                "                                s.studid,s.examcat,s.appcat,s.feepayment,s.amount,s.paymentdate,s.crmleadguid,s.gender,nrischoolcity ,schoolname,schoolcountry,otherschoolcountry,s.Applying_year\r\n" +
                                "                                from tb_student_application_support sp join student_online s on sp.student_id=s.studid left join STBL_STATE sm on  sm.stid=s.Cstate left join STBL_CITY cm  on cm.city_id=s.Ccity where s.studid='" + EscapeSql(cr.DecryptForQueryString(student_id)) + "'";

                    DataSet ds1 = dbu.executeQuery(sql);
                    if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
                    {
                        // The decrypted id is compared with the id stored in Session before
                        // Session is overwritten below, so the record is loaded only for the
                        // student already held in the session.
                        if (student_id_cookie != own_student_id)
                        {
                            return RedirectToAction("Index", "Login", new { @id = "s3Wm" });
                        }
                        // complete_stage must be a non-null number here, as Convert.ToInt32 throws
                        // on DBNull or non-numeric text.
                        Session["stage"] = Convert.ToInt32(ds1.Tables[0].Rows[0]["complete_stage"]);
                        Session["email"] = ds1.Tables[0].Rows[0]["email"].ToString();
                        Session["phone"] = ds1.Tables[0].Rows[0]["mobile"].ToString();
                        Session["courseid"] = ds1.Tables[0].Rows[0]["courseid"].ToString();
                        Session["sfb_coursename"] = getcoursename(ds1.Tables[0].Rows[0]["courseid"].ToString());
                        Session["sfb_dob"] = ds1.Tables[0].Rows[0]["dob"].ToString();
                        Session["firstname"] = ds1.Tables[0].Rows[0]["fname"].ToString();
                        Session["fname"] = ds1.Tables[0].Rows[0]["fname"].ToString();
                        Session["sfb_firstname"] = ds1.Tables[0].Rows[0]["fname"].ToString();
                        Session["sfb_middlename"] = ds1.Tables[0].Rows[0]["mname"].ToString();
                        Session["sfb_lastname"] = ds1.Tables[0].Rows[0]["lname"].ToString();
                        Session["sfb_state"] = ds1.Tables[0].Rows[0]["sfb_state"].ToString();
                        Session["sfb_city"] = ds1.Tables[0].Rows[0]["sfb_city"].ToString();
                        Session["sfb_country"] = ds1.Tables[0].Rows[0]["country"].ToString();
                        Session["sfb_nricity"] = ds1.Tables[0].Rows[0]["nricity"].ToString();
                        Session["sfb_nrischoolcity"] = ds1.Tables[0].Rows[0]["nrischoolcity"].ToString();
                        Session["sfb_schoolcountry"] = ds1.Tables[0].Rows[0]["schoolcountry"].ToString();
                        Session["sfb_otherschoolcountry"] = ds1.Tables[0].Rows[0]["otherschoolcountry"].ToString();
                        Session["sfb_schoolname"] = ds1.Tables[0].Rows[0]["schoolname"].ToString();
                        // Session student_id is replaced with the row's studid, which the check
                        // further down compares against.
                        Session["student_id"] = ds1.Tables[0].Rows[0]["studid"].ToString();
                        Session["appno"] = ds1.Tables[0].Rows[0]["appno"].ToString();
                        ViewBag.state = ds1.Tables[0].Rows[0]["STATENAME"].ToString();
                        ViewBag.city = ds1.Tables[0].Rows[0]["cityname"].ToString();
                        ViewBag.student_id = ds1.Tables[0].Rows[0]["studid"].ToString();
                        Session["statelabel"] = ds1.Tables[0].Rows[0]["STATENAME"].ToString();
                        Session["citylabel"] = ds1.Tables[0].Rows[0]["cityname"].ToString();
                        Session["examcat"] = ds1.Tables[0].Rows[0]["examcat"].ToString();
                        Session["typeofnation"] = ds1.Tables[0].Rows[0]["Nationality"].ToString();
                        Session["feepayment"] = ds1.Tables[0].Rows[0]["feepayment"].ToString();
                        Session["amount"] = ds1.Tables[0].Rows[0]["amount"].ToString();
                        Session["paymentdate"] = ds1.Tables[0].Rows[0]["paymentdate"].ToString();
                        Session["ProspectID"] = ds1.Tables[0].Rows[0]["crmleadguid"].ToString();
                        Session["typeofgender"] = ds1.Tables[0].Rows[0]["gender"].ToString();
                        Session["Apply_year"] = ds1.Tables[0].Rows[0]["Applying_year"].ToString();
                        Session["sfb_gender"] = ds1.Tables[0].Rows[0]["gender"].ToString();
                        // An empty appcat, including a DBNull whose ToString is "", is stored as
                        // "NA".
                        if (ds1.Tables[0].Rows[0]["appcat"].ToString() != "")
                        {
                            Session["appcat"] = ds1.Tables[0].Rows[0]["appcat"].ToString();
                        }
                        else
                        {
                            Session["appcat"] = "NA";
                        }
                        // A finished application at stage 4 goes to Thankyou with the id
                        // re-encrypted instead of showing the form; for example, stage 3 falls
                        // through to the form. The stored studid must parse as an integer here.
                        if (Convert.ToInt32(ds1.Tables[0].Rows[0]["complete_stage"]) == 4)
                        {
                            return RedirectToAction("Thankyou", new { thankyou = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                        }
                        // studid came from the row selected by the same decrypted id, so this
                        // normally matches and falls through; a mismatch redirects to login.
                        if (student_id_cookie == Session["student_id"].ToString())
                        {

                        }
                        else
                        {
                            return RedirectToAction("Index", "Login", new { @id = "s3Wm" });
                        }
                    }
                }
            }
            // Reached for a new applicant, a request without a query string, an id with no
            // matching row, or an application below stage 4.
            return View();
        }
        #endregion
    }
}
