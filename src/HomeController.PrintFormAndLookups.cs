/*
 * Serves the printable application form and a set of lookup helpers that turn stored codes into
 * display text. printform reads the student_id query value, passes it through
 * cr.DecryptForQueryString, runs one joined query through dbu.executeQuery, and copies the first
 * row into ViewBag for the view. It resolves the three program ids with getprogramname, one query
 * each. The other get* methods follow the same pattern: one filtered query, the first row's
 * column, or an empty string when nothing comes back. The last two helpers map fixed codes to
 * labels in memory without touching the database.
 */
using System;
using System.Web;
using System.Web.Mvc;
using bratalix.Models;
using System.Data;
using System.Web.UI;
using System.Data.SqlClient;
using bratalix.Gutils;
using System.Data.OleDb;
using System.Web.UI.WebControls;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        public ActionResult printform()
        {
            // With no query string at all, no lookup or redirect happens, and the view renders
            // with every ViewBag field unset.
            if (Request.QueryString.Count > 0)
            {
                // Only a missing or empty student_id redirects to login. A query string holding
                // other keys but no student_id also lands here.
                if (Request.QueryString["student_id"] != null && Request.QueryString["student_id"] != "")
                {
                    string student_id = Request.QueryString["student_id"].ToString();
                    string student = cr.DecryptForQueryString(student_id);
                    String query = "";
                    // The inner joins to the support table and STBL_COURSE drop the student when
                    // either row is missing. The left joins keep the student, so STATENAME or
                    // cityname can come back as DBNull, and ToString turns that into an empty
                    // string.
                    query = "select s.uploadimg,s.appcat,s.amount,s.transactionNo,s.paymentdate,s.program1,s.program2,s.program3,co.C_NAME,s.twelvepassyear,s.address_permanent1,s.dob,s.courseid,sm.STATENAME,cm.cityname,s.appno,s.fname," +
                        "sp.complete_stage,s.email,s.mobile,s.courseid,s.Nationality,s.studid from tb_student_application_support sp join student_online s on sp.student_id=s.studid left join " +
                        "STBL_STATE sm on  sm.stid=s.Cstate left join STBL_CITY cm  on cm.city_id=s.Ccity " +
                        "join STBL_COURSE co on co.C_ID=s.courseid where s.studid='" + EscapeSql(student) + "'";
                    DataSet status = dbu.executeQuery(query);
                    // When there are no rows, the view still renders, but without any of the
                    // fields below. Only row 0 is read, so if the support join gives duplicate
                    // rows, only the first one counts.
                    if (status != null && status.Tables[0].Rows.Count > 0)
                    {
                        
                        ViewBag.fname = status.Tables[0].Rows[0]["fname"].ToString();
                        ViewBag.email = status.Tables[0].Rows[0]["email"].ToString();
                        ViewBag.phone = status.Tables[0].Rows[0]["mobile"].ToString();
                        ViewBag.dob = status.Tables[0].Rows[0]["dob"].ToString();
                        ViewBag.address = status.Tables[0].Rows[0]["address_permanent1"].ToString();
                        ViewBag.state = status.Tables[0].Rows[0]["STATENAME"].ToString();
                        ViewBag.city = status.Tables[0].Rows[0]["cityname"].ToString();
                        ViewBag.Nationality = status.Tables[0].Rows[0]["Nationality"].ToString();
                        ViewBag.coursename = status.Tables[0].Rows[0]["C_NAME"].ToString();
                        // Each program call runs its own query. An empty or unknown program id
                        // gives an empty name rather than an error.
                        ViewBag.program1 = getprogramname(status.Tables[0].Rows[0]["program1"].ToString());
                        ViewBag.program2 = getprogramname(status.Tables[0].Rows[0]["program2"].ToString());
                        ViewBag.program3 = getprogramname(status.Tables[0].Rows[0]["program3"].ToString());
                        ViewBag.transactionNo = status.Tables[0].Rows[0]["transactionNo"].ToString();
                        ViewBag.paymentdate = status.Tables[0].Rows[0]["paymentdate"].ToString();
                        ViewBag.amount = status.Tables[0].Rows[0]["amount"].ToString();
                        ViewBag.appno = status.Tables[0].Rows[0]["appno"].ToString();
                        ViewBag.appcat = status.Tables[0].Rows[0]["appcat"].ToString();
                        ViewBag.uploadimg=status.Tables[0].Rows[0]["uploadimg"].ToString();
                    }
                }
                else
                {
                    return RedirectToAction("Index", "Login", new { user = "user"});
                }
            }
            return View();
        }
        /// <summary>
        /// Renders its view directly and sets no ViewBag data.
        /// </summary>
        public ActionResult testpaytm()
        {
            return View();
        }

        /// <summary>
        /// Returns C_NAME for an exact C_ID match, using the first row if several match. A null
        /// DataSet or zero rows gives an empty string.
        /// </summary>
        public string getcoursename(string pgm)
        {
            string coursename = "";
            string qry1 = "select C_NAME from  STBL_COURSE where C_ID='" + EscapeSql(pgm) + "'";
            DataSet ds1 = dbu.executeQuery(qry1);
            if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
            {
                coursename = ds1.Tables[0].Rows[0]["C_NAME"].ToString();
            }
            else
            {
                coursename = "";
            }
            return coursename;
        }
        /// <summary>
        /// Looks up STBL_COURSESTREAM by CS_ID. The result is used for the program1 to program3
        /// fields in printform, so an unmatched id shows as a blank program line.
        /// </summary>
        public string getprogramname(string pgm)
        {
            string coursename = "";
            string qry1 = "select cs_name from  STBL_COURSESTREAM where CS_ID='" + EscapeSql(pgm) + "'";
            DataSet ds1 = dbu.executeQuery(qry1);
            if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
            {
                coursename = ds1.Tables[0].Rows[0]["cs_name"].ToString();
            }
            else
            {
                coursename = "";
            }
            return coursename;
        }
        /// <summary>
        /// Same lookup as getprogramname on the same table, but it returns CS_CODE instead of the
        /// display name.
        /// </summary>
        public string getprogramCSCode(string pgm)
        {
            string CScode = "";
            string qry1 = "select CS_CODE from  STBL_COURSESTREAM where CS_ID='" + EscapeSql(pgm) + "'";
            DataSet ds1 = dbu.executeQuery(qry1);
            if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
            {
                CScode = ds1.Tables[0].Rows[0]["CS_CODE"].ToString();
            }
            else
            {
                CScode = "";
            }
            return CScode;
        }
        /// <summary>
        /// Both the null check and the row-count check must pass before a row is read. Otherwise
        /// the method returns the initial empty string.
        /// </summary>
        public string getCountryName(string countryCode)
        {
            string countryName = "";
            string qry2 = "select Countrycode,countryname from country where Countrycode='" + EscapeSql(countryCode) + "'";
            DataSet ds2 = dbu.executeQuery(qry2);
            if (ds2 != null)
            {
                if (ds2.Tables[0].Rows.Count > 0)
                {
                    countryName = ds2.Tables[0].Rows[0]["countryname"].ToString();
                }
            }
            return countryName;
        }
        public string getStateName(string stateCode)
        {
            string stateName = "";
            // Matches only rows with status 1 and the fixed Countrycode value, so an inactive
            // state or one under another country code returns an empty string.
            string qry3 = "select STID, STATENAME from STBL_STATE where Countrycode = 111 and status = 1 and stid='" + EscapeSql(stateCode) + "'";
            DataSet ds3 = dbu.executeQuery(qry3);
            if (ds3 != null)
            {
                if (ds3.Tables[0].Rows.Count > 0)
                {
                    // The query selects STATENAME, but this reads "StateName". DataTable column
                    // lookup falls back to a case-insensitive match when no exact match exists, so
                    // this still finds the column.
                    stateName = ds3.Tables[0].Rows[0]["StateName"].ToString();
                }
            }
            return stateName;
        }
        public string getCityName(string cityCode)
        {
            string cityName = "";
            // Only cities with status 1 are returned. A deactivated city id yields an empty
            // string, just like an unknown one.
            string qry3 = "select city_id,cityname from  STBL_CITY where status = 1 and city_id='" + EscapeSql(cityCode) + "'";
            DataSet ds3 = dbu.executeQuery(qry3);
            if (ds3 != null)
            {
                if (ds3.Tables[0].Rows.Count > 0)
                {
                    cityName = ds3.Tables[0].Rows[0]["cityname"].ToString();
                }
            }
            return cityName;
        }
        public string getSalesForceId(string student_id)
        {
            string SalesForceID = "";
            String query = "select SalesForceID from student_online where studid='" + EscapeSql(student_id) + "' ";
            DataSet complete_stage = dbu.executeQuery(query);
            if (complete_stage != null && complete_stage.Tables[0].Rows.Count > 0)
            {
                // Convert.ToString maps a DBNull column to an empty string, so a student row with
                // no stored id returns the same result as no row at all.
                SalesForceID = Convert.ToString(complete_stage.Tables[0].Rows[0]["SalesForceID"]);
            }
            else
            {
                SalesForceID = "";
            }
            return SalesForceID;
        }
        public string getcourseType(string student_id)
        {
            string courseType = "";
            // The subquery goes through the student's courseid. A student with no row, or with a
            // courseid missing from STBL_COURSE, yields an empty string.
            String qry = "select COURSETYPE from  STBL_COURSE where C_ID in (select courseid from student_online where studid='" + EscapeSql(student_id) + "') ";
            DataSet dsqry = dbu.executeQuery(qry);
            if (dsqry != null && dsqry.Tables[0].Rows.Count > 0)
            {
                courseType = dsqry.Tables[0].Rows[0]["COURSETYPE"].ToString();
            }
            else
            {
                courseType = "";
            }
            return courseType;
        }
        public string getModeOfApplicationName(string examcat)
        {
            string modeOfApplicationName = "";
            // The match is exact and case-sensitive, so "Exam" or a value with padding falls to
            // the default. A null examcat also reaches the default and returns an empty string.
            switch (examcat)
            {
                case "exam":
                    modeOfApplicationName = "Through OBLENIX Entrance Exam";
                    break;
                // "pgnonexam" and "non_exam_ug" give the same label, so the label alone cannot
                // tell those two categories apart.
                case "pgnonexam":
                    modeOfApplicationName = "Through Non Exam";
                    break;
                case "non_exam_ug":
                    modeOfApplicationName = "Through Non Exam";
                    break;
                case "non_exam_jee":
                    modeOfApplicationName = "Through IIT JEE Scores";
                    break;
                case "non_exam_uceed":
                    modeOfApplicationName = "Through UCEED/JEE mains Scores";
                    break;
                case "non_exam_clat":
                    modeOfApplicationName = "Through CLAT Scores";
                    break;
                case "non_exam_clat_lsat":
                    modeOfApplicationName = "Through CLAT/LSAT Scores";
                    break;
                case "non_exam_board_merit":
                    modeOfApplicationName = "Through Board Merit";
                    break;
                default:
                    modeOfApplicationName = "";
                    break;
            }
            return modeOfApplicationName;
        }
        public string getCategoryName(string caste)
        {
            string categoryName = "";

            // Codes are compared as strings, so "3" gives "OBC" but " 3" or "03" does not.
            switch (caste)
            {
                case "1":
                    categoryName = "General";
                    break;
                case "5":
                    categoryName = "Differently Abled";
                    break;
                case "3":
                    categoryName = "OBC";
                    break;
                case "2":
                    categoryName = "SC";
                    break;
                case "4":
                    categoryName = "ST";
                    break;
                // Unknown, empty or null codes return "General", the same as code "1". For
                // example, "6" gives "General", so callers cannot tell a real General entry from
                // an unmapped code.
                default:
                    categoryName = "General";
                    break;

            }
            return categoryName;
        }

    }
}
