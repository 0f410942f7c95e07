/*
 * Carries an admin user's id, email, user name, password and first and last names as plain
 * settable properties.
 */
namespace Talrato.Fms.Data.CustomModels
{
    public class AdminUserModel
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
