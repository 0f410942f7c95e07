/*
 * Serves the device-facing SccEvent.aspx endpoint and reports the outcome as 200 or 500 depending
 * on the operation's result. Before every action, OnActionExecuting records the caller's IP in
 * ipAddress. SccEvent passes its query parameters to a new CompatibilityOperation built from the
 * scoped SccContext and the two settings objects bound in Startup. It then returns that
 * operation's ReturnObject as the body in both the success and failure cases.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Data.Models;
using Talrato.Fms.SccApi.Business.Utils;
using Talrato.Fms.SccApi.Filters;
using Talrato.Fms.Common;
using Talrato.Fms.SccApi.Business.Operations;


namespace Talrato.Fms.SccApi.Controllers
{
    public class CompatibilityController : Controller
    {
        private SccContext db;
        private AuditManager auditManager;
        
        private readonly ILogger<CompatibilityController> _logger;

        public Scc loggedInScc;
        public string ipAddress;

        private readonly NetBurnerSettings _netBurnerSettings;
        private readonly UpdateSccPythonSettings _updateSccPythonSettings;

        public CompatibilityController(SccContext context, ILogger<CompatibilityController> logger, 
            IOptions<NetBurnerSettings> netBurnerSettings,
            IOptions<UpdateSccPythonSettings> updateSccPythonSettings,
            AuditManager auditManagerIn)
        {
            db = context;
            auditManager = auditManagerIn;
            _logger = logger;
            _netBurnerSettings = netBurnerSettings.Value;
            _updateSccPythonSettings = updateSccPythonSettings.Value;
        }

        /// <summary>
        /// Runs before every action of this controller, so ipAddress is filled in before any action
        /// reads it.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext ctx)
        {
            base.OnActionExecuting(ctx);

            // On Windows the address comes from the connection itself; elsewhere it is taken from
            // the X-Real-IP header, which yields an empty string when the header is absent.
            if (Crypto.Windows)
            {
                // Debug environment
                ipAddress = this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress.ToString();
            }
            else
            {
                // Production Linux environment
                ipAddress = ctx.HttpContext.Request.Headers["X-Real-IP"].ToString();
            }
        }

        /// <summary>
        /// Matches paths after Startup's rewriter strips a leading sccmanager/ segment, so
        /// SccManager/SccEvent.aspx also lands here.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("SccEvent.aspx")]
        public IActionResult SccEvent(string ip, string mac, string version, string type, string mode, bool noupdate = false, string csysname = "")
        {
            _logger.LogInformation($"SccEvent {ip}, {mac}, {version}, {type}, {mode}");

            var op = new CompatibilityOperation(db, _netBurnerSettings, _updateSccPythonSettings, _logger);
            var result = op.GetSccData(ip, mac, version, type, mode, noupdate, csysname);

            _logger.LogInformation("SccEvent result: " + Newtonsoft.Json.JsonConvert.SerializeObject(result));

            if (result.Success)
            {
                return new ObjectResult(result.ReturnObject);
            }
            else
            {
                // A failed operation still returns its ReturnObject as the body, only with status
                // 500.
                return StatusCode(500, result.ReturnObject);
            }
        }
    }
}
