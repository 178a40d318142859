/*
 * Runs a back-office area behind a session login. The login form posts credentials to a stored
 * procedure, and on success the user's id, name and email go into session before a redirect to the
 * dashboard. The dashboard, state list and online applicants list each call checkLoginStatus first
 * and send visitors without a session back to the login page. The list actions run fixed SQL
 * through the shared objDbu helper and copy each row of the first result table into a model list
 * for their view. Logout ends the session and returns to login.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using bratalix.Models;

namespace bratalix.Controllers
{
    public class BackOfficeController : Controller
    {
        /// <summary>
        /// Each controller instance gets its own helper, and every database call below goes through
        /// it.
        /// </summary>
        DBUtils objDbu = new DBUtils();

        // GET: BackOffice
        public ActionResult Index()
        {
            return View();
        }
        /// <summary>
        /// A session "userid" counts as logged in. The username and useremail keys are copied into
        /// ViewBag so views can show them, and they are expected to be present whenever userid is,
        /// because login sets all three together.
        /// </summary>
        protected bool checkLoginStatus()
        {
            if (Session["userid"] != null)
            {
                ViewBag.UserName = Session["username"].ToString();
                ViewBag.UserEmail = Session["useremail"].ToString();
                return true;
            }
            else
            {
                return false;
            }
        }

        [HttpPost]
        public ActionResult Index(BackOfficeLoginViewModels login)
        {
            string username = "";
            string password = "";
            int result = 0;

            username = login.UserName;
            password = login.Password;

            SqlParameter[] param = new SqlParameter[3];
            param[0] = new SqlParameter("@UserId", SqlDbType.VarChar, 20); param[0].Value = username;
            param[1] = new SqlParameter("@UserPassword", SqlDbType.VarChar, 20); param[1].Value = password;
            param[2] = new SqlParameter("@result", SqlDbType.Int); param[2].Direction = ParameterDirection.Output; param[2].Value = 0;

            DataSet ds = objDbu.executeSP(true, "[sp_LoginCheck]", param);


            // An output parameter only holds the procedure's value after the call has executed, so
            // this read must follow executeSP.
            result = Convert.ToInt32(param[2].Value.ToString());

            if (result == 1)
            {
                // On success the first row of the first returned table must supply trid, name and
                // email, which become the session keys that checkLoginStatus reads.
                Session["userid"] = ds.Tables[0].Rows[0]["trid"].ToString();
                Session["username"] = ds.Tables[0].Rows[0]["name"].ToString();
                Session["useremail"] = ds.Tables[0].Rows[0]["email"].ToString();
                return RedirectToAction("Dashboard");
            }
            else
            {
                ViewBag.message = "Error! Invalid login credentials.";
                return View();
            }
        }
        public ActionResult Dashboard()
        {
            if (checkLoginStatus())
            {
                return View();
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        public ActionResult Logout()
        {
            // Abandon takes effect when the request ends, while Clear removes the keys
            // immediately.
            Session.Abandon();
            Session.Clear();

            return RedirectToAction("Index");
        }
        public ActionResult State()
        {
            if (checkLoginStatus())
            {

                List<StateModels> list = new List<StateModels>();

                // Style 103 turns TRDATE into dd/mm/yyyy text, so the model receives a
                // preformatted string.
                DataSet ds = objDbu.executeQuery(@"select ROW_NUMBER() OVER(ORDER BY c.countryname ASC) AS SNO, 
                                                    c.countryname, s.STATENAME, s.STATUS, s.UNAME, convert(varchar,s.TRDATE, 103) as TRDATE
                                                    from tb_5019_STBL_STATE s join tb_5022_country c
                                                    on s.countrycode = c.countrycode
                                                    order by c.countryname, s.SAP_STATE ");

                // A missing or empty result leaves the list empty, and the view still receives
                // that empty list.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        StateModels dataModels = new StateModels();
                        // SNO is narrowed to Int16, so a row number above 32,767 would make this
                        // conversion throw an OverflowException.
                        dataModels.Sno = Convert.ToInt16(ds.Tables[0].Rows[i]["SNO"]);
                        dataModels.CountryName = Convert.ToString(ds.Tables[0].Rows[i]["countryname"]);
                        dataModels.StateName = Convert.ToString(ds.Tables[0].Rows[i]["STATENAME"]);
                        dataModels.Status = Convert.ToString(ds.Tables[0].Rows[i]["STATUS"]);
                        dataModels.Uname = Convert.ToString(ds.Tables[0].Rows[i]["UNAME"]);
                        dataModels.Trdate = Convert.ToString(ds.Tables[0].Rows[i]["TRDATE"]);
                        list.Add(dataModels);
                    }

                }

                return View(list);
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        public ActionResult OnlineApplicants()
        {
            // The query is built before the login check but runs only for logged-in users. Its
            // aliases, such as student_id, are the names the reader below uses.
            string Qry = "";
            Qry += "select ROW_NUMBER() over ( order by studid) as sno, studid as student_id  ,fname as first_name,mname as middle_name,lname as last_name,dob as dob,gender as gender,";
            Qry += " status as status,";
            Qry += " appstatus as application_status,";
            Qry += " UpdatedStatus as updated_status";
            Qry += " from tb_5021_student_online";

            if (checkLoginStatus())
            {

                List<OnlineApplicantsModels> list = new List<OnlineApplicantsModels>();

                DataSet ds = objDbu.executeQuery(Qry);

                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        OnlineApplicantsModels dataModels = new OnlineApplicantsModels();
                        // The query aliases the column as sno. DataRow lookup falls back to a
                        // case-insensitive match, so "SNO" still finds it.
                        dataModels.Sno = Convert.ToInt32(ds.Tables[0].Rows[i]["SNO"]);
                        dataModels.StudentID = Convert.ToString(ds.Tables[0].Rows[i]["student_id"]);
                        dataModels.FirstName = Convert.ToString(ds.Tables[0].Rows[i]["first_name"]);
                        dataModels.MiddleName = Convert.ToString(ds.Tables[0].Rows[i]["middle_name"]);
                        dataModels.LastName = Convert.ToString(ds.Tables[0].Rows[i]["last_name"]);
                        // Convert.ToString turns a DBNull date into an empty string, and other
                        // values into the text of the database value.
                        dataModels.DOB = Convert.ToString(ds.Tables[0].Rows[i]["dob"]);
                        dataModels.Gender = Convert.ToString(ds.Tables[0].Rows[i]["gender"]);
                        dataModels.Status = Convert.ToString(ds.Tables[0].Rows[i]["status"]);
                        dataModels.ApplStatus = Convert.ToString(ds.Tables[0].Rows[i]["application_status"]);
                        dataModels.UpdatedStatus = Convert.ToString(ds.Tables[0].Rows[i]["updated_status"]);
                        list.Add(dataModels);
                    }

                }

                return View(list);
            }
            else
            {
                return RedirectToAction("Index");
            }
        }
    }
}
