/*
 * Entity for one audit record. It stores which Action happened, when, from which IP address and by
 * which user, with optional old and new values. The affected device is identified by one of four
 * nullable Guid columns.
 */
using System;

namespace Talrato.Fms.Data.Models
{
    public class AuditLog
    {
        public int Id { get; set; }
        public int ActionId { get; set; }
        public DateTimeOffset ActionTime { get; set; }
        public bool Deleted { get; set; }
        public string Details { get; set; }
        public string IpAddress { get; set; }
        public string Message { get; set; }
        public Guid? SccId { get; set; }
        public Guid? Scc5NetId { get; set; }
        public Guid? MercurySignId { get; set; }
        public Guid? CsiId { get; set; }
        public int Status { get; set; }
        public string UserFullName { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int UserTypeId { get; set; }
        public string NewValue { get; set; }
        public string OldValue { get; set; }

        public Action Action { get; set; }
    }
}
