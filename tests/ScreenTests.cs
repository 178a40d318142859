/*
 * Walks the rendered screens of the applicant area and the back office through a Site client.
 * Redirects are checked by the Location header and pages by substring. Most tests register on a
 * separate Site and log in on this class's site, so the session under test carries only the login.
 * Some checks change the database directly with Site.Scalar. The bulk rows inserted that way are
 * removed in a finally block even when the assertion fails.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace PortalTests
{
    public class ScreenTests
    {
        private readonly Site site = new Site();

        /// <summary>
        /// Registers on a throwaway Site, logs in on this class's site, and returns the applicant
        /// so tests can use its number, id and password.
        /// </summary>
        private async Task<Applicant> RegisterAndLogIn()
        {
            Applicant a = await new Site().Register();
            await site.Post("/Login", ("email", a.Email), ("password", a.Password));
            return a;
        }

        [Fact]
        public async Task Login_page_rejects_a_wrong_password_and_logout_ends_the_applicant_session()
        {
            Assert.Contains("<form method=\"post\" action=\"/Login/Index\">", await site.Get("/Login"));
            Applicant a = await new Site().Register();
            // A wrong password re-renders the login page with an error instead of redirecting.
            Assert.Contains("Invalid Credentials", await site.PostText("/Login", ("email", a.Email), ("password", "wrong1")));

            await site.Post("/Login", ("email", a.Email), ("password", a.Password));
            Assert.Contains("Application number: " + a.AppNo, await site.Get("/Application"));
            // After logout, both the logout response and a later visit to /Application redirect to
            // login, so the session no longer opens the area.
            Assert.StartsWith("/Login", (await site.Http.GetAsync("/Application/logout")).Headers.Location.OriginalString);
            Assert.StartsWith("/Login", (await site.Http.GetAsync("/Application")).Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Applicant_resumes_the_form_at_the_stage_stored_for_them()
        {
            Applicant a = await RegisterAndLogIn();
            Assert.Contains("Welcome Asha (application number " + a.AppNo + ")", await site.Get("/Login/Dashboard"));
            // The resume link carries the student id in its query. A client without a session
            // still gets step 1 at /apply.
            string resume = Regex.Match(await site.Get("/Application"), "/apply\\?student_id=[^\"]+").Value;
            Assert.Contains("Step 1 of 4: registration", await new Site().Get("/apply"));
            // A registered applicant resumes at the fee step. After stage two is posted, the same
            // link jumps to step 4 and embeds the student id in a field value.
            Assert.Contains("Step 2 of 4: application fee", await site.Get(resume));
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", StageTests.AcademicFields()));
            string page = await site.Get(resume);
            Assert.Contains("Step 4 of 4: address and photo", page);
            Assert.Contains("value=\"" + a.StudentId + "\"", page);
        }

        [Fact]
        public async Task Forgot_password_mails_the_password_of_a_registered_applicant_only()
        {
            Applicant a = await new Site().Register();
            // The lookup accepts the phone number and mails the password to the email on that
            // record. An unknown address gets a not-found message.
            Assert.Contains("Your password has been sent", await site.PostText("/Login/forgotpassword", ("emailormobile", a.Phone)));
            Assert.Contains("your  password is " + a.Password, Site.Mail(a.Email, "OBLENIX | Forgot password"));
            Assert.Contains("No account was found", await site.PostText("/Login/forgotpassword", ("emailormobile", "nobody@example.org")));
        }

        [Fact]
        public async Task Change_password_checks_the_old_password_and_the_new_one_then_logs_in()
        {
            Applicant a = await RegisterAndLogIn();
            // The old password is checked first. A seven-character new password is refused even
            // with the correct old one, while six characters succeed.
            Assert.Contains("Old Password is incorrect", await site.PostText("/Application/changepassword", ("oldpassword", "xxxxxx"), ("newpassword", "Abc123"), ("confirmpassword", "Abc123")));
            Assert.Contains("Your password must be 6 characters", await site.PostText("/Application/changepassword", ("oldpassword", a.Password), ("newpassword", "Abc1234"), ("confirmpassword", "Abc1234")));
            Assert.Contains("Your password has been changed.", await site.PostText("/Application/changepassword", ("oldpassword", a.Password), ("newpassword", "Abc123"), ("confirmpassword", "Abc123")));
            // A fresh Site logs in with the new password to show that it was stored.
            var relogin = await new Site().Post("/Login", ("email", a.Email), ("password", "Abc123"));
            Assert.Equal("/Application?continueS=user", relogin.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Edit_application_shows_the_record_and_saves_the_changes()
        {
            Applicant a = await RegisterAndLogIn();
            string form = await site.Get("/Application/editapplication");
            Assert.Contains(a.Email, form);
            Assert.Contains("Date of birth: 12/04/2005", form);

            // The edit form posts the full field set. hdnfileupload carries the existing photo
            // name, and that name is what the upload column holds afterwards.
            string saved = await site.PostText("/Application/editapplication", ("nation", "indian"), ("country", "111"), ("state", "2"), ("indiancity", "3"), ("nricity", ""),
                ("sourcetext", "Newspaper"), ("coachinginstitutetext", ""), ("othercoachinginstitutetext", ""), ("radapplicationmade", "exam"), ("jeescore", ""),
                ("tenthyearofpassing", "2020"), ("tenthmarkfinal", "90"), ("twyearofpassing", "2022"), ("twper", "85"), ("twelvecollege", "Doon School"),
                ("hiedcationunri", ""), ("nricountry", "111"), ("twpcm", "80"), ("pgyearofappearing", ""), ("pgpercentage", ""), ("caste", "1"), ("domicile", "yes"),
                ("address1", "5 Mall Road"), ("address2", ""), ("address3", "Dehradun"), ("pincode", "248001"), ("cid", "2"), ("nriaddress", ""),
                ("examcity1", "Dehradun"), ("examcity2", "Delhi"), ("hdnfileupload", "old.jpg"));
            Assert.Contains("updated successfully", saved);
            Assert.Equal("Doon School|5 Mall Road|old.jpg", Site.Scalar("select twelvecollege+'|'+address_permanent1+'|'+uploadimg from student_online where studid=@p0", a.StudentId));
            // City 3 replaces the city given at registration.
            Assert.Equal("3", Site.Scalar("select Ccity from student_online where studid=@p0", a.StudentId));
            Assert.Contains("New Delhi", await site.Get("/Application/printform"));
            // With the permanent country cleared to NULL, the edit page still renders the record.
            Site.Scalar("update student_online set Pcountry = NULL where studid=@p0", a.StudentId);
            Assert.Contains(a.Email, await site.Get("/Application/editapplication"));
        }

        [Fact]
        public async Task Updateeditapplication_and_testappl_answer_with_the_statement_they_build()
        {
            // Without a logged-in applicant the action answers false-idnotfound. With one, an
            // empty nationality gives false.
            Assert.Equal("\"false-idnotfound\"", await site.PostText("/Application/updateeditapplication", ("typeofnation", "indian"), ("cid", "1")));
            Applicant a = await RegisterAndLogIn();
            Assert.Equal("\"false\"", await site.PostText("/Application/updateeditapplication", ("typeofnation", "")));
            // For nri the answer is the update statement itself as a JSON string, decoded here to
            // inspect its clauses. A cid of 1,2 puts 2 into program2, and the nri address goes to
            // address_permanent1.
            string answer = System.Text.Json.JsonSerializer.Deserialize<string>(await site.PostText("/Application/updateeditapplication", ("typeofnation", "nri"), ("cid", "1,2"), ("nriaddress", "1 Main St"), ("caste", "3")));
            Assert.Contains("address_permanent1= '1 Main St'", answer);
            Assert.Contains("program2= '2'", answer);
            Assert.Contains("category= ''", answer);
            Assert.Contains("where studid = '" + a.StudentId + "'", answer);
            // testappl echoes the posted nationality.
            Assert.Equal("\"nri\"", await site.PostText("/Application/testappl", ("typeofnation", "nri")));
        }

        [Fact]
        public async Task Print_slip_shows_the_applicant_and_an_unknown_slip_goes_to_login()
        {
            Applicant a = await RegisterAndLogIn();
            // The slip link and its student id query are taken from the application page. Without
            // that query the action redirects to login.
            string link = Regex.Match(await site.Get("/Application"), "/Application/printApplication\\?student_id=[^\"]+").Value;
            string slip = await site.Get(link);
            Assert.Contains(a.AppNo, slip);
            Assert.Contains("Asha  Rawat", slip);
            Assert.Contains("B.Tech", slip);
            Assert.StartsWith("/Login", (await site.Http.GetAsync("/Application/printApplication")).Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Verify_email_link_from_the_mail_verifies_and_an_unknown_link_goes_to_login()
        {
            Applicant a = await new Site().Register();
            // The verification token is everything between vL= and the closing quote of the mailed
            // link.
            string link = Regex.Match(Site.Mail(a.Email, "OBLENIX | Application Form | Verify Email ID"), "verifyemail\\?vL=([^']+)'").Groups[1].Value;
            Assert.Contains("your e-mail address has been verified", await site.Get("/verifyemail?vL=" + link));
            Assert.Equal("1", Site.Scalar("select emailverify from student_online where studid=@p0", a.StudentId));
            // A made-up 24-character token matches no applicant and redirects to login.
            Assert.StartsWith("/Login", (await site.Http.GetAsync("/verifyemail?vL=" + new string('A', 24))).Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Back_office_rejects_a_wrong_login_and_lists_states_and_registered_applicants()
        {
            // Without a staff login, the applicant list redirects to the back-office login.
            Assert.StartsWith("/BackOffice", (await site.Http.GetAsync("/BackOffice/OnlineApplicants")).Headers.Location.OriginalString);
            Assert.Contains("Error! Invalid login credentials.", await site.PostText("/BackOffice", ("UserName", "admin"), ("Password", "nope")));
            Applicant a = await new Site().Register();
            await site.Post("/BackOffice", ("UserName", "admin"), ("Password", "Admin@123"));
            Assert.Contains("Logged in as Portal Admin (admin@apply-portal.example)", await site.Get("/BackOffice/Dashboard"));
            string states = await site.Get("/BackOffice/State");
            Assert.Contains("Uttarakhand", states);
            Assert.Contains("Nepal", states);
            // Inserts 32768 placeholder rows with negative ids before the listing, so the page
            // must still show the real applicant among them.
            Site.Scalar("declare @i int = 1 while @i <= 32768 begin insert into student_online(studid, fname) values(-@i, 'Bulk') set @i = @i + 1 end");
            try
            {
                Assert.Contains(">" + a.StudentId + "<", await site.Get("/BackOffice/OnlineApplicants"));
            }
            finally
            {
                // The bulk rows are the ones with negative ids. Deleting them in finally keeps
                // them out of later tests even if the listing check fails.
                Site.Scalar("delete from student_online where studid < 0");
            }
            await site.Get("/BackOffice/Logout");
            // After logout the dashboard redirects to the back-office login again.
            Assert.StartsWith("/BackOffice", (await site.Http.GetAsync("/BackOffice/Dashboard")).Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Static_pages_and_failurepayment_open()
        {
            Assert.Contains("<h1>Terms and conditions</h1>", await site.Get("/Home/termsandconditions"));
            Assert.Contains("<h1>Something went wrong</h1>", await site.Get("/Home/error"));
            // The Paytm test page links to the test payment action checked in the payment tests.
            Assert.Contains("/Home/PaymentPTTest", await site.Get("/Home/testpaytm"));
            Assert.Contains("<h1>Payment failed</h1>", await site.Get("/home/failurepayment"));
            // /apply opens with status 200 for a client with no session.
            Assert.Equal(HttpStatusCode.OK, (await site.Http.GetAsync("/apply")).StatusCode);
        }
    }
}
