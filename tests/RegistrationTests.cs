/*
 * Covers stage-one registration. A complete post creates the applicant row at stage 1 and mails
 * the credentials, while a missing field stores nothing. The Bcode field tags mobile-app leads,
 * and an OTP taken from the mail marks the mobile number as verified. Emails and phones take
 * TickCount64 or random suffixes, so reruns do not collide with rows from earlier runs.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PortalTests
{
    public class RegistrationTests
    {
        private readonly Site site = new Site();

        [Fact]
        public async Task Stage1_registers_the_applicant_and_mails_application_number_and_password()
        {
            Applicant a = await site.Register();
            // The application number is all digits, and the mailed password has six characters.
            Assert.Matches(@"^\d+$", a.AppNo);
            Assert.Equal(6, a.Password.Length);
            Assert.Equal(a.AppNo, Site.Scalar("select appno from student_online where email=@p0", a.Email));
            Assert.Equal("1", Site.Scalar("select complete_stage from tb_student_application_support where student_id=@p0", a.StudentId));
            // The existence checks answer 1 for the registered email and phone, and 0 for an
            // unknown address.
            Assert.Equal("1", await site.Get("/Home/checkdataexistsemail?strval=" + a.Email));
            Assert.Equal("1", await site.Get("/Home/checkdataexistsmobile?strval=" + a.Phone));
            Assert.Equal("0", await site.Get("/Home/checkdataexistsemail?strval=nobody@example.org"));
        }

        [Fact]
        public async Task Stage1_without_a_required_field_answers_false_and_stores_nothing()
        {
            // Dropping only lastname is enough for the action to refuse the whole record.
            var fields = Site.Stage1Fields("missing@example.org", "9111111111", "indian", "").Where(f => f.Item1 != "lastname").ToArray();
            Assert.Equal("\"false\"", await site.PostText("/Home/insertstage1", fields));
            Assert.Equal("0", await site.Get("/Home/checkdataexistsemail?strval=missing@example.org"));
        }

        [Fact]
        public async Task Stage1_from_the_mobile_app_tags_the_lead_as_the_mobile_application()
        {
            string email = "app" + Environment.TickCount64 + "@example.org";
            // Prefixing 98 to the tick count modulo 100000000 gives a phone of at most ten digits.
            // Setting Bcode to Mobileapp changes the lead subsource.
            var fields = Site.Stage1Fields(email, "98" + Environment.TickCount64 % 100000000, "indian", "").Select(f => f.Item1 == "Bcode" ? (f.Item1, "Mobileapp") : f).ToArray();
            Assert.Equal("\"true\"", await site.PostText("/Home/insertstage1", fields));
            Assert.Equal("Application Form|Mobile Application", Site.Scalar("select Datasource+'|'+Lead_Subsource1 from student_online where email=@p0", email));
        }

        [Fact]
        public async Task Form_otp_is_mailed_and_stage1_records_the_mobile_as_verified_only_with_that_code()
        {
            string email = "otp" + Environment.TickCount64 + "@example.org";
            Assert.Equal("\"Enter OTP sent to your mobile number or Email ID\"", await site.PostText("/Home/generateotp", ("phone", "9222222222"), ("emailTo", email)));
            // The four-digit code is read from the mail body; the JSON answer only says that an
            // OTP was sent.
            string code = Regex.Match(Site.Mail(email, "OBLENIX | Application Form OTP"), @"using code (\d{4})").Groups[1].Value;
            Applicant verified = await site.Register("indian", code);
            Assert.Equal("1", Site.Scalar("select mobileverify from student_online where studid=@p0", verified.StudentId));
            Assert.Equal(code, Site.Scalar("select checkcode from student_online where studid=@p0", verified.StudentId));

            // The wrong code is 1000, or 1001 when the real code is 1000, so it always differs.
            // The applicant is still registered, only unverified.
            Applicant unverified = await site.Register("indian", code == "1000" ? "1001" : "1000");
            Assert.Equal("0", Site.Scalar("select mobileverify from student_online where studid=@p0", unverified.StudentId));
        }
    }
}
