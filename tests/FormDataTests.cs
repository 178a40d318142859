/*
 * Exercises the form helper endpoints through a Site client. It checks the country dropdown HTML
 * for each nationality, the stage-one update of a registered applicant, and the single-value
 * lookup actions. Tests that need an applicant create one with Register. Stored rows are read back
 * with Site.Scalar, which takes the student id as @p0.
 */
using Xunit;

namespace PortalTests
{
    public class FormDataTests
    {
        private readonly Site site = new Site();

        [Fact]
        public async Task Country_list_offers_india_to_indians_and_every_country_to_nri_applicants()
        {
            // An Indian applicant gets a list with exactly one option, counted by its opening tag.
            string indian = await site.Get("/Home/bindallcountry?type=indian&nritype=");
            Assert.Equal(1, Site.Count(indian, "<option"));
            Assert.Contains("<option Value='111' >India</option>", indian);
            // With only nritype set, the list carries the school-country placeholder, real
            // countries and an Other entry.
            string nri = await site.Get("/Home/bindallcountry?type=&nritype=nri");
            Assert.Contains("Select School Country*", nri);
            Assert.Contains("<option Value='231' >United States</option>", nri);
            Assert.Contains("<option Value='Other' >Other</option>", nri);
        }

        [Fact]
        public async Task Updatestage1_changes_the_registered_details_of_the_session_applicant()
        {
            // Before any registration the session holds no applicant, so the action answers with a
            // JSON-encoded error string.
            Assert.Equal("\"error-id not found\"", await site.PostText("/Home/updatestage1", ("sfb_typeofnat", "indian")));
            Applicant a = await site.Register();
            // Every stage-one field is posted, most of them blank. The mode of application and the
            // school name are what the second query checks afterwards.
            string answer = await site.PostText("/Home/updatestage1", ("sfb_typeofnat", "indian"), ("sfb_country", "111"), ("sfb_state", "4"), ("sfb_city", "6"),
                ("sfb_nricity", ""), ("sfb_sourcetext", "Newspaper"), ("sfb_coachingcentre", ""), ("sfb_othercoachingcentre", ""), ("radapplicationmade", "non_exam_jee"),
                ("hdnjeescore_sfb", "91"), ("sfb_nrischoolcity", ""), ("sfb_countryschool", "111"), ("sfb_otherschoolcountry", ""), ("sfb_schoolname", "Hill School"));
            Assert.Equal("\"true\"", answer);
            Assert.Equal("6", Site.Scalar("select Ccity from student_online where studid=@p0", a.StudentId));
            // The stored application category reads Non Exam although only non_exam_jee was
            // posted, so the action derives the category from the mode value.
            Assert.Equal("Non Exam|non_exam_jee|Hill School", Site.Scalar("select appcat+'|'+examcat+'|'+schoolname from student_online where studid=@p0", a.StudentId));
        }

        [Fact]
        public async Task Lookup_actions_read_the_seeded_rows_and_the_applicant_record()
        {
            Applicant a = await site.Register();
            Assert.Equal("B.Tech", await site.Get("/Home/getcoursename?pgm=1"));
            Assert.Equal("MBA Business Analytics", await site.Get("/Home/getprogramname?pgm=5"));
            Assert.Equal("BTCSE", await site.Get("/Home/getprogramCSCode?pgm=1"));
            Assert.Equal("United States", await site.Get("/Home/getCountryName?countryCode=231"));
            Assert.Equal("Uttarakhand", await site.Get("/Home/getStateName?stateCode=1"));
            // An unknown state code gives an empty body rather than an error page.
            Assert.Equal("", await site.Get("/Home/getStateName?stateCode=5"));
            Assert.Equal("Pune", await site.Get("/Home/getCityName?cityCode=6"));
            Assert.Equal("1500", await site.Get("/Home/checkpaymentamount?currency=INR"));
            // The currency is passed in lower case, and the amount comes back with two decimals.
            Assert.Equal("4150.00", await site.Get("/Home/checkpaymentamountByCurrency?currency=usd"));
            Assert.Equal("UG", await site.Get("/Home/getcourseType?student_id=" + a.StudentId));
            Assert.Equal(a.AppNo, await site.Get("/Home/getappnoqrystring?student_id=" + a.StudentId));
            Assert.Equal("Asha", await site.Get("/Home/getstudentnameqrystring?student_id=" + a.StudentId));
            Assert.Equal("Through IIT JEE Scores", await site.Get("/Home/getModeOfApplicationName?examcat=non_exam_jee"));
            Assert.Equal("OBC", await site.Get("/Home/getCategoryName?caste=3"));
            // The decimal helper pads 7.5 to two places, giving 7.50.
            Assert.Equal("7.50", await site.Get("/Home/getdecumalvalue?dValue=7.5"));
            // A freshly registered email has no lead id, so the action answers NA.
            Assert.Equal("NA", await site.Get("/Home/getLeadIdbyEmail?emailid=" + a.Email));
        }
    }
}
