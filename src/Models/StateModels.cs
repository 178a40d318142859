/*
 * Plain data holder for one state row: country, state name, Status, Uname and Trdate.
 */
namespace bratalix.Models
{
    public class StateModels
    {
        public int Sno { get; set; }
        public string CountryName { get; set; }
        public string StateName { get; set; }
        public string Status { get; set; }
        public string Uname { get; set; }
        public string Trdate { get; set; }
    }
}
