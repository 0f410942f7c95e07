/*
 * Exposes the management web API as one MVC controller. Each action takes its route, body or form
 * values, passes them to the injected ManagerOperation, and wraps the result in an ObjectResult,
 * or in a file result for downloads. Actions that change data then hand the signed-in user, the
 * operation's result and the client address to AuditManager, so the audit entry is written after
 * the change is attempted, whether or not it succeeded. Edits capture the prior state first,
 * either by reading it before the change or through an out parameter, so the audit can show before
 * and after. OnActionExecuting fills ipAddress before every action, and the actions read
 * loggedInUser, which they expect to be set by then.
 */
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Common;
using Talrato.Fms.Data;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Management.Business.Operations;
using Talrato.Management.Business.Utils;
using Talrato.Management.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using NLog.Web.LayoutRenderers;
using static Talrato.Fms.Data.Utils.Enums;

namespace Talrato.Management.Controllers
{
	/// <summary>
	/// This controller class contains all the endpoints used by the Provisioning UI for CSI operations in
	/// the system. These endpoints are protected by Authorization filter to allow only specific roles to
	/// access it.
	/// </summary>
	public class ManagerController : Controller
    {
        /// <summary>
        /// Receives one audit entry per data-changing action. The controller only calls its Log
        /// methods and never uses anything they return.
        /// </summary>
        private readonly AuditManager auditManager;
        /// <summary>
        /// The signed-in admin user. Write actions dereference it with the null-forgiving operator
        /// and read its Id or pass it whole to the audit. GetCurrentUser also checks it for null
        /// and reads its group memberships and user name.
        /// </summary>
        public AdminUser? loggedInUser;
        /// <summary>
        /// Client address captured in OnActionExecuting and passed to every audit call. It belongs
        /// to a single request because the framework creates a controller instance per request.
        /// </summary>
        public string? ipAddress;

        /// <summary>
        /// Log file settings, unwrapped once from IOptions in the constructor and passed unchanged
        /// to ValidateFilter and ZipLogFiles.
        /// </summary>
        LogFileSettings LogFileSettings;

        /// <summary>
        /// Holds all business logic and data access. Actions here only unpack input, call it, audit
        /// and return its result.
        /// </summary>
        private readonly ManagerOperation _operation;

        /// <summary>
        /// All three dependencies come from the DI container. logFileSettings.Value is read here so
        /// later actions work with the plain settings object rather than the options wrapper.
        /// </summary>
        public ManagerController(ManagerOperation operation, IOptions<LogFileSettings> logFileSettings, AuditManager auditManagerIn)
        {
            _operation = operation;
            this.auditManager = auditManagerIn;
            LogFileSettings = logFileSettings.Value;
        }

        /// <summary>
        /// Runs before every action in this controller, so ipAddress is already set when any action
        /// reaches its audit call.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext ctx)
        {
            // Calls the base first so the Controller class keeps its own pre-action behaviour
            // before the address is captured.
            base.OnActionExecuting(ctx);

            // Crypto.Windows chooses where the address comes from: the connection's remote
            // endpoint in one branch, a forwarded request header in the other.
            if (Crypto.Windows)
            {
                // The ?. short-circuits the whole chain, so a missing connection feature leaves
                // ipAddress null instead of throwing. The ! only tells the compiler that
                // RemoteIpAddress is not null.
                ipAddress = HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress!.ToString();
            }
            else
            {
                // X-Real-IP is the header a reverse proxy conventionally adds with the client
                // address. When the header is absent, ToString on the empty StringValues gives an
                // empty string rather than null.
                ipAddress = ctx.HttpContext.Request.Headers["X-Real-IP"].ToString();
            }
        }

        /// <summary>
        /// Read-only endpoints use ManagerAuthorization with no role list. Endpoints that change
        /// data pass an explicit list, mostly admin and superadmin, or superadmin alone for
        /// application settings.
        /// </summary>
        [ManagerAuthorization]
        [Route("api1/version")]
        public IActionResult GetVersion()
        {
            var result = _operation.GetVersion();

            return new ObjectResult(result);
        }

        [ManagerAuthorization]
        [Route("api1/settings")]
        public IActionResult GetSettings()
        {
            var result = _operation.GetSettings();

            return new ObjectResult(result);
        }

