/*
 * Runs the application form end to end for freshly registered applicants. Stage 2 academic details
 * are posted as url-encoded fields, and stage 4 address details go to /Home/Apply as multipart
 * content. The tests then check the stage counter, the stored columns and the remote-status
 * columns through Site.Scalar. Stage 2 answers with the quoted string "true" or "false". Apply
 * answers with a redirect, and the tests read it from the Location header because the client never
 * follows redirects. Inside each test the order matters: stage 2 and Apply rely on the session
 * that Register set up.
 */
using System.Net.Http.Headers;
using Xunit;

namespace PortalTests
{
    public class StageTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own cookie
        /// session.
        /// </summary>
        private readonly Site site = new Site();

        /// <summary>
        /// These are the baseline stage 2 fields. Tests make variants by replacing one value or
        /// dropping entries.
        /// </summary>
        public static (string, string)[] AcademicFields()
        {
            return new[]
            {
                ("tenthmarktype", "Percentage"), ("tenthyearofpassing", "2020"), ("tenthmarkper", "88%"), ("tenthmarkcgpa", ""), ("twyearofpassing", "2022"),
                ("twper", "81"), ("twsclclg", "City School"), ("twelfthappearing", "No"), ("typeofnation", "indian"), ("nriedu", ""), ("nricountry", "111"),
                ("twelvpcmpercentage", "79"), ("pgappearing", ""), ("pgyearofappearing", ""), ("pgpercentage", "0"), ("ProspectID", "")
            };
        }

        [Fact]
        public async Task Academic_details_reach_salesforce_step2_and_move_the_form_to_stage3()
        {
            Applicant a = await site.Register();
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", AcademicFields()));
            Assert.Equal("3", Site.Scalar("select complete_stage from tb_student_application_support where student_id=@p0", a.StudentId));
            // The concatenation expects "88|81|". The "88%" that was sent is stored as 88, and the
            // empty status after the last bar means no remote error was recorded.
            Assert.Equal("88|81|", Site.Scalar("select tenmarks+'|'+twelvemarks+'|'+isnull(SF_Status2,'') from student_online where studid=@p0", a.StudentId));
            Assert.StartsWith("00Q", Site.Scalar("select SalesForceID from student_online where studid=@p0", a.StudentId));
            // A post whose only field is an empty typeofnation is refused with "false".
            Assert.Equal("\"false\"", await site.PostText("/Home/insertstage2", ("typeofnation", "")));
        }

        [Fact]
        public async Task Academic_details_with_quotes_accents_or_no_12th_marks_are_saved_and_reach_salesforce()
        {
            Applicant a = await site.Register();
            // Only the twsclclg value is replaced, and every other field keeps its position.
            var fields = AcademicFields().Select(f => f.Item1 == "twsclclg" ? (f.Item1, "St. José \"Senior\" School") : f).ToArray();
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", fields));
            Assert.Equal("3", Site.Scalar("select complete_stage from tb_student_application_support where student_id=@p0", a.StudentId));
            // The school name comes back exactly as sent, with its quotes and accent, and the
            // status column stays empty.
            Assert.Equal("St. José \"Senior\" School|", Site.Scalar("select twelvecollege+'|'+isnull(SF_Status2,'') from student_online where studid=@p0", a.StudentId));
            // Without twper and pgpercentage, a repeated stage 2 post is still accepted.
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", AcademicFields().Where(f => f.Item1 != "twper" && f.Item1 != "pgpercentage").ToArray()));
        }

        [Fact]
        public async Task A_salesforce_reply_without_a_lead_id_is_recorded_and_stages_2_and_4_still_save()
        {
            Applicant a = await site.Register();
            // Scalar is used here to run an update, and its empty result is ignored. The stored
            // lead id is swapped for one the remote side is expected not to find.
            Site.Scalar("update student_online set SalesForceID='00Qgone' where studid=@p0", a.StudentId);
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", AcademicFields()));
            Assert.StartsWith("No lead", Site.Scalar("select SF_Status2 from student_online where studid=@p0", a.StudentId));
            // Stage 4 still redirects to the thank-you page even though there is no lead and no
            // photo part.
            Assert.StartsWith("/Home/Thankyou/", (await site.Http.PostAsync("/Home/Apply", AddressForm(a.StudentId))).Headers.Location.OriginalString);
            Assert.StartsWith("No lead", Site.Scalar("select SF_Status4 from student_online where studid=@p0", a.StudentId));
        }

        /// <summary>
        /// Each value goes in as its own string part. hdnstudentid ties the form to the student,
        /// and callers add any photo part themselves.
        /// </summary>
        private static MultipartFormDataContent AddressForm(string studentId)
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in new[] { ("caste", "3"), ("domicile", "yes"), ("address1", "12 Hill Road"), ("address2", "c/o R. Rawat"), ("address3", "Rajpur"),
                ("pincode", "248001"), ("typeofnation", "indian"), ("hdnstudentid", studentId), ("examcity1", "Dehradun"), ("examcity2", "Delhi"),
                ("typeofgender", "Female"), ("address4", ""), ("address5", ""), ("address6", ""), ("cid", ""), ("nriaddress", "") })
            {
                form.Add(new StringContent(value), name);
            }
            return form;
        }

        [Fact]
        public async Task Address_and_photo_complete_the_form_and_the_printed_form_shows_the_record()
        {
            Applicant a = await site.Register();
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage2", AcademicFields()));
            var form = AddressForm(a.StudentId);
            var photo = new ByteArrayContent(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 0xFF, 0xD9 });
            photo.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            form.Add(photo, "photo", "my photo.jpg");
            var response = await site.Http.PostAsync("/Home/Apply", form);

            string thankyou = response.Headers.Location.OriginalString;
            Assert.StartsWith("/Home/Thankyou/", thankyou);
            Assert.Equal("4", Site.Scalar("select complete_stage from tb_student_application_support where student_id=@p0", a.StudentId));
            // The expected name is AppNo, then "_", then the stage 1 first name, then ".jpg". For
            // example, AppNo 12345 gives 12345_Asha.jpg.
            string picture = a.AppNo + "_Asha.jpg";
            Assert.Equal(picture, Site.Scalar("select uploadimg from student_online where studid=@p0", a.StudentId));
            Assert.True(File.Exists(Path.Combine(Site.Root, "src", "profileimages", picture)));
            Assert.Equal(System.Net.HttpStatusCode.OK, (await site.Http.GetAsync(thankyou)).StatusCode);

            // The student id is the tail of the redirect: "/Home/Thankyou/abc" gives "abc".
            string printed = await site.Get("/Home/printform?student_id=" + thankyou.Substring("/Home/Thankyou/".Length));
            Assert.Contains(a.AppNo, printed);
            Assert.Contains(a.Email, printed);
            // The printed form is expected to show a state name, although stage 1 posted only a
            // state id.
            Assert.Contains("Uttarakhand", printed);

            string own = "/apply?student_id=" + thankyou.Substring("/Home/Thankyou/".Length);
            Assert.StartsWith("/Home/Thankyou", (await site.Http.GetAsync(own)).Headers.Location.OriginalString);
            // The same link redirects to the thank-you page in the owner's session, but a new Site
            // with empty cookies is sent to /Login.
            Assert.StartsWith("/Login", (await new Site().Http.GetAsync(own)).Headers.Location.OriginalString);
        }
    }
}
