/*
 * Carries a user name and password pair, with no behavior.
 */
namespace Talrato.Fms.Data.CustomModels
{
    public class ApplicationUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
