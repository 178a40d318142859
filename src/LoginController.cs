/*
 * Handles student sign-in, password recovery and one-time-code delivery for an application portal.
 * The login POST checks credentials through a stored procedure, puts the student's name, id, fill
 * status, application number and stage into the session, then redirects by stage. Password
 * recovery and OTP generation read student_online, build a message and send it by e-mail through
 * mail_common and by SMS over an HTTP GET. The OTP is kept in Session["userotp"]. Failures in the
 * OTP path are written to an error table by errorlog and also mailed out through mail_common.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace bratalix.Controllers
{
    public class LoginController : Controller
    {
        /// <summary>
        /// These helpers are created with each controller instance and shared by every action
        /// below; objDBU runs stored procedures and raw query strings and returns DataSets.
        /// </summary>
        bratalix.Gutils.DBUtils objDBU = new bratalix.Gutils.DBUtils();
        bratalix.Gutils.Utils objUtil = new bratalix.Gutils.Utils();
        bratalix.Gutils.Crypt cr = new bratalix.Gutils.Crypt();
        bratalix.Gutils.Mailer ma = new bratalix.Gutils.Mailer();
        public ActionResult Index()
        {
            return View();
        }
        [HttpPost]
        public ActionResult Index(string email, string password)
        {
            string strQuery = "";
            string type = "";

            try
            {
                email = objUtil.SqlFriendly(email);
                // The password is escaped and then encrypted, so the procedure receives only the
                // encrypted form and matching depends on stored values being encrypted by the same
                // call.
                password = cr.Encrypt(objUtil.SqlFriendly(password));

                System.Data.SqlClient.SqlParameter[] p = new System.Data.SqlClient.SqlParameter[3];
                p[0] = new System.Data.SqlClient.SqlParameter("@email", System.Data.SqlDbType.VarChar);
                p[0].Value = email;
                p[1] = new System.Data.SqlClient.SqlParameter("@password", System.Data.SqlDbType.VarChar);
                p[1].Value = password;
                // This value is read after executeSP returns, and only its string form "1" counts
                // as success; any other value, including the initial 0, falls through to Invalid
                // Credentials.
                p[2] = new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int);
                p[2].Direction = System.Data.ParameterDirection.Output;
                p[2].Value = 0;

                System.Data.DataSet ds = objDBU.executeSP(true, "sp_login_check_app", p);
                if (p[2].Value.ToString() == "1")
                {
                    if (ds != null)
                    {
                        if (ds.Tables.Count > 0)
                        {
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                Session["firstname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                                Session["student_id"] = ds.Tables[0].Rows[0]["studid"].ToString();
                                Session["complate_status"] = ds.Tables[0].Rows[0]["fillstatus"].ToString();
                                Session["isauth"] = true;
                                Session["appno"] = ds.Tables[0].Rows[0]["appno"].ToString();
                                // The stage comes from a second table keyed by the same studid; if
                                // that table has no row, Rows[0] throws and the catch below
                                // returns the view without a message.
                                string getScreenNoQ =
                                    "select complete_stage from tb_student_application_support where student_id='" +
                                    ds.Tables[0].Rows[0]["studid"].ToString() + "'";
                                // The student id is encrypted here because it travels in the query
                                // string of the portal redirect below.
                                string sid = cr.EncryptForQueryString(ds.Tables[0].Rows[0]["studid"].ToString());
                                System.Data.DataSet dms = objDBU.executeQuery(getScreenNoQ);
                                Session["stage"] = dms.Tables[0].Rows[0]["complete_stage"].ToString();
                                type = dms.Tables[0].Rows[0]["complete_stage"].ToString();
                                // Stage "4" leaves the MVC routes for the portal landing page, and
                                // any other stage, including an empty one, resumes
                                // Application/Index with continueS=user.
                                if (type == "4")
                                {
                                    return Redirect("/portal/landing.aspx?stuId=" + sid);
                                }
                                else
                                {
                                    return RedirectToAction("Index", "Application",
                                        new { @continueS = "user" });
                                }

                            }
                        }
                    }
                }
                ViewBag.msglogin = "Invalid Credentials";
                return View();
            }
            catch (Exception)
            {
                // Any exception, including a failed stage lookup, returns the login view without
                // msglogin, so the page looks the same as on first load.
                return View();
            }
        }



        public ActionResult forgotpassword()
        {
            return View();
        }

        /// <summary>
        /// The single input is matched against both the email and mobile columns, so a student can
        /// recover with either one.
        /// </summary>
        [HttpPost]
        public ActionResult forgotpassword(string emailormobile)
        {
            string strQuery = "";
            if (string.IsNullOrEmpty(emailormobile))
            {
                ViewBag.msgforgot = "failure";
                return View();
            }
            else
            {
                string smsresp = "";
                string smssendSuccess = "";
                // Rows whose password is empty or null are excluded, and top 1 picks a single row
                // when the value matches more than one student.
                strQuery = "select top 1 password,email,fname,mobile from student_online where ([email]='" + objUtil.SqlFriendly(emailormobile) + "' or [mobile]='" + objUtil.SqlFriendly(emailormobile) + "') and password!='' and password is not null";
                System.Data.DataSet fdt = objDBU.executeQuery(strQuery);
                if (fdt != null && fdt.Tables[0].Rows.Count > 0)
                {
                    // The stored password is decrypted back to plain text and placed in one
                    // message body that is sent by both mail and SMS, <br/> tag included.
                    string pass = cr.Decrypt(fdt.Tables[0].Rows[0]["password"].ToString());
                    string fname = fdt.Tables[0].Rows[0]["fname"].ToString();
                    string smsbody = "Dear " + fname + ", <br/> your  password is " + pass + "";
                    string mob = fdt.Tables[0].Rows[0]["mobile"].ToString();
                    string email = fdt.Tables[0].Rows[0]["email"].ToString();
                    #region mail
                    try
                    {
                        // Mail is attempted only when the matched row has an email; any exception
                        // is written into the response ahead of the rendered view.
                        if (fdt.Tables[0].Rows[0]["email"].ToString() != "")
                        {

                            string body1 = "";
                            body1 = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                            body1 += "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://admission-portal.example/img/application/oblenix%20logo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                            body1 = body1 + "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + smsbody + "<br/></td></tr><br/><br/><br/><br/>";
                            body1 += "</table>";
                            string fromaddress = "enrollments@university.example";
                            string subject = "OBLENIX | Forgot password";
                            string dd = mail_common("OBLENIX | Forgot Password", fromaddress, body1, email, subject, "");

                        }
                    }
                    catch (Exception se)
                    {
                        Response.Write(se.ToString());

                    } 
                    #endregion

                    #region sms
                    try
                    {
                        if (mob != "")
                        {
                            smssendSuccess = sms_common(smsbody, mob);
                        }
                    }
                    catch (Exception)
                    {

                    }
                    #endregion

                    // "success" is shown whenever a student row was found, whatever the mail or
                    // SMS calls returned.
                    ViewBag.msgforgot = "success";
                    return View();
                }
                else
                {
                    ViewBag.msgforgot = "failure";
                    return View();
                }
            }
        }
        //mail function 
        public string mail_common(string fromname, string fromaddress, string body, string email, string subject, string cc)
        {
            string result = "";
            try
            {
                ma.is_html = true;
                ma.fromname = fromname;
                ma.fromaddress = fromaddress;
                ma.body = body;
                ma.toaddress = email;
                ma.subject = subject;
                // cc is assigned only when a non-empty value is given, while bcc is always
                // cleared.
                if (cc != "")
                {
                    ma.cc = cc;
                }
                ma.bcc = "";
                result = ma.send();
            }
            catch (Exception ex)
            {
                result = ex.ToString();
            }
            return result;
        }

        // sms common function 
        public string sms_common(string msg, string mobile)
        {
            string response = "";
            string smssendSuccess = "";
            try
            {
                // Mobile number and message are URL-encoded because both are placed in the query
                // string of a GET request.
                string URL = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&username=YOUR_USERNAME&password=YOUR_PASSWORD&To=" + HttpUtility.UrlEncode(mobile) + "&Text=" + HttpUtility.UrlEncode(msg) + "&time=&senderid=UPESIN";
                try
                {
                    System.Net.HttpWebRequest objRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                    objRequest.Method = "GET";

                    System.Net.HttpWebResponse objResponse = (System.Net.HttpWebResponse)objRequest.GetResponse();

                    using (System.IO.StreamReader sr = new System.IO.StreamReader(objResponse.GetResponseStream()))
                    {
                        response = sr.ReadToEnd();
                        // Close and clean up the StreamReader
                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A failed request stores the exception text in response, which then goes
                    // through the same "<ERROR>" check as a gateway reply.
                    response = ex.ToString();
                }
                if (response.Contains("<ERROR>"))
                {

                    smssendSuccess = "false";
                }
                else
                {
                    smssendSuccess = "true";
                }

            }
            catch (Exception)
            {

            }
            return smssendSuccess;
        }

        public ActionResult Dashboard()
        {
            return View();
        }
        
        [HttpPost]
        public JsonResult generateotp(string phone,string emailTo)
        {
            bool sendmail=false;
            string type = "";
            string strQuery = "";
            string fname = "";
            string email = "";
            // This runs outside the try, so a null emailTo throws before any error handling or
            // logging.
            emailTo = emailTo.Trim();

            try
            {
                strQuery = "select fname +' '+mname+' '+lname [Name],studid,email,mobile from student_online where email = '" + objUtil.SqlFriendly(emailTo) + "' ";
                System.Data.DataSet ds = objDBU.executeQuery(strQuery);
                if (ds != null)
                {

                    // When a student matches, the phone argument is replaced by the stored mobile;
                    // otherwise the caller's phone is used and Session["student_id"] keeps its
                    // previous value.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                       
                        Session["student_id"] = ds.Tables[0].Rows[0]["studid"].ToString();
                        phone = ds.Tables[0].Rows[0]["mobile"].ToString();
                        fname = ds.Tables[0].Rows[0]["Name"].ToString();
                        email = ds.Tables[0].Rows[0]["email"].ToString();
                    }
                   
                }

                string smsresp = "";
                string smssendSuccess = "";

                //random no to generate  otp--------------
                byte[] rb = new byte[4];
                // Four random bytes from the cryptographic generator become the seed for the code
                // below.
                using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                {
                    rng.GetBytes(rb);
                }
                // The remainder lies in 0..8998, so codes range from 1000 to 9998; for example,
                // bytes reading as 10000 give 10000 % 8999 = 1001 and an OTP of 2001.
                String R = (1000 + (int)(BitConverter.ToUInt32(rb, 0) % 8999)).ToString();

                var smsbody = "Thank you for showing interest in OBLENIX Dehradun. Your OTP to access OBLENIX application form is " + R + ".";
                // type holds the OTP only briefly: both branches below overwrite it, so the code
                // itself is never returned in the JSON.
                type = R;

                string URL = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&username=YOUR_USERNAME&password=YOUR_PASSWORD&To=" + HttpUtility.UrlEncode(phone) + "&Text=" + HttpUtility.UrlEncode(smsbody) + "&time=&senderid=UPESEN";
                try
                {
                    System.Net.HttpWebRequest objRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                    objRequest.Method = "GET";

                    System.Net.HttpWebResponse objResponse = (System.Net.HttpWebResponse)objRequest.GetResponse();

                    using (System.IO.StreamReader sr = new System.IO.StreamReader(objResponse.GetResponseStream()))
                    {
                        smsresp = sr.ReadToEnd();
                        // Close and clean up the StreamReader
                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    smsresp = ex.ToString();
                }


                // mail sending code---------------------------------

                try
                {
                    string fromname = "OBLENIX";
                    string fromaddress = "enrollments@university.example";
                    string subject = "OBLENIX | Application Form OTP";
                    string cc = "";
                   

                    string body = null;
                    body = "<b>Dear " + fname + ",</b>  <br/> <br/>";
                    body = body + "Thank you for showing interest in OBLENIX Dehradun. Your OTP to access OBLENIX application form is " + R + ". <br/> <br/>";
                    body = body = body + "Regards,<br/>Team OBLENIX <br/>";
                    // mail_common catches its own exceptions and returns them as text, so sendmail
                    // is set once this call returns, whatever dd holds.
                    string dd = mail_common(fromname, fromaddress, body, email, subject, cc);
                     sendmail = true;
                    


                }
                catch (Exception)
                {
                }
                // mail sending code---------------------------------

                if (smsresp.Contains("<ERROR>"))
                {

                    smssendSuccess = "false";
                }
                else
                {
                    smssendSuccess = "true";
                }

                // Delivery on either channel is enough to store the OTP in the session; otherwise
                // the stored value is cleared to an empty string.
                if (smssendSuccess == "true" || sendmail==true)
                {

                    Session["userotp"] = R;


                    type = "Enter OTP sent to your mobile number or Email ID";
                }
                else
                {
                    Session["userotp"] = "";

                    // The "###" separator puts a "0" status after the message text in the returned
                    // string.
                    type = "otp not send" + "###" + "0";

                    // When no student id was stored, Convert.ToInt32 on the null session value
                    // gives 0, so the log row records student 0.
                    errorlog(type, "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                    string fromname = "OBLENIX";
                    string fromaddress = "enrollments@university.example";
                    string subject = "error otp";
                    string cc = "dev1@vendor.example";
                    string to = "dev3@vendor.example";
                    string dd = mail_common(fromname, fromaddress, type, to, subject, cc);
                }

                // insert into sms_log               

                strQuery = "insert into tb_1001_sms_otp(otp_message,otp,name,email,mobile,response_message,visible,created_on)" +
                    "values('" + smsbody + "','" + R + "','','','" + objUtil.SqlFriendly(phone) + "','" + objUtil.SqlFriendly(smsresp.Trim()) + "',1,getdate())";
                // Every attempt, successful or not, is logged with the message, code, phone and
                // trimmed gateway reply; the name and email columns are left empty.
                objDBU.executeQuery(strQuery);


            }
            catch (Exception sx)
            {
                // The exception text becomes the JSON reply and is also logged and mailed in the
                // same way as a failed delivery.
                type = sx.ToString();
                errorlog(sx.ToString(), "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                string fromname = "OBLENIX";
                string fromaddress = "enrollments@university.example";
                string subject = "error otp";
                string cc = "dev1@vendor.example";
                string to = "dev3@vendor.example";
                string dd = mail_common(fromname, fromaddress, type, to, subject, cc);
            }


            return Json(type, JsonRequestBehavior.AllowGet);

        }
        /// <summary>
        /// Inserts one row into tb_1002_error_log with the server time; only error_msg passes
        /// through SqlFriendly, and student_id is written as a quoted value.
        /// </summary>
        public bool errorlog(string error_msg, string error_action, string error_type, int student_id)
        {

            bool success = false;
            try
            {
                string strQuery = "insert into tb_1002_error_log(error_msg,error_action,error_type,created_on,student_id)" +
              "values('" + objUtil.SqlFriendly(error_msg) + "','" + error_action + "','" + error_type + "',getdate(),'" + student_id + "')";
                System.Data.DataSet ds = objDBU.executeQuery(strQuery);
                // A non-null DataSet from the insert sets success to true.
                if (ds != null)
                {
                    success = true;
                }
            }
            catch
            {
                success = false;
            }
            return true;
        }

    }
}
