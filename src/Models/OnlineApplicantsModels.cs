/*
 * Plain data holder for one applicant row: names, DOB, gender, several status strings, email,
 * phone and orderId. Every value but Sno is a string.
 */
namespace bratalix.Models
{
    public class OnlineApplicantsModels
    {
        public int Sno { get; set; }
        public string StudentID { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string DOB { get; set; }
        public string Gender { get; set; }
        public string Status { get; set; }
        public string ApplStatus { get; set; }
        public string UpdatedStatus { get; set; }
        public string Name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string orderId { get; set; }
    }
}
