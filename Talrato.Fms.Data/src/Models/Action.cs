/*
 * Entity for a named action that belongs to one ActionGroup. The constructor starts AuditLog as an
 * empty set, so audit entries can be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace Talrato.Fms.Data.Models
{
    public class Action
    {
        public Action()
        {
            AuditLog = new HashSet<AuditLog>();
        }

        public int Id { get; set; }
        public int ActionGroupId { get; set; }
        public string Description { get; set; }
        public string Name { get; set; }

        public ActionGroup ActionGroup { get; set; }
        public ICollection<AuditLog> AuditLog { get; set; }
    }
}