        /// <summary>
        /// This read names all three roles explicitly, including user.
        /// </summary>
        [ManagerAuthorization(new[] { "user", "admin", "superadmin" })]
        [Route("api1/current-user")]
        public IActionResult GetCurrentUser()
        {
            // Returns data only when Crypto.Windows is false and a user is present. Otherwise it
            // falls through to EmptyResult, which writes no body.
            if (!Crypto.Windows && loggedInUser != null)
            {
                string userRole;

                // The group checks run in order, so the highest matching role wins. A user in
                // groups 1 and 2 is reported as superadmin, one only in group 2 as admin, and one
                // in neither as user, whatever other groups they belong to.
                if (loggedInUser.AdminGroupUser.Any(u => u.AdminGroupId == 1))
                {
                    userRole = "superadmin";
                }
                else if (loggedInUser.AdminGroupUser.Any(u => u.AdminGroupId == 2))
                {
                    userRole = "admin";
                }
                else
                {
                    userRole = "user";
                }
            
                // The anonymous object serialises to a JSON object with role and name properties.
                var result = new { role = userRole, name = loggedInUser.UserName };

                return new ObjectResult(result);
            }

            return new EmptyResult();
        }

        [Route("api1/region/list")]
        [ManagerAuthorization]
        public IActionResult GetRegions()
        {
            var result = _operation.GetRegions();

            return new ObjectResult(result);
        }

        [Route("api1/region/get/{id}")]
        [ManagerAuthorization]
        public IActionResult GetRegion(Guid id)
        {
            var result = _operation.GetRegion(id);

            return new ObjectResult(result);
        }

