/*
 * Plain holder for a user name and a password.
 */
namespace bratalix.Models
{
    public class BackOfficeLoginViewModels
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
