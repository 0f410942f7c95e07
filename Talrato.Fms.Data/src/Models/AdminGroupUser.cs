/*
 * Join entity that pairs one AdminGroup with one AdminUser by their two ids.
 */
namespace Talrato.Fms.Data.Models
{
    public class AdminGroupUser
    {
        public int AdminGroupId { get; set; }
        public int AdminUserId { get; set; }

        public AdminGroup AdminGroup { get; set; }
        public AdminUser AdminUser { get; set; }
    }
}
