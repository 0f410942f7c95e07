/*
 * Carries group and user lists for the user, admin and super admin levels, plus a password and its
 * repeat, with no logic of its own.
 */
namespace Talrato.Fms.Data.CustomModels
{
    public class SettingModel
    {
        public string UserGroups { get; set; }
        public string AdminGroups { get; set; }
        public string SuperAdminGroups { get; set; }
        public string UserUsers { get; set; }
        public string AdminUsers { get; set; }
        public string SuperAdminUsers { get; set; }
        public string Password { get; set; }
        public string PasswordRepeat { get; set; }
    }
}
