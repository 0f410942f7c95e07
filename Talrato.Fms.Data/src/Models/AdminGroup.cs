/*
 * Entity for an admin group with its Active Directory codes and a Deleted flag. Members link to it
 * through AdminGroupUser join rows, and the constructor starts that set empty.
 */
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class AdminGroup
    {
        public AdminGroup()
        {
            AdminGroupUser = new HashSet<AdminGroupUser>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ActiveDirectoryCode { get; set; }
        public string ActiveDirectoryUserCode { get; set; }
        public bool Deleted { get; set; }

        public ICollection<AdminGroupUser> AdminGroupUser { get; set; }
    }
}
