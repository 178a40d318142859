/*
 * Saves the first stage of a student's online application form to that student's row in
 * student_online. The student is found through the id held in session. For Indian applicants it
 * also derives an application category and exam category from the chosen option. It returns a JSON
 * string of "true" on success and sets the session stage to 1.
 */
using Newtonsoft.Json;
using Razorpay.Api;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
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
        /// The result is "true", "error-id not found", the exception text, or an empty string when
        /// the query returns nothing.
        /// </summary>
        public ActionResult updatestage1(string sfb_typeofnat, string sfb_country, string sfb_state, string sfb_city,string sfb_nricity, string sfb_sourcetext,string sfb_coachingcentre, string sfb_othercoachingcentre, string radapplicationmade, string hdnjeescore_sfb, string sfb_nrischoolcity,string sfb_countryschool,string sfb_otherschoolcountry,string sfb_schoolname)
        {
            string res = "";
            string ReExam = "";
            string score = "";
            try
            {
                // With no student id in session, nothing is written to the database.
                if (Session["student_id"] != null)
                {
                    // ReExam and score stay empty for any nationality other than "indian", so
                    // appcat and examcat are saved as empty strings.
                    if (sfb_typeofnat == "indian")
                    {
                        // For example, "exam" gives appcat "Exam" with an empty examcat, while any
                        // other value such as "JEE" gives appcat "Non Exam" and examcat "JEE".
                        if (radapplicationmade == "exam")
                        {
                            ReExam = "Exam";
                            score = "";
                        }
                        else
                        {
                            ReExam = "Non Exam";
                            score = radapplicationmade;
                        }

                    }

                    string query = "";
                    // sfb_nricity fills both address_current2 and nricity, and the row is chosen
                    // by the session id converted to int.
                    query = "update student_online set Nationality = '" + u.CleanQueryString(sfb_typeofnat) + "', Ccountry = '" + u.CleanQueryString(sfb_country) + "' , Cstate = '" + u.CleanQueryString(sfb_state) + "' , Ccity = '" + u.CleanQueryString(sfb_city) + "',  address_current2 = '" + u.CleanQueryString(sfb_nricity) + "',  nricity = '" + u.CleanQueryString(sfb_nricity) + "',  nrischoolcity = '" + u.CleanQueryString(sfb_nrischoolcity) + "', enquirysourse = '" + u.CleanQueryString(sfb_sourcetext) + "', coaching = '" + u.CleanQueryString(sfb_coachingcentre) + "', othercoaching = '" + u.CleanQueryString(sfb_othercoachingcentre) + "' , appcat = '" + u.CleanQueryString(ReExam) + "', examcat = '" + u.CleanQueryString(score) + "', score = '" + u.CleanQueryString(hdnjeescore_sfb) + "',schoolname= '" + u.CleanQueryString(sfb_schoolname) + "',schoolcountry= '" + u.CleanQueryString(sfb_countryschool) + "',otherschoolcountry= '" + u.CleanQueryString(sfb_otherschoolcountry) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "' ";
                    DataSet ds = dbu.executeQuery(query);

                    // A null result leaves res empty and the stage unchanged.
                    if (ds != null)
                    {
                        Session["stage"] = 1;
                        res = "true";
                    }
                }
                else
                {
                    res = "error-id not found";
                }

            }
            catch (Exception ex)
            {
                errorlog(ex.ToString(), "updatestage1", "form", Convert.ToInt32(Session["student_id"]));
                res = ex.ToString();
            }

            // AllowGet lets GET requests receive this JSON too.
            return Json(res, JsonRequestBehavior.AllowGet);
        }
    }
}
