/*
 * Checks applicant and staff login. Password login redirects into the applicant area, the OTP
 * request mails a four-digit code without echoing it in the answer, and the seeded staff account
 * lands on the dashboard.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace PortalTests
{
    public class LoginTests
    {
        private readonly Site site = new Site();

        [Fact]
        public async Task Applicant_logs_in_with_the_mailed_password_and_reaches_the_applicant_area()
        {
            // Registration runs on a separate Site, so this test's client brings no registration
            // state into the login.
            Applicant a = await new Site().Register();
            var response = await site.Post("/Login", ("email", a.Email), ("password", a.Password));
            Assert.Equal("/Application?continueS=user", response.Headers.Location.OriginalString);
        }

        [Fact]
        public async Task Login_otp_is_mailed_to_the_registered_applicant_and_not_told_in_the_answer()
        {
            Applicant a = await new Site().Register();
            // The email carries a trailing space and the mail still arrives, so the address is
            // matched without it. The phone is left empty.
            string answer = await site.PostText("/Login/generateotp", ("phone", ""), ("emailTo", a.Email + " "));
            Assert.Equal("\"Enter OTP sent to your mobile number or Email ID\"", answer);
            Assert.Matches(@"application form is \d{4}\.", Site.Mail(a.Email, "OBLENIX | Application Form OTP"));
        }

        [Fact]
        public async Task Staff_member_logs_in_with_the_seeded_account_and_reaches_the_dashboard()
        {
            var response = await site.Post("/BackOffice", ("UserName", "admin"), ("Password", "Admin@123"));
            Assert.Equal("/BackOffice/Dashboard", response.Headers.Location.OriginalString);
        }
    }
}
