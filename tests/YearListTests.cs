/*
 * Checks the year drop-downs that the site returns as HTML option lists. Each test counts
 * "<option" tags and looks for particular entries. Where the range depends on today, the expected
 * years are computed from DateTime.Now.
 */
using Xunit;

namespace PortalTests
{
    public class YearListTests
    {
        private readonly Site site = new Site();

        [Fact]
        public async Task Bindyear_lists_the_last_seventeen_years_for_a_fresh_applicant()
        {
            string html = await site.Get("/Home/bindyear?type=no");
            Assert.Equal(18, Site.Count(html, "<option"));
            Assert.Contains("<option Value='" + (DateTime.Now.Year - 1) + "' >" + (DateTime.Now.Year - 1) + "</option>", html);
            // With type=yes, one fixed year comes back marked selected.
            Assert.Contains("<option Value='2023' selected >2023</option>", await site.Get("/Home/bindyear?type=yes"));
        }

        [Fact]
        public async Task Bindyearnew_and_bindyear10_give_their_year_ranges()
        {
            string tenth = await site.Get("/Home/bindyearnew?type=tenth&minyear=2020");
            Assert.Equal(11, Site.Count(tenth, "<option"));
            // With minyear=2020, the tenth list has 11 option tags and includes 2011.
            Assert.Contains("value = '2011'", tenth);
            string ten = await site.Get("/Home/bindyear10");
            Assert.Equal(19, Site.Count(ten, "<option"));
            Assert.Contains(">" + (DateTime.Now.Year - 19) + "<", ten);
        }
    }
}
