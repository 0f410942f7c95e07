/*
 * Records the outcome of a CSI retry as a system audit-log entry, then passes the saved entry to
 * Syslog. The message and status follow result.Success, and the result's messages become the
 * entry's details. Any exception is logged and swallowed, so callers get no error back.
 */
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Talrato.Fms.AuditLogManager.Business
{
    public partial class AuditManager
    {
        public void LogCsiRetryComplete(Result<CsiModel> result)
        {
            try
            {
                string message = "";
                if (result.Success)
                {
                    message = "CSI '" + result.ReturnObject.Name + "' is up to date.";
                }
                else
                {
                    // On failure the name falls back to empty, giving "CSI '' retry updates
                    // failed."
                    string csiName = result.ReturnObject != null ? result.ReturnObject.Name : "";
                    message = "CSI '" + csiName + "' retry updates failed.";
                }
                AuditLog auditLog = new AuditLog();
                auditLog.ActionId = db.Action.FirstOrDefault(e => e.Name.Equals("RetryCsi")).Id;
                auditLog.ActionTime = DateTimeOffset.Now;
                auditLog.Deleted = false;
                auditLog.Details = "";
                // Messages are joined with CRLF, e.g. ["a","b"] gives "a\r\nb"; empty messages
                // before the first non-empty one add no separator.
                foreach (var m in result.MessageList)
                {
                    if (!String.IsNullOrEmpty(auditLog.Details))
                    {
                        auditLog.Details += "\r\n";
                    }
                    auditLog.Details += m;
                }
                auditLog.Message = message;
                auditLog.Status = result.Success ? (int)Enums.AuditLogStatus.Success : (int)Enums.AuditLogStatus.Error;
                auditLog.UserTypeId = (int)Enums.AuditUserType.System;
                // Null when ReturnObject is null.
                auditLog.CsiId = result.ReturnObject?.Id;
                db.AuditLog.Add(auditLog);
                db.SaveChanges();
                // Reached only if SaveChanges did not throw.
                Syslog(auditLog);
            }
            catch (Exception ex)
            { 
                // Logs the innermost exception, whether it came from building, saving or Syslog.
                _logger.LogError(ex.GetBaseException(), "Failed to create audit log.");
            }
        }


    }

}