        [Route("api1/region/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddRegion([FromBody] RegionModel region)
        {
            // The user's Id goes to the operation as well as to the audit. The ! means a missing
            // user would throw here, before anything is added.
            var result = _operation.AddRegion(region, loggedInUser!.Id);

            // The audit receives the operation's result whether or not it reports success, so
            // failed attempts are logged too.
            this.auditManager.LogRegionAdd(loggedInUser, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/region/edit")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult EditRegion([FromBody] RegionModel region)
        {
            // The old region is read before EditRegion runs. Reading it afterwards would return
            // the changed record and the audit would show no difference. ReturnObject can be null
            // for an unknown id, and that null is passed to the audit as is.
            var oldRegion = _operation.GetRegion(region.Id).ReturnObject;
            var result = _operation.EditRegion(region);

            this.auditManager.LogRegionUpdate(loggedInUser!, oldRegion, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/region/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteRegion(Guid id)
        {
            // Only the route id is needed. The audit works from the result alone, so no prior read
            // is taken.
            var result = _operation.DeleteRegion(id);

            this.auditManager.LogRegionDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/list")]
        [ManagerAuthorization]
        public IActionResult GetScc5Nets()
        {
            var result = _operation.GetScc5Nets();

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/get/{id}")]
        [ManagerAuthorization]
        public IActionResult GetScc5Net(Guid id)
        {
            var result = _operation.GetScc5Net(id);

            return new ObjectResult(result);
        }

        /// <summary>
        /// The {id} in this route is not bound to any parameter. The record is identified by the
        /// model in the body.
        /// </summary>
        [Route("api1/scc5net/edit/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult EditScc5Net([FromBody] Scc5NetModel scc5Net)
        {
            // EditScc5Net returns the pre-edit state through oldScc5Net, so no separate read is
            // needed before the call, unlike EditRegion.
            var result = _operation.EditScc5Net(scc5Net, out Scc5NetModel oldScc5Net);

            this.auditManager.LogScc5NetUpdate(loggedInUser!, oldScc5Net, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddScc5Net([FromBody] Scc5NetModel scc5Net)
        {
            var result = _operation.AddScc5Net(scc5Net);

            this.auditManager.LogScc5NetCreate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteScc5Net(Guid id)
        {
            var result = _operation.DeleteScc5Net(id);

            // Single deletes pass false as an extra final argument, which the bulk delete further
            // down leaves out.
            this.auditManager.LogScc5NetDelete(loggedInUser!, result, ipAddress, false);

            return new ObjectResult(result);
        }

        [Route("api1/scc5Net/region")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkUpdateScc5NetRegion([FromBody] JObject input)
        {
            // oldRegions maps each affected id to the region it had before the bulk change, so the
            // audit can record each move from its previous region.
            var result = _operation.BulkUpdateScc5NetRegion(input, out Dictionary<Guid, RegionModel> oldRegions);

            this.auditManager.LogScc5NetUpdateRegion(loggedInUser!, oldRegions, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/delete")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkDeleteScc5Nets([FromBody] JArray input)
        {
            // The JSON array body is passed unparsed to the operation, which interprets its
            // contents.
            var result = _operation.BulkDeleteScc5Nets(input);

            this.auditManager.LogScc5NetDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/firmware")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkPushScc5NetFirmware([FromBody] JObject input)
        {
            // Firmware pushes for SCC5NET, Mercury and CSI all use LogFirmwareBatchStart, so each
            // is audited as the start of a firmware batch.
            var result = _operation.BulkPushScc5NetFirmware(input);

            this.auditManager.LogFirmwareBatchStart(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/register")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult RegisterScc5Net([FromBody] Scc5NetModel scc5Net)
        {
            var result = _operation.RegisterScc5Net(scc5Net);

            // Unlike the add path, the audit receives the submitted model as well as the result.
            this.auditManager.LogScc5NetRegister(loggedInUser!, scc5Net, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc5net/update/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateScc5Net(Guid id)
        {
            // Takes only the id from the route. Nothing is read from the request body.
            var result = _operation.UpdateScc5Net(id);

            this.auditManager.LogScc5NetRetryUpdates(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/list")]
        [ManagerAuthorization]
        public IActionResult GetSigns()
        {
            var result = _operation.GetMercurySigns();

            return new ObjectResult(result);
        }

        [Route("api1/mercury/get/{id}")]
        [ManagerAuthorization]
        public IActionResult GetSign(Guid id)
        {
            var result = _operation.GetMercurySign(id);

            return new ObjectResult(result);
        }

        /// <summary>
        /// As with the SCC5NET edit, {id} is not bound. The sign is identified by the body model,
        /// and the old state returns through oldSign.
        /// </summary>
        [Route("api1/mercury/edit/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult EditSign([FromBody] MercurySignModel sign)
        {
            var result = _operation.EditMercurySign(sign, out MercurySignModel oldSign);

            this.auditManager.LogMercurySignUpdate(loggedInUser!, oldSign, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddSign([FromBody] MercurySignModel sign)
        {
            var result = _operation.AddMercurySign(sign);

            this.auditManager.LogMercurySignCreate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteSign(Guid id)
        {
            var result = _operation.DeleteMercurySign(id);

            this.auditManager.LogMercurySignDelete(loggedInUser!, result, ipAddress, false);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/register")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult RegisterSign([FromBody] MercurySignModel sign)
        {
            var result = _operation.RegisterMercurySign(sign);

            this.auditManager.LogMercurySignRegister(loggedInUser!, sign, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/region")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkUpdateMercurySignRegion([FromBody] JObject input)
        {
            // Same bulk region pattern as for SCC5NET: prior regions per id come back through
            // oldRegions for the audit.
            var result = _operation.BulkUpdateMercurySignRegion(input, out Dictionary<Guid, RegionModel> oldRegions);

            this.auditManager.LogMercurySignUpdateRegion(loggedInUser!, oldRegions, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/firmware")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkPushMercurySignFirmware([FromBody] JObject input)
        {
            var result = _operation.BulkPushMercurySignFirmware(input);

            this.auditManager.LogFirmwareBatchStart(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/delete")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkDeleteMercurySigns([FromBody] JArray input)
        {
            var result = _operation.BulkDeleteMercurySigns(input);

            this.auditManager.LogMercurySignDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/update/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateMercurySign(Guid id)
        {
            var result = _operation.UpdateMercurySign(id);

            this.auditManager.LogMercurySignRetryUpdates(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/config/list")]
        [ManagerAuthorization]
        public IActionResult GetSignConfigs()
        {
            var result = _operation.GetSignConfigs();

            return new ObjectResult(result);
        }

        /// <summary>
        /// With no verb attribute this route accepts any HTTP method, but the request model is
        /// still read from the body.
        /// </summary>
        [Route("api1/mercury/config/pull")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult PullSignConfig([FromBody] MercuryConfigRequestModel input)
        {
            var result = _operation.PullSignConfig(input);

            this.auditManager.LogMercurySignPullConfig(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/config/push")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult PushSignConfig([FromBody] MercuryConfigRequestModel input)
        {
            var result = _operation.PushSignConfig(input);

            this.auditManager.LogMercurySignPushConfig(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/config/bulk-push")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkPushSignConfig([FromBody] MercuryConfigRequestModel input)
        {
            // The operation returns a list of MercuryConfigModel entries, and each one is audited
            // separately below rather than the batch being audited once.
            var result = _operation.BulkPushSignConfig(input);

            // When there is no list, one audit entry is still written with an empty Result, so the
            // attempt is logged in either case.
            if (result.ReturnObject != null)
            {
                foreach (var config in result.ReturnObject)
                {
                    // Each config gets its own Result whose Success mirrors config.Succeeded. For
                    // example, three configs of which two succeeded produce three audit entries:
                    // two with Success true and one with false.
                    var singleResult = new Result<MercuryConfigModel>();

                    singleResult.ReturnObject = config;
                    singleResult.Success = config.Succeeded;

                    this.auditManager.LogMercurySignPushConfig(loggedInUser!, singleResult, ipAddress);
                }
            }
            else
            {
                this.auditManager.LogMercurySignPushConfig(loggedInUser!, new Result<MercuryConfigModel>(), ipAddress);
            }

            return new ObjectResult(result);
        }

        [Route("api1/mercury/config/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteSignConfig(int id)
        {
            // The id here is an int, unlike the Guid ids used for regions and devices.
            var result = _operation.DeleteSignConfig(id);

            this.auditManager.LogMercuryConfigDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/ca/list")]
        [ManagerAuthorization]
        public IActionResult GetMercuryCertificateAuthorities()
        {
            var result = _operation.GetMercuryCertificateAuthorities();

            return new ObjectResult(result);
        }

        [Route("api1/mercury/ca/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddMercuryCertificateAuthority()
        {
            // The file comes from the multipart form field caFile. Files[name] returns null when
            // no such field is present, and that null is passed to the operation unchanged.
            var caFile = Request.Form.Files["caFile"];

            var result = _operation.UploadMercuryCertificateAuthority(caFile);

            this.auditManager.LogMercuryCaCreate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/ca/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteMercuryCertificateAuthority(int id)
        {
            var result = _operation.DeleteMercuryCertificateAuthority(id);

            this.auditManager.LogMercuryCaDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/ca/sync")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkSyncMercuryCertificateAuthorities([FromBody] JArray input)
        {
            // Uses the same per-item audit scheme as BulkPushSignConfig, here with
            // MercurySignOpModel entries and LogMercuryCaSync, plus one empty entry when no list
            // comes back.
            var result = _operation.BulkSyncMercuryCertificateAuthorities(input);

            if (result.ReturnObject != null)
            {
                foreach (var singleOp in result.ReturnObject)
                {
                    var singleResult = new Result<MercurySignOpModel>();

                    singleResult.ReturnObject = singleOp;
                    singleResult.Success = singleOp.Succeeded;

                    this.auditManager.LogMercuryCaSync(loggedInUser!, singleResult, ipAddress);
                }
            }
            else
            {
                this.auditManager.LogMercuryCaSync(loggedInUser!, new Result<MercurySignOpModel>(), ipAddress);
            }

            return new ObjectResult(result);
        }

        [Route("api1/mercury/image/list")]
        [ManagerAuthorization]
        public IActionResult GetMercuryImages()
        {
            var result = _operation.GetMercuryImages();

            return new ObjectResult(result);
        }

        [Route("api1/mercury/image/{id}")]
        [ManagerAuthorization]
        public IActionResult GetMercuryImage(int id)
        {
            // filename is set through the out parameter, and both it and content are checked
            // before anything is returned.
            var content = _operation.GetMercuryImageContent(id, out string filename);

            // A null content and an empty or null filename both lead to 404, so either one signals
            // a missing image.
            if (content == null || string.IsNullOrEmpty(filename))
            {
                return NotFound();
            }

            return File(content, filename);
        }

        [Route("api1/mercury/image/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddMercuryImage()
        {
            // Read from the imageFile form field. As with the CA upload, a missing field yields
            // null.
            var imageFile = Request.Form.Files["imageFile"];

            var result = _operation.UploadMercuryImage(imageFile);

            this.auditManager.LogMercuryImageUpload(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/image/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteMercuryImage(int id)
        {
            var result = _operation.DeleteMercuryImage(id);

            this.auditManager.LogMercuryImageDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/mercury/image/sync")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkSyncMercuryImages([FromBody] JArray input)
        {
            // Same per-item audit pattern as the CA sync, using LogMercuryImageSync.
            var result = _operation.BulkSyncMercuryImages(input);

            if (result.ReturnObject != null)
            {
                foreach (var singleOp in result.ReturnObject)
                {
                    var singleResult = new Result<MercurySignOpModel>();

                    singleResult.ReturnObject = singleOp;
                    singleResult.Success = singleOp.Succeeded;

                    this.auditManager.LogMercuryImageSync(loggedInUser!, singleResult, ipAddress);
                }
            }
            else
            {
                this.auditManager.LogMercuryImageSync(loggedInUser!, new Result<MercurySignOpModel>(), ipAddress);
            }

            return new ObjectResult(result);
        }

        [Route("api1/csi/list")]
        [ManagerAuthorization]
        public IActionResult GetCsis()
        {
            var result = _operation.GetCsis();

            return new ObjectResult(result);
        }

        [Route("api1/csi/get/{id}")]
        [ManagerAuthorization]
        public IActionResult GetCsi(Guid id)
        {
            var result = _operation.GetCsi(id);

            return new ObjectResult(result);
        }

        [Route("api1/csi/edit/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult EditCsi([FromBody] CsiModel csi)
        {
            // oldCsi carries the pre-edit CSI out of the operation for the before-and-after audit.
            // The route {id} is not bound here either.
            var result = _operation.EditCsi(csi, out CsiModel oldCsi);

            this.auditManager.LogCsiUpdate(loggedInUser!, oldCsi, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/add")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult AddCsi([FromBody] CsiModel csi)
        {
            var result = _operation.AddCsi(csi);

            this.auditManager.LogCsiCreate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteCsi(Guid id)
        {
            var result = _operation.DeleteCsi(id);

            this.auditManager.LogCsiDelete(loggedInUser!, result, ipAddress, false);

            return new ObjectResult(result);
        }

        [Route("api1/csi/region")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkUpdateCsiRegion([FromBody] JObject input)
        {
            var result = _operation.BulkUpdateCsiRegion(input, out Dictionary<Guid, RegionModel> oldRegions);

            this.auditManager.LogCsiUpdateRegion(loggedInUser!, oldRegions, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/delete")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkDeleteCsis([FromBody] JArray input)
        {
            var result = _operation.BulkDeleteCsis(input);

            this.auditManager.LogCsiDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/firmware")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkPushCsiFirmware([FromBody] JObject input)
        {
            var result = _operation.BulkPushCsiFirmware(input);

            this.auditManager.LogFirmwareBatchStart(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/register")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult RegisterCsi([FromBody] CsiModel csi)
        {
            var result = _operation.RegisterCsi(csi);

            this.auditManager.LogCsiRegister(loggedInUser!, csi, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/csi/update/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateCsi(Guid id)
        {
            var result = _operation.UpdateCsi(id);

            this.auditManager.LogCsiRetryUpdates(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/list")]
        [ManagerAuthorization]
        public IActionResult GetSccs()
        {
            // This parameterless route passes HardwareVersion.Unknown to the same operation that
            // the numbered route below uses.
            var result = _operation.GetSccs(HardwareVersion.Unknown);

            return new ObjectResult(result);
        }

        [Route("api1/scc/list/{hardwareVersion}")]
        [ManagerAuthorization]
        public IActionResult GetSccs(int hardwareVersion)
        {
            // Casting an int to an enum does not check that the value is defined, so any number in
            // the route reaches the operation. For example, 99 becomes (HardwareVersion)99.
            var result = _operation.GetSccs((HardwareVersion)hardwareVersion);

            return new ObjectResult(result);
        }

        [Route("api1/scc/get/{id}")]
        [ManagerAuthorization]
        public IActionResult GetScc(Guid id)
        {
            var result = _operation.GetScc(id);

            return new ObjectResult(result);
        }

        [Route("api1/scc/get-cert/{id}")]
        [ManagerAuthorization]
        public IActionResult GetSccWithCertificate(Guid id)
        {
            var result = _operation.GetSccWithCertificate(id);

            return new ObjectResult(result);
        }

        [Route("api1/scc/logfiles/{id}")]
        [HttpPost]
        [ManagerAuthorization]
        public IActionResult GetSccLogFiles(Guid id, [FromBody] SccLogSearchFilter filter)
        {
            // The SCC id comes from the route and the search filter from the JSON body of the
            // POST.
            var result = _operation.GetSccLogFiles(id, filter);

            return new ObjectResult(result);
        }

        [Route("api1/scc/edit")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult EditScc([FromBody] SccModel scc)
        {
            // Read before EditScc for the same reason as in EditRegion: the audit needs the record
            // as it was before the change.
            var oldScc = _operation.GetScc(scc.Id).ReturnObject;
            var result = _operation.EditScc(scc);

            this.auditManager.LogSccUpdate(loggedInUser!, oldScc, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteScc(Guid id)
        {
            var result = _operation.DeleteScc(id);

            this.auditManager.LogSccDelete(loggedInUser!, result, ipAddress, false);

            return new ObjectResult(result);
        }

        [Route("api1/scc/delete")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkDeleteSccs([FromBody] JArray input)
        {
            var result = _operation.BulkDeleteSccs(input);

            this.auditManager.LogSccDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/approve")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkApproveSccs([FromBody] JArray input)
        {
            // Approval takes a JSON array body, and the audit gets only the result, with no prior
            // state.
            var result = _operation.BulkApproveSccs(input);

            this.auditManager.LogSccApproval(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/firmware")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkAssignSccFirmware([FromBody] JObject input)
        {
            // oldFirmware maps each SCC id to its previously assigned firmware version, which the
            // audit call records next to the result.
            var result = _operation.BulkAssignSccFirmware(input, out Dictionary<Guid, string> oldFirmware);

            this.auditManager.LogSccFirmwareAssign(loggedInUser!, oldFirmware, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/region")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult BulkUpdateSccRegion([FromBody] JObject input)
        {
            var result = _operation.BulkUpdateSccRegion(input, out Dictionary<Guid, RegionModel> oldRegions);

            this.auditManager.LogSccUpdateRegion(loggedInUser!, oldRegions, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/statechange/{id}")]
        [ManagerAuthorization]
        public IActionResult GetSccStateChanges(Guid id)
        {
            var result = _operation.GetSccStateChanges(id);

            return new ObjectResult(result);
        }

        [Route("api1/scc/licensekey/{id}")]
        [ManagerAuthorization]
        public IActionResult GetSccLicenseKeys(Guid id)
        {
            var result = _operation.GetSccLicenseKeys(id);

            return new ObjectResult(result);
        }


        #region Codec Password

        [Route("api1/passwords/all")]
        [ManagerAuthorization]
        public IActionResult GetRegionCodecData()
        {
            // Returns the codec password data for all regions. It is a read, so nothing is
            // audited.
            var result = _operation.GetRegionCodecData();

            return new ObjectResult(result);
        }

        [Route("api1/passwords/list")]
        [ManagerAuthorization]
        public IActionResult GetPasswordTypes()
        {
            var result = _operation.GetPasswordTypes();

            return new ObjectResult(result);
        }

        [Route("api1/passwords/update")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdatePassword([FromBody] CodecSettingModel data)
        {
            // The user's Id is passed to the operation as well as to the audit.
            var result = _operation.UpdatePassword(data, loggedInUser!.Id);

            this.auditManager.LogPasswordUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/region-data/list")]
        [ManagerAuthorization]
        public IActionResult GetRegionSettingTypes()
        {
            var result = _operation.GetRegionSettingTypes();

            return new ObjectResult(result);
        }

        [Route("api1/region-data")]
        [ManagerAuthorization]
        public IActionResult GetRegionSettings()
        {
            var result = _operation.GetRegionData();

            return new ObjectResult(result);
        }

        [Route("api1/region-data/{id}")]
        [ManagerAuthorization]
        public IActionResult GetRegionDatum(int id)
        {
            var result = _operation.GetRegionDatum(id);

            return new ObjectResult(result);
        }

        [Route("api1/region-data/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult SetRegionData(int id, [FromBody] CodecDataModel codecData)
        {
            // The route id is not passed on; the operation works from the body. The previous
            // value comes back through the out parameter for the audit entry.
            var result = _operation.SetRegionData(codecData, loggedInUser!.Id, out string oldValue);

            // The audit receives the previous value captured by SetRegionData, placed after the
            // result.
            this.auditManager.LogRegionDataUpdate(loggedInUser!, result, oldValue, ipAddress);

            return new ObjectResult(result);
        }

        #endregion

        #region SCC Data

        [Route("api1/codec/list")]
        [ManagerAuthorization]
        public IActionResult GetCodecs()
        {
            var result = _operation.GetCodecs();

            return new ObjectResult(result);
        }

        [Route("api1/scc/data/current/{id}")]
        [ManagerAuthorization]
        public IActionResult GetCurrentSccData(Guid id)
        {
            // Only the SCC id is needed to fetch the current data. The list route below also takes
            // a setting id.
            var result = _operation.GetCurrentSccData(id);

            return new ObjectResult(result);
        }

        [Route("api1/scc/data/list/{id}/{settingId}")]
        [ManagerAuthorization]
        public IActionResult GetSccData(Guid id, int settingId)
        {
            var result = _operation.GetSccData(id, settingId);

            return new ObjectResult(result);
        }

        [Route("api1/scc/data/update")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateSccData([FromBody] SccDataModel data)
        {
            // The body model is passed whole, and the audit records only the result.
            var result = _operation.UpdateSccData(data);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/certificate/upload/ca")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UploadCertificateAuthority()
        {
            // Guid.Parse and int.Parse throw FormatException when a form value is missing or
            // malformed. The action then fails before the operation runs, and no audit entry is
            // written.
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            // Only a CA file is sent on this route. The service certificate route below calls the
            // same UploadCertificate with a key file and password as well.
            var fileCA = Request.Form.Files["caFile"];

            var result = _operation.UploadCertificate(sccId, settingId, fileCA);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/certificate/upload/sc")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UploadServiceCertificate()
        {
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            // The password arrives as a plain form field next to the two files and goes straight
            // to the operation.
            string password = Request.Form["password"].ToString();
            var fileSC = Request.Form.Files["scFile"];
            var fileKey = Request.Form.Files["pkFile"];

            var result = _operation.UploadCertificate(sccId, settingId, fileSC, fileKey, password);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/certificate/upload/scc")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult SetSccCertificate()
        {
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            string password = Request.Form["password"].ToString();
            var fileSC = Request.Form.Files["scFile"];
            var fileKey = Request.Form.Files["pkFile"];

            // Read before SetSccCertificate runs, through the same call as the get-cert endpoint,
            // so the audit compares against the record as it was.
            var oldScc = _operation.GetSccWithCertificate(sccId).ReturnObject;

            // settingId is parsed above but not passed on here. Its parse still makes a request
            // with a bad value fail.
            var result = _operation.SetSccCertificate(sccId, fileSC, fileKey, password);

            // Audited as an SCC update with before and after state, not as an SCC data update like
            // the other certificate routes.
            this.auditManager.LogSccUpdate(loggedInUser!, oldScc, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/certificate/delete")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteCertificate()
        {
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            // The fingerprint is taken as a single string, while the services route below reads
            // fingerprints as a multi-valued field.
            string fingerprint = Request.Form["fingerprint"].ToString();

            var result = _operation.DeleteCertificate(sccId, settingId, fingerprint);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/certificate/updateservices")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateCertificateServices()
        {
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            // Each of these fields is a StringValues, so one form key can carry several values,
            // such as one per fingerprint. They are passed on without conversion.
            var fingerprints = Request.Form["Fingerprint"];
            var https = Request.Form["HTTPS"];
            var dot1x = Request.Form["802.1X"];
            var sip = Request.Form["SIP"];
            var audit = Request.Form["Audit"];

            // Arguments are matched by position: fingerprints, then audit, https, dot1x and sip.
            // The call passes them in a different order than they are read above.
            var result = _operation.UpdateCertificateServices(sccId, settingId,
                fingerprints, audit, https, dot1x, sip);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/scc/codecusers")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult UpdateCodecUsers()
        {
            Guid sccId = Guid.Parse(Request.Form["sccId"].ToString());
            int settingId = int.Parse(Request.Form["settingId"].ToString());
            // username and password stay StringValues, so several pairs can be sent under the same
            // keys.
            var username = Request.Form["username"];
            var password = Request.Form["password"];

            var result = _operation.UpdateCodecUsers(sccId, settingId, username, password);

            this.auditManager.LogSccDataUpdate(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }
        #endregion

        #region Firmware
        [Route("api1/firmware/upload")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        [DisableRequestSizeLimit, RequestFormLimits(MultipartBodyLengthLimit = int.MaxValue, ValueLengthLimit = int.MaxValue)]
        public IActionResult UploadFirmware(ICollection<IFormFile> file)
        {
            // Splits on commas. "a,b" gives two entries, and a missing or empty field gives an
            // array with one empty entry, not an empty array.
            string[] sccIds = Request.Form["sccIds"].ToString().Split(',');

            var result = _operation.UploadFirmware(file, sccIds);

            this.auditManager.LogFirmwareUpload(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/list")]
        [ManagerAuthorization]
        public IActionResult GetFirmwares()
        {
            // As with SCC listing, the parameterless route passes HardwareVersion.Unknown and the
            // numbered route casts without a range check.
            var result = _operation.GetFirmwares(HardwareVersion.Unknown);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/list/{hardwareVersion}")]
        [ManagerAuthorization]
        public IActionResult GetFirmwares(int hardwareVersion)
        {
            var result = _operation.GetFirmwares((HardwareVersion)hardwareVersion);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteFirmware(int id)
        {
            var result = _operation.DeleteFirmware(id);

            this.auditManager.LogFirmwareDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/download/{id}")]
        [ManagerAuthorization]
        public FileResult DownloadFirmware(int id)
        {
            // filename comes back through the out parameter and becomes the download name of the
            // tar file.
            var operationResult = _operation.GetFirmwareContent(id, out string filename);

            if (operationResult.Success)
            {
                // The content type is set on the response and again on the FileContentResult.
                HttpContext.Response.ContentType = "application/tar";

                FileContentResult result = new FileContentResult(operationResult.ReturnObject, "application/tar")
                {
                    FileDownloadName = filename
                };

                return result;
            }

            return null!;
        }

        [Route("api1/firmware/batch")]
        [ManagerAuthorization]
        public IActionResult GetFirmwareBatchList()
        {
            var result = _operation.GetFirmwareBatchList();

            return new ObjectResult(result);
        }

        [Route("api1/firmware/batch/{id}")]
        [ManagerAuthorization]
        public IActionResult GetFirmwareBatch(int id)
        {
            var result = _operation.GetFirmwareBatch(id);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/batch/delete/{id}")]
        [HttpDelete]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult DeleteFirmwareBatch(int id)
        {
            // Batches use int ids. Deleting one is audited with the operation's result only.
            var result = _operation.DeleteFirmwareBatch(id);

            this.auditManager.LogFirmwareBatchDelete(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/firmware/batch/retry/{id}")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult RetryFirmwareBatch(int id)
        {
            // A retry reuses the stored batch by id, and nothing is read from the body.
            var result = _operation.RetryFirmwareBatch(id);

            this.auditManager.LogFirmwareBatchRetry(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }
        #endregion

        #region Manage

        #region Application Settings
        /// <summary>
        /// Only superadmin can post to this route. The GET on the same path uses
        /// ManagerAuthorization with no role list.
        /// </summary>
        [ManagerAuthorization(new[] { "superadmin" })]
        [Route("api1/settings")]
        [HttpPost]
        public IActionResult SetSettings([FromBody] List<SccManagerSetting> input)
        {
            // oldSettings holds the values before the change, so the audit can record each
            // setting's old and new value.
            var result = _operation.SetSettings(input, out List<SccManagerSetting> oldSettings);

            this.auditManager.LogSccManagerSettingUpdate(loggedInUser!, oldSettings, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/setting")]
        [ManagerAuthorization(new[] { "superadmin" })]
        public IActionResult GetAdminGroups()
        {
            var result = _operation.GetAdminGroups();

            return new ObjectResult(result);
        }

        [Route("api1/setting/groups")]
        [HttpPost]
        [ManagerAuthorization(new[] { "superadmin" })]
        public IActionResult UpdateAdminGroups([FromBody] SettingModel setting)
        {
            // oldSetting is declared with var, and its type follows from the operation's out
            // parameter.
            var result = _operation.UpdateAdminGroups(setting, out var oldSetting);

            this.auditManager.LogAdminGroupUpdate(loggedInUser!, oldSetting, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/setting/password")]
        [HttpPost]
        [ManagerAuthorization(new[] { "superadmin" })]
        public IActionResult UpdateAdminPassword([FromBody] SettingModel setting)
        {
            // The admin password change is audited from the result alone, with no prior value
            // captured.
            var result = _operation.UpdateAdminPassword(setting);

            this.auditManager.LogAdminPassword(loggedInUser!, result, ipAddress);

            return new ObjectResult(result);
        }

        [Route("api1/setting/keycode")]
        [ManagerAuthorization(new[] { "superadmin" })]
        public IActionResult LoadKeyCode()
        {
            var result = _operation.LoadKeyCode();

            return new ObjectResult(result);
        }

        [Route("api1/setting/keycode")]
        [ManagerAuthorization(new[] { "superadmin" })]
        [HttpPost]
        public IActionResult UpdateKeyCode(ICollection<IFormFile> file)
        {
            // oldKey is the previous key, returned through the out parameter, which the license
            // audit records next to the result.
            var result = _operation.UpdateKeyCode(file, out var oldKey);

            this.auditManager.LogLicenseUpdate(loggedInUser!, oldKey, result, ipAddress);

            return new ObjectResult(result);
        }

        #endregion

        #region Audit
        [Route("api1/audit/users")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetAllUsers()
        {
            var result = _operation.GetUsers();

            return new ObjectResult(result);
        }

        [Route("api1/audit/sccs")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetAllSccs()
        {
            var result = _operation.GetAllSccs();

            return new ObjectResult(result);
        }

        [Route("api1/audit/scc5nets")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetAllScc5Nets()
        {
            var result = _operation.GetAllScc5Nets();

            return new ObjectResult(result);
        }

        [Route("api1/audit/mercury")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetAllMercurySigns()
        {
            var result = _operation.GetAllMercurySigns();

            return new ObjectResult(result);
        }

        [Route("api1/audit/csi")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetAllCsis()
        {
            var result = _operation.GetAllCsis();

            return new ObjectResult(result);
        }

        [Route("api1/audit/actions")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult GetActions()
        {
            var result = _operation.GetActions();

            return new ObjectResult(result);
        }

        [Route("api1/audit/logs")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin" ,"superadmin" })]
        public IActionResult GetLogs([FromBody] AuditLogSearchFilter filter)
        {
            // The user list is fetched first and passed into the audit log query. The ! asserts
            // that ReturnObject is not null.
            var users = _operation.GetUsers();

            var result = _operation.GetAuditLogs(users.ReturnObject!, filter);

            return new ObjectResult(result);
        }

        [Route("api1/logs/validate")]
        [HttpPost]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public IActionResult ValidateFilter([FromBody] LogFilterModel model)
        {
            // Checks the filter against the configured log settings without writing an audit
            // entry. DownloadLogs passes the same settings object to the zip step.
            return new ObjectResult(_operation.ValidateFilter(model, LogFileSettings));
        }

        [Route("api1/logs/download")]
        [ManagerAuthorization(new[] { "admin", "superadmin" })]
        public FileResult DownloadLogs(LogFilterModel model)
        {
            // DateTime.Now is server local time. yyyyMMddHHmmss gives fourteen digits, so the name
            // is LogFiles_ plus those digits plus .zip, and downloads made in different seconds
            // get different names.
            string date = String.Format("{0:yyyyMMddHHmmss}", DateTime.Now);
            string filename = "LogFiles_" + date + ".zip";

            // ReturnObject holds the bytes that become the zip file content when Success is true.
            var response = _operation.ZipLogFiles(model, LogFileSettings);

            if (response.Success)
            {
                HttpContext.Response.ContentType = "application/zip";
                FileContentResult result = new FileContentResult(response.ReturnObject, "application/zip")
                {
                    FileDownloadName = filename
                };
                return result;
            }

            return null!;

        }

        #endregion

        #endregion
    }
}
