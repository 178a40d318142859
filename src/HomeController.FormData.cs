/*
 * Serves the online application form with AJAX endpoints and a few pages. Dropdown actions return
 * raw HTML option fragments, and the duplicate checks return a row count from student_online as
 * plain text. generateotp makes a four-digit code, sends it by SMS gateway and by email, and keeps
 * it in Session["userotp"] for a later check. thankyou reads Session["student_id"] and renders
 * only when the application's complete_stage is 4. Queries are built as strings and run through
 * dbu.executeQuery, and user-supplied text passes through u.SqlFriendly first.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data;
using System.Data.SqlClient;
using paytm;
using System.Net;
using System.IO;
using System.Text;
using System.Net.Mail;
using System.Security.Cryptography;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Returns option tags for the school-country dropdown. The SQL and the extra options
        /// depend on two flags. type "indian" without "nri" gives only country 111. nritype "nri"
        /// without "indian" gives every active country, between a "0" placeholder and an "Other"
        /// option. Any other pairing, such as both flags set or neither, also falls back to country
        /// 111 with no placeholder.
        /// </summary>
        public ActionResult bindallcountry(string type, string nritype)
        {
            DataSet ds1 = new DataSet();
            string str = "";
            string sql = "";
            if (type == "indian" && nritype != "nri")
            {
                sql = "select Countrycode,countryname from country where Countrycode=111 and status=1";
            }
            else if (nritype == "nri" && type != "indian")
            {
                sql = "select Countrycode,countryname from country where status=1";
            }
            else
            {
                sql = "select Countrycode,countryname from country where Countrycode=111 and status=1";
            }
            ds1 = dbu.executeQuery(sql);
            // The null check comes before Tables[0] is read, so a non-null DataSet is assumed to
            // hold a table. No rows, or a null result, returns an empty string.
            if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
            {
                if (nritype == "nri" && type != "indian")
                {
                    // The placeholder and the trailing "Other" option use the same condition as
                    // the query that lists all countries. Only that multi-country list gets them.
                    str += "<option Value='0' >Select School Country*</option> ";
                }
                for (int i = 0; i < ds1.Tables[0].Rows.Count; i++)
                {
                    str += "<option Value='" + ds1.Tables[0].Rows[i]["Countrycode"].ToString() + "' >" + ds1.Tables[0].Rows[i]["countryname"].ToString() + "</option> ";
                    
                }
                if (nritype == "nri" && type != "indian")
                {
                    str += "<option Value='Other' >Other</option> ";
                }
            }
            return Content(str);
           
        }

        /// <summary>
        /// Replies with the number of student_online rows that have this email, as text. It is "0"
        /// when none match or the query returns null, so the client only has to test for "0".
        /// </summary>
        public ActionResult checkdataexistsemail(string strval)
        {
            DataSet ds = new DataSet();
            string str = "0";
            string sql0 = "select * from student_online where email = '" + u.SqlFriendly(strval) + "'";
            ds = dbu.executeQuery(sql0);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                str = ds.Tables[0].Rows.Count.ToString();
            }
            return Content(str);
        }

        /// <summary>
        /// Same contract as the email check, matched on the mobile column.
        /// </summary>
        public ActionResult checkdataexistsmobile(string strval)
        {
            DataSet ds = new DataSet();
            string str = "0";
            string sql = "select * from student_online where mobile='" + u.SqlFriendly(strval) + "'";
            ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                str = ds.Tables[0].Rows.Count.ToString();
            }
            return Content(str);
        }

        /// <summary>
        /// "no" builds a placeholder, then 17 past years counted back from the current year. For
        /// example, in 2024 the loop runs i = 1..17 and gives 2023 down to 2007. "yes" gives a
        /// fixed preselected 2023. Any other value gives the placeholder alone.
        /// </summary>
        public ActionResult bindyear(string type)
        {
            string str = "";
            if (type == "no")
            {
                str += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 1; i < 18; i++)
                {
                    str += "<option Value='" + DateTime.Now.AddYears(-i).Year.ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
                }
            }
            else if (type == "yes")
            {
                str += "<option Value='0'>Select Year *</option> ";
                str += "<option Value='2023' selected >2023</option> ";
            }
            else
            {
                str += "<option Value='0' selected >Select Year *</option> ";
            }
            return Content(str);
        }

        /// <summary>
        /// yourloop measures the distance from minyear to the fixed year 2022 and drives every loop
        /// below. For example, minyear 2018 gives yourloop 4.
        /// </summary>
        public ActionResult bindyearnew(string type, int minyear)
        {
            string str = "";
            int yourloop = 2022 - minyear;

            // For "tenth", minyear 2020 and 2016 get hard-coded descending lists ending at 2011
            // and 1984. Any other minyear counts back from the current year, i running from
            // yourloop to 29. For example, minyear 2010 gives yourloop 12, which in 2024 yields
            // 2012 down to 1995. A minyear above 2022 makes i start negative, so years after the
            // current one appear.
            if (type == "tenth")
            {
                str += "<option Value='0' selected >Select Year *</option> ";
                if (minyear == 2020)
                {
                    str += "<option value = '2020' >2020 </option>";
                    str += "<option value = '2019' >2019 </option>";
                    str += "<option value = '2018' >2018 </option>";
                    str += "<option value = '2017' >2017 </option>";
                    str += "<option value = '2016' >2016 </option>";
                    str += "<option value = '2015' >2015 </option>";
                    str += "<option value = '2014' >2014 </option>";
                    str += "<option value = '2013' >2013 </option>";
                    str += "<option value = '2012' >2012 </option>";
                    str += "<option value = '2011' >2011 </option>";
                }
                else if (minyear == 2016)
                {
                    str += "<option value = '2020' >2020 </option>";
                    str += "<option value = '2019' >2019 </option>";
                    str += "<option value = '2018' >2018 </option>";
                    str += "<option value = '2017' >2017 </option>";
                    str += "<option value = '2016' >2016 </option>";
                    str += "<option value = '2015' >2015 </option>";
                    str += "<option value = '2014' >2014 </option>";
                    str += "<option value = '2013' >2013 </option>";
                    str += "<option value = '2012' >2012 </option>";
                    str += "<option value = '2011' >2011 </option>";
                    str += "<option value = '2010' >2010 </option>";
                    str += "<option value = '2009' >2009 </option>";
                    str += "<option value = '2008' >2008 </option>";
                    str += "<option value = '2007' >2007 </option>";
                    str += "<option value = '2006' >2006 </option>";
                    str += "<option value = '2005' >2005 </option>";
                    str += "<option value = '2004' >2004 </option>";
                    str += "<option value = '2003' >2003 </option>";
                    str += "<option value = '2002' >2002 </option>";
                    str += "<option value = '2001' >2001 </option>";
                    str += "<option value = '2000' >2000 </option>";
                    str += "<option value = '1999' >1999 </option>";
                    str += "<option value = '1998' >1998 </option>";
                    str += "<option value = '1997' >1997 </option>";
                    str += "<option value = '1996' >1996 </option>";
                    str += "<option value = '1995' >1995 </option>";
                    str += "<option value = '1994' >1994 </option>";
                    str += "<option value = '1993' >1993 </option>";
                    str += "<option value = '1992' >1992 </option>";
                    str += "<option value = '1991' >1991 </option>";
                    str += "<option value = '1990' >1990 </option>";
                    str += "<option value = '1989' >1989 </option>";
                    str += "<option value = '1988' >1988 </option>";
                    str += "<option value = '1987' >1987 </option>";
                    str += "<option value = '1986' >1986 </option>";
                    str += "<option value = '1985' >1985 </option>";
                    str += "<option value = '1984' >1984 </option>";
                }
                else
                {
                    // The loop bound is fixed at 30, so the oldest year offered is 29 years back
                    // from the current year, whatever minyear is.
                    for (int i = yourloop; i < 30; i++)
                    {
                        str += "<option Value='" + DateTime.Now.AddYears(-i).Year.ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
                    }
                }
            }
            else if (type == "no")
            {
                str += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < yourloop; i++)
                {
                    str += "<option Value='" + (minyear + i).ToString() + "' >" + (minyear + i).ToString() + "</option> ";
                }
            }
            else if (type == "noapplyingug")
            {
                str += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < yourloop; i++)
                {
                    str += "<option Value='" + (minyear + i).ToString() + "' >" + (minyear + i).ToString() + "</option> ";
                }

            }
            else if (type == "noapplyingpg")
            {
                // Shortens the range for "noapplyingpg". For example, minyear 2015 gives yourloop
                // 7, cut to 5, which offers 2015 to 2019. minyear 2020 gives yourloop 2, which
                // becomes 1 and offers only 2020.
                if (yourloop > 3)
                {
                    yourloop = yourloop - 2;
                }
                else
                {
                    yourloop = 1;
                }
               
                str += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < yourloop; i++)
                {
                    str += "<option Value='" + (minyear + i).ToString() + "' >" + (minyear + i).ToString() + "</option> ";
                }

            }
            else if (type == "nopg")
            {
                str += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < yourloop; i++)
                {
                    str += "<option Value='" + (minyear + i).ToString() + "' >" + (minyear + i).ToString() + "</option> ";
                }
            }
            else if (type == "yes")
            {
                str += "<option Value='0'>Select Year *</option> ";
                str += "<option Value='2022' selected >2022</option> ";
            }
            else
            {
                // Unknown types get only a placeholder, whose text differs from the other
                // branches.
                str += "<option Value='0' selected >Select Year ss *</option> ";
            }
            return Content(str);
        }
       
        /// <summary>
        /// Always lists 18 years, from two years before the current year back to nineteen years
        /// before. For example, in 2024 it gives 2022 down to 2005.
        /// </summary>
        public ActionResult bindyear10()
        {
            string str = "";
            str += "<option Value='0' selected >Select Year *</option> ";

            for (int i = 2; i < 20; i++)
            {
                str += "<option Value='" + DateTime.Now.AddYears(-i).Year.ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
            }
            return Content(str);
        }


        /// <summary>
        /// Sends a one-time code by SMS and email and stores it in the session when either channel
        /// appears to succeed. It then logs the attempt and returns a status string as JSON.
        /// </summary>
        [HttpPost]
        public JsonResult generateotp(string phone, string emailTo)
        {
            string totalres = "", res_str = "";
            string message = "";
            try
            {
                string url2 = "";
                // Four random bytes form an unsigned integer. Taking it modulo 8999 gives 0..8998,
                // and adding 1000 gives 1000..9998, so the code always has four digits. For
                // example, 12345 % 8999 = 3346, which gives 4346.
                byte[] otpBytes = new byte[4];
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                {
                    rng.GetBytes(otpBytes);
                }
                string whole = (1000 + (int)(BitConverter.ToUInt32(otpBytes, 0) % 8999)).ToString();
                string msg = "Thank you for showing interest in OBLENIX Dehradun. Verify your mobile number using code " + whole + " and proceed further to complete your application form.";
                string to = phone;
                try
                {
                    // The gateway reply body becomes res_str. Any exception instead stores its
                    // text prefixed with "<ERROR>", and the check below treats that prefix as an
                    // SMS failure.
                    url2 = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&username=YOUR_USERNAME&password=YOUR_PASSWORD" + "&To=" + HttpUtility.UrlEncode(to) + "&Text=" + msg + "&time=&senderid=UPESEN";
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url2);
                    request.Method = "GET";
                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                    {
                        res_str = stream.ReadToEnd();
                    }
                }
                catch (Exception e2)
                {
                    res_str = "<ERROR>" + e2.ToString();
                }


                //For email

                try
                {
                    //send email
                    string setfrom_user = "OBLENIX";
                    string setfrom_email = "enrollments@college.example";
                    string subject = "OBLENIX | Application Form OTP";
                    string reply_to_email = "";
                    string body = msg;
                    string remarks = body;
                    // message becomes "success" whenever mail_common returns without throwing. The
                    // returned string is not consulted.
                    string result = mail_common(setfrom_user, setfrom_email, remarks, emailTo, subject, reply_to_email);
                    message = "success";
                }
                catch (Exception e2)
                {
                }

                // This decides what the user sees. If SMS succeeds, the OTP is stored whatever
                // happened to the email. If SMS fails but email succeeded, the OTP is still
                // stored. Only when both fail is Session["userotp"] blanked, the reply set to "otp
                // not send###0", the failure logged and an alert mailed.
                if (res_str.Contains("<ERROR>"))
                {
                    if (message == "success")
                    {
                        Session["userotp"] = whole;
                        totalres = "Enter OTP sent to your mobile number or Email ID";
                    }
                    else
                    {
                        Session["userotp"] = "";
                        totalres = "otp not send" + "###0";
                        // Convert.ToInt32 on a missing session value yields 0, so logging still
                        // works before a student id exists.
                        errorlog(totalres, "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                        //send email
                        string setfrom_user = "OBLENIX";
                        string setfrom_email = "enrollments@college.example";
                        string subject = "error otp";
                        string reply_to_email = "dev.support@vendor.example";
                        string eTo = "dev.alerts@vendor.example";
                        string result = mail_common(setfrom_user, setfrom_email, totalres, eTo, subject, reply_to_email);
                    }
                }
                else
                {
                    Session["userotp"] = whole;
                    totalres = "Enter OTP sent to your mobile number or Email ID";
                }

                // Every attempt is recorded, failures included, with the raw or error response
                // trimmed and escaped. name and email are left empty.
                string sql = "insert into tb_1001_sms_otp(otp_message,otp,name,email,mobile,response_message,visible,created_on)values('" + msg + "','" + whole + "','','','" + u.SqlFriendly(phone) + "','" + u.SqlFriendly(res_str.Trim()) + "',1,getdate())";
                dbu.executeQuery(sql);
            }
            catch (Exception exe)
            {
                totalres = exe.ToString();
                //log error
                errorlog(exe.ToString(), "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                //send email
                string setfrom_user = "OBLENIX";
                string setfrom_email = "enrollments@college.example";
                string subject = "error otp";
                string reply_to_email = "dev.support@vendor.example";
                string eTo = "dev.alerts@vendor.example";
                string result = mail_common(setfrom_user, setfrom_email, totalres, eTo, subject, reply_to_email);

            }
            // AllowGet lets the JSON serializer return a value even though the action is marked
            // HttpPost.
            return Json(totalres, JsonRequestBehavior.AllowGet);
        }

        
        /// <summary>
        /// Identifies the applicant from Session["student_id"], not from the parameter. A missing
        /// session value converts to 0 and normally matches no row, which leads to the Login
        /// redirect.
        /// </summary>
        public ActionResult thankyou(string student_id)
        {
            string query = "select s.appno,s.fname,sp.complete_stage,s.email,s.mobile,s.courseid,s.Nationality,s.studid from tb_student_application_support sp join student_online s on sp.student_id=s.studid " +
                           " where s.studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            DataSet ds = dbu.executeQuery(query);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // Stage 4 re-reads the applicant's details into session from the database row and
                // passes an encrypted studid to the view for the portal link. Any other stage
                // sends the user back to Apply with the encrypted session id.
                if (Convert.ToInt32(ds.Tables[0].Rows[0]["complete_stage"]) == 4)
                {
                    Session["stage"] = Convert.ToInt32(ds.Tables[0].Rows[0]["complete_stage"]);
                    Session["email"] = ds.Tables[0].Rows[0]["email"].ToString();
                    Session["phone"] = ds.Tables[0].Rows[0]["mobile"].ToString();
                    Session["courseid"] = ds.Tables[0].Rows[0]["courseid"].ToString();
                    Session["typeofnation"] = ds.Tables[0].Rows[0]["Nationality"].ToString();
                    Session["firstname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                    Session["student_id"] = ds.Tables[0].Rows[0]["studid"].ToString();
                    Session["appno"] = ds.Tables[0].Rows[0]["appno"].ToString();

                    ViewBag.ApplicantPortal = cr.EncryptForQueryString(ds.Tables[0].Rows[0]["studid"].ToString());
                }
                else
                {
                    return RedirectToAction("Apply", new { std = cr.EncryptForQueryString(Convert.ToString(Session["student_id"])) });
                }
            }
            else
            {
                return RedirectToAction("Index", "Login", new { code = "s3WSo" });
            }

            return View();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of text with SHA-512. The 64-byte digest is written as lowercase
        /// two-digit hex, so the result is always 128 characters.
        /// </summary>
        public string Generatehash512(string text)
        {
            byte[] message = Encoding.UTF8.GetBytes(text);
            UnicodeEncoding UE = new UnicodeEncoding();
            byte[] hashValue;
            string hex = "";
            using (SHA512Managed hashString = new SHA512Managed())
            {
                hashValue = hashString.ComputeHash(message);
            }
            foreach (byte x in hashValue)
            {
                hex += String.Format("{0:x2}", x);
            }
            return hex;
        }


        /// <summary>
        /// Renders the error view. msg is not passed to it.
        /// </summary>
        public ActionResult error(string msg)
        {
            return View();
        }

        /// <summary>
        /// Renders the static terms page.
        /// </summary>
        public ActionResult termsandconditions()
        {
            return View();
        }
    }
}
