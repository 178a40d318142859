/*
 * Serves a logged-in student's application pages: a dashboard, a password change, viewing and
 * saving the editable application form, and two printable slips. Actions check the session keys
 * student_id and isauth, which no action here sets, and send the user to the Login controller in
 * the user area when either is missing. Reads and writes go through DBUtils.executeQuery with SQL
 * text built by concatenation, and they centre on the student_online row keyed by studid. The GET
 * editapplication stores appno and fname in the session, and the POST editapplication later uses
 * them to name an uploaded photo. Small lookup helpers turn stored ids or names into the values
 * the views display or preselect.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;

namespace bratalix.Controllers
{
    /// <summary>
    /// ASP.NET MVC creates a new controller for each request by default, so the instance fields
    /// below hold no student state between requests. Anything that must persist between requests
    /// goes through Session or TempData.
    /// </summary>
    public class ApplicationController : Controller
    {
        private DBUtils dbu = new DBUtils();
        /// <summary>
        /// Crypt is used both to encrypt passwords for storage and comparison and to encode the
        /// student id placed in redirect query strings, which printApplication decodes.
        /// </summary>
        private Crypt cr = new Crypt();
        private object obj = new object();
        /// <summary>
        /// Read once when the type initializes. The sblogfilepath app setting must exist, because
        /// calling ToString on a missing setting throws and the controller type then cannot be
        /// constructed.
        /// </summary>
        private static string sb_file_path_pg = System.Configuration.ConfigurationManager.AppSettings["sblogfilepath"].ToString();
        private Logger logger = new Logger(sb_file_path_pg);
        /// <summary>
        /// Dashboard: with an authenticated session it reloads the student's row by studid and
        /// copies appno, email, fname, mobile, courseid and appcat into the session, so later pages
        /// can read them without another query.
        /// </summary>
        public ActionResult Index()
        {
            // Default texts handed to the view through URL_SB and RESP_SB.
            string logrm = "init SB";
            string logrs = "init resp";

            string strStudentId = "";
            string strEmail = "";
            string strMobile = "";
            string strName = "";
            // Both keys must be present. If either is missing, the request goes to the login page
            // and no query runs.
            if (Session["student_id"] != null && Session["isauth"] != null)
            {

                // The session id is inserted as text without quotes, so it must be numeric for the
                // statement to run.
                string strRequest = "select appno,email,fname,mobile,courseid,appcat from student_online where studid= " + Session["student_id"].ToString();
                DataSet dsRequest = dbu.executeQuery(strRequest);
                // Only the first row is used. If no row is found, the session is left as it was
                // and RESP_SB carries an error text instead.
                if (dsRequest != null && dsRequest.Tables[0].Rows.Count > 0)
                {
                    Session["appno"] = dsRequest.Tables[0].Rows[0]["appno"].ToString();
                    Session["email"] = dsRequest.Tables[0].Rows[0]["email"].ToString();
                    Session["name"] = dsRequest.Tables[0].Rows[0]["fname"].ToString();
                    Session["mobile"] = dsRequest.Tables[0].Rows[0]["mobile"].ToString();
                    Session["courseid"] = dsRequest.Tables[0].Rows[0]["courseid"].ToString();
                    Session["appcat"] = dsRequest.Tables[0].Rows[0]["appcat"].ToString();

                    strStudentId = Session["appno"].ToString();
                    strEmail = Session["email"].ToString();
                    strName = Session["name"].ToString();
                    strMobile = Session["mobile"].ToString();

                    try
                    {
                        
                        
                    }
                    catch (Exception err2)
                    {
                        logrm = "0";
                        logrs = err2.ToString();
                    }
                    
                    ViewBag.URL_SB = logrm;
                    ViewBag.RESP_SB = logrs;
                }
                else
                    ViewBag.RESP_SB = "ERROR ";
            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }
            return View();
        }
        /// <summary>
        /// Abandon drops every session key, so the guards in the other actions redirect to login on
        /// the next request.
        /// </summary>
        public ActionResult logout()
        {
            Session.Abandon();
            return RedirectToAction("Index", "Login", new { area = "user" });
        }
        /// <summary>
        /// The GET form is shown only to an authenticated session. It has no data of its own to
        /// load.
        /// </summary>
        public ActionResult changepassword()
        {
            if (Session["student_id"] != null && Session["isauth"] != null)
            {

            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }
            
            return View();
        }
        [HttpPost]
        public ActionResult changepassword(string oldpassword, string confirmpassword, string newpassword)
        {
            if (Session["student_id"] != null && Session["isauth"] != null)
            {
                // Only the old and confirm lengths are checked; new is covered by the equality
                // test below. All three fields must be posted, because a null value makes Length
                // throw and nothing in this action catches it.
                if (oldpassword.Length == 6 && confirmpassword.Length == 6)
                {
                    if (newpassword == confirmpassword)
                    {
                        if (oldpassword != confirmpassword)
                        {
                            // The typed old password is encrypted with Crypt and compared to the
                            // stored text, so stored passwords must be in the same Crypt.Encrypt
                            // form. The session id is forced to an int, which throws on a
                            // non-numeric value.
                            string strstudentid = "select top 1 password,email from student_online where password='" + sqlsafe(cr.Encrypt(oldpassword)) + "' and studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                            DataSet dschangepass = dbu.executeQuery(strstudentid);
                            if (dschangepass != null && dschangepass.Tables[0].Rows.Count > 0)
                            {
                                // The confirm value, which equals new at this point, is encrypted
                                // and stored in the same format that the lookup above expects.
                                string strupdatepassword = "update student_online set password='" + sqlsafe(cr.Encrypt(confirmpassword)) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "' ";
                                DataSet dschangepassupdate = dbu.executeQuery(strupdatepassword);

                                // A non-null DataSet counts as success. On a null result no
                                // message is set and the plain form is returned at the end.
                                if (dschangepassupdate != null)
                                {
                                    ViewBag.changepasstrue = "true";
                                    return View();
                                }
                            }
                            else
                            {
                                ViewBag.errchangepass = "Old Password is incorrect";
                            }
                        }
                        else
                        {
                            ViewBag.errchangepass = "Make sure the New Password and the Old Password are not the same ";
                        }

                    }
                    else
                    {
                        ViewBag.errchangepass = "Confirm Password should be the same as new password";
                    }
                }
                else
                {
                    ViewBag.errchangepass = "Your password must be 6 characters. Please try another.";
                }
            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }

            return View();
        }
        /// <summary>
        /// Loads the student's form data with the state, city and course names. STBL_COURSE is an
        /// inner join, so a student whose courseid has no course row gets an empty view.
        /// </summary>
        public ActionResult editapplication()
        {
            if (Session["student_id"] != null && Session["isauth"] != null)
            {
                string strgetinfdata = "";
                // Style 103 formats dob as dd/mm/yyyy text.
                strgetinfdata = "select s.uploadimg as p_image,s.fname as fname, s.mname as mname,s.lname as lname, CONVERT(VARCHAR(10), s.dob, 103) as dob,s.email as email,s.mobile as mobile, ";
                strgetinfdata = strgetinfdata + " s.courseid as courseid,co.C_NAME as course,s.enquirysourse as sourse,s.coaching as coachingcenter , s.othercoaching as othercoachingcenter,  ";
                strgetinfdata = strgetinfdata + "s.tenpassyear as tenthyearofpassing,s.tenmarks as tenthmarks,s.twelvepassyear as twelveyearofpassing,s.twelvemarks as twelvemarks, s.twelveotherstram as twelvemarkspcm,";
                strgetinfdata = strgetinfdata + "s.grdpassyear as ugyearofpassing,s.grdmarks as ugmarks ,s.grdstram as ugcollege, s.program1,s.program2,s.program3,s.category,s.domicle, ";
                strgetinfdata = strgetinfdata + "s.address_permanent1 as address1,s.address_permanent2 as address2,s.address_permanent3 as address3,s.address_current2, ";
                strgetinfdata = strgetinfdata + "s.address_current2 as nricity,s.Ppincode as pincode,s.Pcountry as countrystudied,s.Ccountry as country,s.Cstate as stateid,s.Ccity as cityid, s.appno,s.appcat,s.examcat, ";
                strgetinfdata = strgetinfdata + " s.appno,s.score as jeescore,s.examcity as examcity1,s.examcity2 as examcity2,sm.STATENAME,cm.cityname, ";
                strgetinfdata = strgetinfdata + "  s.Nationality,s.level as ugpg,s.studid,s.grdstram as hiedcationunri,s.twelvecollege as twelvecollege from  student_online s  left join STBL_STATE sm on sm.stid = s.Cstate ";

                // The session id is converted to int before it is embedded, so a non-numeric
                // session value throws here.
                strgetinfdata = strgetinfdata + " left join STBL_CITY cm  on cm.city_id = s.Ccity join STBL_COURSE co on co.C_ID = s.courseid  where s.studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                DataSet dsgetprofilepage = dbu.executeQuery(strgetinfdata);
                if (dsgetprofilepage != null && dsgetprofilepage.Tables[0].Rows.Count > 0)
                {
                    ViewBag.p_image = dsgetprofilepage.Tables[0].Rows[0]["p_image"].ToString();

                    ViewBag.fname = dsgetprofilepage.Tables[0].Rows[0]["fname"].ToString();
                    ViewBag.mname = dsgetprofilepage.Tables[0].Rows[0]["mname"].ToString();
                    ViewBag.lname = dsgetprofilepage.Tables[0].Rows[0]["lname"].ToString();
                    ViewBag.dob = dsgetprofilepage.Tables[0].Rows[0]["dob"].ToString();
                    ViewBag.email = dsgetprofilepage.Tables[0].Rows[0]["email"].ToString();
                    ViewBag.mobile = dsgetprofilepage.Tables[0].Rows[0]["mobile"].ToString();

                    ViewBag.course = dsgetprofilepage.Tables[0].Rows[0]["course"].ToString(); 
                    ViewBag.courseid = dsgetprofilepage.Tables[0].Rows[0]["courseid"].ToString();
                  


                    ViewBag.sourse = dsgetprofilepage.Tables[0].Rows[0]["sourse"].ToString();
                    // Source and coaching are stored as names. These lookups map each name back to
                    // an id for preselecting lists, and each lookup costs one more query.
                    ViewBag.sourseid = getsourseid(dsgetprofilepage.Tables[0].Rows[0]["sourse"].ToString());

                    ViewBag.coachingcenter = dsgetprofilepage.Tables[0].Rows[0]["coachingcenter"].ToString();
                    ViewBag.coachingcenterid = getcoachingid(dsgetprofilepage.Tables[0].Rows[0]["coachingcenter"].ToString());

                    ViewBag.othercoachingcenter = dsgetprofilepage.Tables[0].Rows[0]["othercoachingcenter"].ToString();




                    ViewBag.tenthyearofpassing = dsgetprofilepage.Tables[0].Rows[0]["tenthyearofpassing"].ToString();
                    ViewBag.tenthmarks = dsgetprofilepage.Tables[0].Rows[0]["tenthmarks"].ToString();
                    ViewBag.twelveyearofpassing = dsgetprofilepage.Tables[0].Rows[0]["twelveyearofpassing"].ToString();
                    ViewBag.twelvemarks = dsgetprofilepage.Tables[0].Rows[0]["twelvemarks"].ToString();
                    ViewBag.twelvemarkspcm = dsgetprofilepage.Tables[0].Rows[0]["twelvemarkspcm"].ToString();
                    ViewBag.ugyearofpassing = dsgetprofilepage.Tables[0].Rows[0]["ugyearofpassing"].ToString();
                    ViewBag.ugmarks = dsgetprofilepage.Tables[0].Rows[0]["ugmarks"].ToString();
                    ViewBag.ugcollege = dsgetprofilepage.Tables[0].Rows[0]["ugcollege"].ToString();
                    ViewBag.category = dsgetprofilepage.Tables[0].Rows[0]["category"].ToString();
                    ViewBag.domicile = dsgetprofilepage.Tables[0].Rows[0]["domicle"].ToString();
                    ViewBag.hiedcationunrivalue = dsgetprofilepage.Tables[0].Rows[0]["hiedcationunri"].ToString();
                    ViewBag.twelvecollege = dsgetprofilepage.Tables[0].Rows[0]["twelvecollege"].ToString();


                    // countrystudied falls back to 0 when the column is empty or not a number. The
                    // lookup then returns whatever the country table holds for code 0, or an empty
                    // string if it has no such row.
                    ViewBag.countrystudied = getcountryname(int.TryParse(dsgetprofilepage.Tables[0].Rows[0]["countrystudied"].ToString(), out int countrystudied) ? countrystudied : 0);
                    ViewBag.countrystudiedid = dsgetprofilepage.Tables[0].Rows[0]["countrystudied"].ToString();
                    ViewBag.program1 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program1"].ToString());
                    ViewBag.program2 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program2"].ToString());
                    ViewBag.program3 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program3"].ToString());



                    ViewBag.address1 = dsgetprofilepage.Tables[0].Rows[0]["address1"].ToString();
                    ViewBag.address2 = dsgetprofilepage.Tables[0].Rows[0]["address2"].ToString();
                    ViewBag.address3 = dsgetprofilepage.Tables[0].Rows[0]["address3"].ToString();
                    ViewBag.city = dsgetprofilepage.Tables[0].Rows[0]["cityname"].ToString();
                    ViewBag.cityid = dsgetprofilepage.Tables[0].Rows[0]["cityid"].ToString();
                    ViewBag.nricity = dsgetprofilepage.Tables[0].Rows[0]["address_current2"].ToString();
                    ViewBag.pincode = dsgetprofilepage.Tables[0].Rows[0]["pincode"].ToString();
                    ViewBag.state = dsgetprofilepage.Tables[0].Rows[0]["STATENAME"].ToString();
                    ViewBag.stateid = dsgetprofilepage.Tables[0].Rows[0]["stateid"].ToString();
                    ViewBag.countryid = dsgetprofilepage.Tables[0].Rows[0]["country"].ToString();
                    // Unlike countrystudied, country goes through Convert.ToInt32, which throws on
                    // a DBNull or non-numeric value and so fails the whole action.
                    ViewBag.country = getcountryname(Convert.ToInt32(dsgetprofilepage.Tables[0].Rows[0]["country"]));




                    ViewBag.Nationality = dsgetprofilepage.Tables[0].Rows[0]["Nationality"].ToString();
                    ViewBag.ugpg = dsgetprofilepage.Tables[0].Rows[0]["ugpg"].ToString();

                    ViewBag.appno = dsgetprofilepage.Tables[0].Rows[0]["appno"].ToString();
                    ViewBag.appcat = dsgetprofilepage.Tables[0].Rows[0]["appcat"].ToString();
                    ViewBag.examcat = dsgetprofilepage.Tables[0].Rows[0]["examcat"].ToString();
                    ViewBag.examcity1 = dsgetprofilepage.Tables[0].Rows[0]["examcity1"].ToString();
                    ViewBag.examcity2 = dsgetprofilepage.Tables[0].Rows[0]["examcity2"].ToString();

                    // These two session values name the photo saved by the POST editapplication.
                    // appno must be numeric there.
                    Session["appno"] = dsgetprofilepage.Tables[0].Rows[0]["appno"].ToString();
                    Session["fname"] = dsgetprofilepage.Tables[0].Rows[0]["fname"].ToString();


                }
            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }
            return View();
        }
        [HttpPost]
        public ActionResult editapplication(string nation, string country, string state, string indiancity, string nricity, string sourcetext, string coachinginstitutetext, string othercoachinginstitutetext, string radapplicationmade, string jeescore, string tenthmarktype, string tenthyearofpassing, string tenthmarkfinal, string twyearofpassing, string twper, string twelvecollege, string twelfthappearing, string hiedcationunri, string nricountry, string twpcm, string pgyearofappearing, string pgpercentage, string caste, string domicile, string address1, string address2, string pincode, string address3, string cid, string nriaddress, string examcity1, string examcity2,string hdnfileupload)
        {
            string strsubmittedquery = "";
            try
            {
                // An empty or missing nation stops everything, and the response body is just
                // false.
                if (String.IsNullOrEmpty(nation) || String.IsNullOrEmpty(nation))
                {
                    strsubmittedquery = "false";

                }
                else
                {
                    string program1 = "";
                    string program2 = "";
                    string program3 = "";
                    string addressof = "";
                    // cid is a comma-separated list. A null cid throws here, and the outer catch
                    // returns the error script.
                    string[] arrprogram = cid.Split(',');

                    string category = "";
                    string examcategory = "";
                    // Up to three parts fill program1 to program3 in order. For example, cid 12,15
                    // gives program1 12, program2 15 and an empty program3. Four or more parts hit
                    // default and leave all three empty.
                    switch (arrprogram.Length.ToString())
                    {
                        case "1":
                            program1 = arrprogram[0].ToString();
                            break;


                        case "2":
                            program1 = arrprogram[0].ToString();
                            program2 = arrprogram[1].ToString();
                            break;

                        case "3":
                            program1 = arrprogram[0].ToString();
                            program2 = arrprogram[1].ToString();
                            program3 = arrprogram[2].ToString();
                            break;
                        default:
                            break;
                    }

                    // For nri, the posted caste and domicile are discarded and the first permanent
                    // address line comes from nriaddress. For indian, it comes from address1. Any
                    // other nation leaves that line empty.
                    if (nation == "nri")
                    {
                        caste = "";
                        domicile = "";
                        addressof = nriaddress;
                    }
                    else if (nation == "indian")
                    {
                        addressof = address1;
                    }


                    // An indian applicant choosing exam gets appcat Exam and an empty examcat. Any
                    // other choice gives Non Exam, with the chosen value stored as examcat. nri
                    // and any other nation get both empty.
                    if (nation == "indian")
                    {
                        if (radapplicationmade == "exam")
                        {
                            category = "Exam";
                            examcategory = "";
                        }
                        else
                        {
                            category = "Non Exam";
                            examcategory = radapplicationmade;
                        }


                    }
                    else if (nation == "nri")
                    {
                        category = "";
                        examcategory = "";
                    }



                    // Without a usable upload, the image name from the hidden field is written
                    // back unchanged.
                    string filename = hdnfileupload;
                    string filepath = "";
                    string uploadpath = "";

                    try
                    {

                        // Limit in bytes, compared with ContentLength. For example, a 60000-byte
                        // file is over it.
                        var fileSize = 50000;
                        var files = Request.Files;
                        // Each posted file is handled in turn, so with several files the last one
                        // saved decides filename.
                        for (var i = 0; i < files.Count; i++)
                        {
                            var file = files[i];
                            if (file != null && file.ContentLength > 0)
                            {
                                filepath = System.IO.Path.GetFileName(file.FileName);
                                filepath = filepath.Replace("'", "`");
                                filepath = filepath.Replace(" ", string.Empty);
                                uploadpath = Server.MapPath("~/profileimages/");
                                var extension = System.IO.Path.GetExtension(file.FileName).ToLower();
                                // The saved name is appno, an underscore, fname, then the
                                // lower-cased extension; for example, appno 1045 with fname A and
                                // .JPG gives 1045_A.jpg. Convert.ToInt32 turns a null appno into 0
                                // and throws on non-numeric text, which the catch below turns into
                                // a redirect.
                                if (Session["appno"] != null || Session["fname"] != null)
                                {
                                    filename = Convert.ToInt32(Session["appno"]) + "_" + Convert.ToString(Session["fname"]) + extension;
                                }
                                else
                                {
                                    // The tick-based name is used only when both session values
                                    // are missing.
                                    filename = "temp_" + DateTime.Now.Ticks + extension;
                                }
                                var path = System.IO.Path.Combine(new string[]
                     {
                   Server.MapPath("~/profileimages/" + filename)
                     });


                                // An oversized file sets TempData uploadphoto for the next request
                                // and redirects back to the form, with the student id encrypted
                                // for the query string. No row is updated.
                                if (file.ContentLength <= fileSize)
                                {
                                    // If the profileimages folder is missing, nothing is saved,
                                    // yet filename already holds the new name and is still written
                                    // to uploadimg.
                                    if (System.IO.Directory.Exists(uploadpath))
                                    {
                                        // Only png, jpg and jpeg are saved. Any other extension
                                        // sets TempData uploadphotosize and returns the view
                                        // directly, without a database update.
                                        if (extension == ".png" || extension == ".jpg" || extension == ".jpeg")
                                        {
                                            file.SaveAs(path);
                                        }
                                        else
                                        {
                                            TempData["uploadphotosize"] = true;
                                            return View();
                                        }
                                    }
                                }
                                else
                                {
                                    TempData["uploadphoto"] = true;
                                    return Redirect("/Application/editapplication?student_id=" + cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()));
                                }

                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while handling the upload redirects back to the form
                        // without updating the row.
                        return Redirect("/Application/editapplication?student_id=" + cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()));
                    }

                    // If the session has expired, no update runs and strsubmittedquery is still
                    // empty, so the response body is empty.
                    if (Session["student_id"] != null && Session["isauth"] != null)
                    {
                        string strinsert = "";
                        strinsert = "update student_online set ";
                        // Each value passes through sqlsafe before it is embedded in a quoted
                        // literal. studid is embedded as an int.
                        strinsert = strinsert + " nationality = '" + sqlsafe(nation) + "'";
                        strinsert = strinsert + ", Cstate= '" + sqlsafe(state) + "'";
                        strinsert = strinsert + ", Ccity= '" + sqlsafe(indiancity) + "'";
                        strinsert = strinsert + ", enquirysourse= '" + sqlsafe(sourcetext) + "'";
                        strinsert = strinsert + ", coaching= '" + sqlsafe(coachinginstitutetext) + "'";
                        strinsert = strinsert + ", othercoaching= '" + sqlsafe(othercoachinginstitutetext) + "'";
                        strinsert = strinsert + ", tenpassyear= '" + sqlsafe(tenthyearofpassing) + "'";
                        strinsert = strinsert + ", tenmarks= '" + sqlsafe(tenthmarkfinal) + "'";
                        strinsert = strinsert + ", twelvepassyear= '" + sqlsafe(twyearofpassing) + "'";
                        strinsert = strinsert + ", twelvemarks= '" + sqlsafe(twper) + "'";
                        strinsert = strinsert + ", twelveotherstram= '" + sqlsafe(twpcm) + "'";
                        strinsert = strinsert + ", grdpassyear= '" + sqlsafe(pgyearofappearing) + "'";
                        strinsert = strinsert + ", grdmarks= '" + sqlsafe(pgpercentage) + "'";
                        strinsert = strinsert + ", grdstram= '" + sqlsafe(hiedcationunri) + "'";
                        strinsert = strinsert + ", twelvecollege='" + sqlsafe(twelvecollege) + "'";
                        strinsert = strinsert + ", program1= '" + sqlsafe(program1) + "'";
                        strinsert = strinsert + ", program2= '" + sqlsafe(program2) + "'";
                        strinsert = strinsert + ", program3= '" + sqlsafe(program3) + "'";
                        strinsert = strinsert + ", category= '" + sqlsafe(caste) + "'";
                        strinsert = strinsert + ", domicle= '" + sqlsafe(domicile) + "'";
                        strinsert = strinsert + ", address_permanent1= '" + sqlsafe(addressof) + "'";
                        strinsert = strinsert + ", address_permanent2= '" + sqlsafe(address2) + "'";
                        strinsert = strinsert + ", address_permanent3= '" + sqlsafe(address3) + "'";
                        strinsert = strinsert + ", address_current2= '" + sqlsafe(nricity) + "'";
                        strinsert = strinsert + ", Ppincode= '" + sqlsafe(pincode) + "'";
                        strinsert = strinsert + ", Ccountry= '" + sqlsafe(country) + "'";
                        strinsert = strinsert + ", Pcountry= '" + sqlsafe(nricountry) + "'";
                        strinsert = strinsert + ", appcat= '" + sqlsafe(category) + "'";
                        strinsert = strinsert + ", examcat= '" + sqlsafe(examcategory) + "'";
                        strinsert = strinsert + ", score= '" + sqlsafe(jeescore) + "'";
                        strinsert = strinsert + ", examcity= '" + sqlsafe(examcity1) + "'";
                        strinsert = strinsert + ", examcity2= '" + sqlsafe(examcity2) + "'";
                        strinsert = strinsert + ", uploadimg= '" + sqlsafe(filename) + "'";
                        strinsert = strinsert + " where studid = '" + Convert.ToInt32(Session["student_id"]) + "'";
                        strsubmittedquery = strinsert;
                        DataSet dsinsapplication = dbu.executeQuery(strinsert);

                        strsubmittedquery = "true";
                        // A non-null DataSet counts as success. The success script reloads the
                        // form with area=update, and the failure script reloads it with view=s.
                        if (dsinsapplication != null)
                        {
                            strsubmittedquery = "<script>alert('updated successfully');window.location.href='/Application/editapplication?area=update'</script>";
                        }
                        else
                        {
                            strsubmittedquery = "<script>alert('error');window.location.href='/Application/editapplication?view=s'</script>";
                        }
                    }
                }
            }

            catch (Exception)
            {
                // Any other exception, such as a null cid, produces the same error script.
                strsubmittedquery = "<script>alert('error');window.location.href='/Application/editapplication?view=s'</script>";
            }




            // The body is returned as plain content, so the browser runs the script in place of a
            // page.
            return Content(strsubmittedquery);
        }
        [HttpPost]
        public ActionResult testappl(string typeofnation)
        {
            string strsubmittedquery = typeofnation;

            string strinsert = "update student_online set ";
            strinsert = strinsert + " nationality = '" + typeofnation + "'";
            strinsert = strinsert + " where studid = '" + Convert.ToInt32(Session["student_id"]) + "'";
            return Json(strsubmittedquery, JsonRequestBehavior.AllowGet);

        }
        /// <summary>
        /// Takes form values under names different from the POST editapplication and builds an
        /// update statement for the session student, then returns that SQL text as JSON instead of
        /// executing it. An empty typeofnation returns false, a missing session returns
        /// false-idnotfound, and an exception returns err: followed by the exception text.
        /// </summary>
        public ActionResult updateeditapplication(string typeofnation,string country,string state,string indiancity,string nricity,string source,string coachinginstitute,string othercoachinginstitute,string applicationmade,string jeescore,string tenthmarktype,string tenthyearofpassing,string tenthmarkper , string twyearofpassing, string twper , string twsclclg , string twelfthappearing , string nriedu , string nricountry,string twelvpcmpercentage,string pgappearing,string pgyearofappearing,string pgpercentage, string caste, string domicile , string address1,string address2,string pincode,string address3,string cid,string nriaddress,string examcity1,string examcity2)
        {
            string strsubmittedquery = "";
            try
            {
                if (String.IsNullOrEmpty(typeofnation) || String.IsNullOrEmpty(typeofnation))
                {
                    strsubmittedquery = "false";

                }
                else
                {
                    string program1 = "";
                    string program2 = "";
                    string program3 = "";
                    string addressof = "";
                    // Splitting follows the POST editapplication: up to three parts fill the
                    // programs, and four or more leave all of them empty. A null cid throws and
                    // reaches the catch below.
                    string[] arrprogram = cid.Split(',');
                   

                    switch (arrprogram.Length.ToString())
                    {
                        case "1":
                            program1 = arrprogram[0].ToString();
                            break;

                        case "2":
                            program1 = arrprogram[0].ToString();
                            program2 = arrprogram[1].ToString();
                            break;

                        case "3":
                            program1 = arrprogram[0].ToString();
                            program2 = arrprogram[1].ToString();
                            program3 = arrprogram[2].ToString();
                            break;
                        default:
                            break;
                    }
                    
                    // As in the POST editapplication, nri clears caste and domicile and takes the
                    // address from nriaddress, while indian takes it from address1.
                    if (typeofnation == "nri")
                    {
                        caste = "";
                        domicile = "";
                        addressof = nriaddress;
                    }
                    else if (typeofnation == "indian")
                    {
                        addressof = address1;
                    }
                    



                    if (Session["student_id"] != null && Session["isauth"] != null)
                    {
                        string strinsert = "";
                        strinsert = "update student_online set ";
                        strinsert = strinsert + " nationality = '" + typeofnation + "'";
                        strinsert = strinsert + ", Cstate= '" + state + "'";
                        strinsert = strinsert + ", Ccity= '" + indiancity + "'";
                        strinsert = strinsert + ", enquirysourse= '" + source + "'";
                        strinsert = strinsert + ", coaching= '" + coachinginstitute + "'";
                        strinsert = strinsert + ", othercoaching= '" + othercoachinginstitute + "'";
                        strinsert = strinsert + ", tenpassyear= '" + tenthyearofpassing + "'";
                        strinsert = strinsert + ", tenmarks= '" + tenthmarkper + "'";
                        strinsert = strinsert + ", twelvepassyear= '" + twyearofpassing + "'";
                        strinsert = strinsert + ", twelvemarks= '" + twper + "'";
                        strinsert = strinsert + ", twelveotherstram= '" + twelvpcmpercentage + "'";
                        strinsert = strinsert + ", grdpassyear= '" + pgyearofappearing + "'";
                        strinsert = strinsert + ", grdmarks= '" + pgpercentage + "'";
                        strinsert = strinsert + ", grdstram= '" + nriedu + "'";
                        strinsert = strinsert + ", twelvecollege='" + twsclclg + "'";
                        strinsert = strinsert + ", program1= '" + program1 + "'";
                        strinsert = strinsert + ", program2= '" + program2 + "'";
                        strinsert = strinsert + ", program3= '" + program3 + "'";
                        strinsert = strinsert + ", category= '" + caste + "'";
                        strinsert = strinsert + ", domicle= '" + domicile + "'";
                        strinsert = strinsert + ", address_permanent1= '" + addressof + "'";
                        strinsert = strinsert + ", address_permanent2= '" + address2 + "'";
                        strinsert = strinsert + ", address_permanent3= '" + address3 + "'";
                        strinsert = strinsert + ", address_current2= '" + nricity + "'";
                        strinsert = strinsert + ", Ppincode= '" + pincode + "'";
                        strinsert = strinsert + ", Ccountry= '" + country + "'";
                        strinsert = strinsert + ", Pcountry= '" + nricountry + "'";
                        // Here appcat takes applicationmade as it was posted, with no Exam or Non
                        // Exam mapping and no examcat column.
                        strinsert = strinsert + ", appcat= '" + applicationmade + "'";
                        strinsert = strinsert + ", score= '" + jeescore + "'";
                        strinsert = strinsert + ", examcity= '" + examcity1 + "'";
                        strinsert = strinsert + ", examcity2= '" + examcity2 + "'";
                        strinsert = strinsert + " where studid = '" + Convert.ToInt32(Session["student_id"]) + "'";
                        strsubmittedquery = strinsert;
                    }
                    else
                    {
                        strsubmittedquery = "false-idnotfound";
                    }

                }
            }

            catch (Exception ex)
            {
                strsubmittedquery = "err:" + ex.ToString();
            }




            // AllowGet lets this action answer GET requests with JSON as well as POST.
            return Json(strsubmittedquery, JsonRequestBehavior.AllowGet);
        }
        //used for print the confirmation slip page
        public ActionResult printApplication(string student_id)
        {
            // An empty id goes straight to login.
            if (string.IsNullOrEmpty(student_id))
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }
            // DecryptForQueryString reverses the EncryptForQueryString links built in
            // editapplication. The result must parse as an integer, or Convert.ToInt32 below
            // throws and nothing here catches it.
            student_id = cr.DecryptForQueryString(student_id);
            string strgetprofileinfdata = "";
            // The student is chosen by the decrypted query-string id rather than the session.
            // fullname joins the first, middle and last names with spaces; with SQL Server's
            // default null handling, one NULL part makes the whole value NULL, which ToString
            // renders as empty text.
            strgetprofileinfdata = "select s.uploadimg,s.appcat,s.amount,s.transactionNo,s.paymentdate,s.program1,s.program2,s.program3,co.C_NAME,s.twelvepassyear,s.address_permanent1,s.address_permanent2,s.address_permanent3,s.address_current2,s.Ppincode,s.Pcountry as countrystudied,s.Ccountry as country, CONVERT(VARCHAR(10), s.dob, 103) as dob ,s.courseid,sm.STATENAME,cm.cityname,s.appno,s.fname +' '+ s.mname +' '+ s.lname as fullname ,s.email,s.mobile,s.courseid,s.Nationality,s.studid,s.Applying_year from  student_online s  left join STBL_STATE sm on  sm.stid=s.Cstate left join STBL_CITY cm  on cm.city_id=s.Ccity join STBL_COURSE co on co.C_ID=s.courseid where s.studid='" + Convert.ToInt32(student_id) + "'";
            DataSet dsgetprofilepage = dbu.executeQuery(strgetprofileinfdata);
            // When no row matches, this action redirects to login, whereas printform shows an
            // empty view in that case.
            if (dsgetprofilepage != null && dsgetprofilepage.Tables[0].Rows.Count > 0)
            {
                ViewBag.fname = dsgetprofilepage.Tables[0].Rows[0]["fullname"].ToString();
                ViewBag.email = dsgetprofilepage.Tables[0].Rows[0]["email"].ToString();

                ViewBag.phone = dsgetprofilepage.Tables[0].Rows[0]["mobile"].ToString();
                ViewBag.dob = dsgetprofilepage.Tables[0].Rows[0]["dob"].ToString();


                ViewBag.address1 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent1"].ToString();
                ViewBag.address2 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent2"].ToString();
                ViewBag.address3 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent3"].ToString();
                ViewBag.nricity = dsgetprofilepage.Tables[0].Rows[0]["address_current2"].ToString();
                ViewBag.pincode = dsgetprofilepage.Tables[0].Rows[0]["Ppincode"].ToString();
                ViewBag.state = dsgetprofilepage.Tables[0].Rows[0]["STATENAME"].ToString();
                ViewBag.city = dsgetprofilepage.Tables[0].Rows[0]["cityname"].ToString();
                 // Convert.ToInt32 throws on a DBNull or non-numeric country, which fails the
                 // page.
                 ViewBag.country = getcountryname(Convert.ToInt32(dsgetprofilepage.Tables[0].Rows[0]["country"]));
                ViewBag.Nationality = dsgetprofilepage.Tables[0].Rows[0]["Nationality"].ToString();


                ViewBag.coursename = dsgetprofilepage.Tables[0].Rows[0]["C_NAME"].ToString();

                ViewBag.program1 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program1"].ToString());
                ViewBag.program2 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program2"].ToString());
                ViewBag.program3 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program3"].ToString());
                ViewBag.transactionNo = dsgetprofilepage.Tables[0].Rows[0]["transactionNo"].ToString();
                ViewBag.paymentdate = dsgetprofilepage.Tables[0].Rows[0]["paymentdate"].ToString();
                ViewBag.amount = dsgetprofilepage.Tables[0].Rows[0]["amount"].ToString();


                ViewBag.appno = dsgetprofilepage.Tables[0].Rows[0]["appno"].ToString();
                ViewBag.appcat = dsgetprofilepage.Tables[0].Rows[0]["appcat"].ToString();

                ViewBag.uploadimg = dsgetprofilepage.Tables[0].Rows[0]["uploadimg"].ToString();
                ViewBag.ApplyYear = dsgetprofilepage.Tables[0].Rows[0]["Applying_year"].ToString();
                
                return View();
            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }

        }
        /// <summary>
        /// Loads the same slip data as printApplication but keys it by the session student. It
        /// returns the view even when no row is found.
        /// </summary>
        public ActionResult printform()
        {
            if (Session["student_id"] != null && Session["isauth"] != null)
            {
                string strgetprofileinfdata = "";
                strgetprofileinfdata = "select s.uploadimg,s.appcat,s.amount,s.transactionNo,s.paymentdate,s.program1,s.program2,s.program3,co.C_NAME,s.twelvepassyear,s.address_permanent1,s.address_permanent2,s.address_permanent3,s.address_current2,s.Ppincode,s.Pcountry as countrystudied,s.Ccountry as country, CONVERT(VARCHAR(10), s.dob, 103) as dob ,s.courseid,sm.STATENAME,cm.cityname,s.appno,s.fname +' '+ s.mname +' '+ s.lname as fullname ,s.email,s.mobile,s.courseid,s.Nationality,s.studid,s.Applying_year from  student_online s  left join STBL_STATE sm on  sm.stid=s.Cstate left join STBL_CITY cm  on cm.city_id=s.Ccity join STBL_COURSE co on co.C_ID=s.courseid where s.studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                DataSet dsgetprofilepage = dbu.executeQuery(strgetprofileinfdata);
                if (dsgetprofilepage != null && dsgetprofilepage.Tables[0].Rows.Count > 0)
                {
                    ViewBag.fname = dsgetprofilepage.Tables[0].Rows[0]["fullname"].ToString();
                    ViewBag.email = dsgetprofilepage.Tables[0].Rows[0]["email"].ToString();
                    
                    ViewBag.phone = dsgetprofilepage.Tables[0].Rows[0]["mobile"].ToString();
                    ViewBag.dob = dsgetprofilepage.Tables[0].Rows[0]["dob"].ToString();


                    ViewBag.address1 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent1"].ToString();
                    ViewBag.address2 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent2"].ToString();
                    ViewBag.address3 = dsgetprofilepage.Tables[0].Rows[0]["address_permanent3"].ToString();
                    ViewBag.nricity = dsgetprofilepage.Tables[0].Rows[0]["address_current2"].ToString();
                    ViewBag.pincode = dsgetprofilepage.Tables[0].Rows[0]["Ppincode"].ToString();
                    ViewBag.state = dsgetprofilepage.Tables[0].Rows[0]["STATENAME"].ToString();
                    ViewBag.city = dsgetprofilepage.Tables[0].Rows[0]["cityname"].ToString();
                    ViewBag.country = getcountryname(Convert.ToInt32(dsgetprofilepage.Tables[0].Rows[0]["country"]));
                    ViewBag.Nationality = dsgetprofilepage.Tables[0].Rows[0]["Nationality"].ToString();
                    ViewBag.coursename = dsgetprofilepage.Tables[0].Rows[0]["C_NAME"].ToString();
                    
                    ViewBag.program1 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program1"].ToString());
                    ViewBag.program2 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program2"].ToString());
                    ViewBag.program3 = getprogramname(dsgetprofilepage.Tables[0].Rows[0]["program3"].ToString());
                    ViewBag.transactionNo = dsgetprofilepage.Tables[0].Rows[0]["transactionNo"].ToString();
                    ViewBag.paymentdate = dsgetprofilepage.Tables[0].Rows[0]["paymentdate"].ToString();
                    ViewBag.amount = dsgetprofilepage.Tables[0].Rows[0]["amount"].ToString();


                    ViewBag.appno = dsgetprofilepage.Tables[0].Rows[0]["appno"].ToString();
                    ViewBag.appcat = dsgetprofilepage.Tables[0].Rows[0]["appcat"].ToString();

                    ViewBag.uploadimg = dsgetprofilepage.Tables[0].Rows[0]["uploadimg"].ToString();
                    ViewBag.ApplyYear = dsgetprofilepage.Tables[0].Rows[0]["Applying_year"].ToString();
                }
            }
            else
            {
                return RedirectToAction("Index", "Login", new { area = "user" });
            }
            return View();
        }
        /// <summary>
        /// Maps a source name to its enqsrcid among rows with status 1. If no row matches, it
        /// returns an empty string; if several match, the first row returned wins.
        /// </summary>
        public string getsourseid(string sourcename)
        {
            string sourcenameid = "";
            string strqquallification = "select enqsrcid,enquirysource from STBL_ENQUIRYSOURCE where enquirysource='" + sqlsafe(sourcename) + "' and status=1";
            DataSet cquallification = dbu.executeQuery(strqquallification);
            if (cquallification != null && cquallification.Tables[0].Rows.Count > 0)
            {
                sourcenameid = cquallification.Tables[0].Rows[0]["enqsrcid"].ToString();
            }
            else
            {
                sourcenameid = "";
            }
            return sourcenameid;
        }
        /// <summary>
        /// Uses the same pattern as getsourseid against stbl_coaching_2019 by name. It returns the
        /// id column of the first active match, or an empty string.
        /// </summary>
        public string getcoachingid(string coachingname)
        {
            string coachingid = "";
            string strqquallification = "select * from stbl_coaching_2019 where name = '" + sqlsafe(coachingname) + "' and status = 1";

            DataSet cquallification = dbu.executeQuery(strqquallification);
            if (cquallification != null && cquallification.Tables[0].Rows.Count > 0)
            {
                coachingid = cquallification.Tables[0].Rows[0]["id"].ToString();

            }
            else
            {
                coachingid = "";
            }
            return coachingid;
        }
        /// <summary>
        /// Looks up countryname where Countrycode equals the number written as quoted text. If no
        /// row matches, it returns an empty string.
        /// </summary>
        public string getcountryname(int countryid)
        {
            string countryname = "";
            string strqquallification = "select countryname from  country where Countrycode='" + countryid + "'";
            DataSet cquallification = dbu.executeQuery(strqquallification);
            if (cquallification != null && cquallification.Tables[0].Rows.Count > 0)
            {
                countryname = cquallification.Tables[0].Rows[0]["countryname"].ToString();
            }
            else
            {
                countryname = "";
            }
            return countryname;
        }
        /// <summary>
        /// Maps a CS_ID to cs_name, or to an empty string when nothing matches. The slip and edit
        /// pages call it once for each of program1 to program3, so each page load costs three
        /// queries.
        /// </summary>
        public string getprogramname(string pgm)
        {
            string pgmname = "";
            string strqquallification = "select cs_name from  STBL_COURSESTREAM where CS_ID='" + sqlsafe(pgm) + "'";
            DataSet cquallification = dbu.executeQuery(strqquallification);
            if (cquallification != null && cquallification.Tables[0].Rows.Count > 0)
            {
                pgmname = cquallification.Tables[0].Rows[0]["cs_name"].ToString();
            }
            else
            {
                pgmname = "";
            }
            return pgmname;
        }
        /// <summary>
        /// Fills a Mailer as HTML and sends it. It returns the send result or, if anything throws,
        /// the exception text, so callers must inspect the string rather than catch. cc is set only
        /// when it differs from the empty string, and a fixed bcc address is always added.
        /// </summary>
        public string mail_common(string fromname, string fromaddress, string body, string email, string subject, string cc)
        {
            Mailer obj = new Mailer();
            string emailstatus = "";
            try
            {
                obj.is_html = true;
                obj.fromname = fromname;
                obj.fromaddress = fromaddress;
                obj.body = body;
                obj.toaddress = email;
                obj.subject = subject;
                if (cc != "")
                {
                    obj.cc = cc;
                }
                obj.bcc = "copies@mailhost.example";
                emailstatus = obj.send();
            }
            catch (Exception ex)
            {
                emailstatus = ex.ToString();
            }
            return emailstatus;
        }
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; for example,
        /// it's becomes it''s. Null becomes an empty string, and all other characters pass through
        /// unchanged.
        /// </summary>
        private static string sqlsafe(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

    }
}
