/*
 * Entity for an admin user whose group memberships are AdminGroupUser join rows. AddGroup and
 * RemoveGroup change only that in-memory collection. Both match rows on the group id and on this
 * user's Id, so Id should be set before either is called.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talrato.Fms.Data.Models
{
    public class AdminUser
    {
        public AdminUser()
        {
            AdminGroupUser = new HashSet<AdminGroupUser>();
        }

        public int Id { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public short Status { get; set; }
        public short UserType { get; set; }
        public bool Deleted { get; set; }

        public ICollection<AdminGroupUser> AdminGroupUser { get; set; }

        /// <summary>
        /// Never adds a duplicate: a second call with the same group id finds the existing row and
        /// does nothing.
        /// </summary>
        public void AddGroup(int adminGroupId)
        {
            AdminGroupUser adminGroupUser = AdminGroupUser.FirstOrDefault(e => e.AdminGroupId == adminGroupId && e.AdminUserId == Id);
            if (adminGroupUser == null)
            {
                AdminGroupUser.Add(new AdminGroupUser { AdminGroupId = adminGroupId, AdminUserId = Id });
            }
        }

        public void RemoveGroup(int adminGroupId)
        {
            // Find the AdminGroupUser to remove
            var adminGroupUserToRemove = AdminGroupUser.FirstOrDefault(e => e.AdminGroupId == adminGroupId && e.AdminUserId == Id);

            // Remove it from the collection if found
            if (adminGroupUserToRemove != null)
            {
                // Only the collection is changed here. Nothing is saved by this method.
                AdminGroupUser.Remove(adminGroupUserToRemove);
            }
        }
    }
}
