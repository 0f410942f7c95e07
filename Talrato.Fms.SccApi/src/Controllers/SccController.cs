/*
 * Serves the api1 HTTP endpoints, each marked with AuthenticateScc, by handing the request to
 * SccOperation and reporting the outcome. Most actions follow the same path: log the call, run the
 * operation, write an audit entry through AuditManager with loggedInScc and ipAddress, log the
 * result, then answer with the payload or an error status. OnActionExecuting runs before each
 * action and fills ipAddress, so the audit calls see the caller's address for that request.
 * loggedInScc is passed to every audit call but is not assigned in this class. Most failures
 * answer 500; the firmware download answers 404, and the state update takes its status code from
 * its result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json.Linq;
using Talrato.Fms.SccApi.Business.Operations;
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.SccApi.Filters;
using Talrato.Fms.Data.Utils;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.CustomModels;
using Microsoft.AspNetCore.Mvc.Filters;
using Talrato.Fms.Common;

namespace Talrato.Fms.SccApi.Controllers;

public class SccController : Controller
{
    public readonly ILogger<SccController> _logger;
    private AuditManager auditManager;
    private readonly SccOperation _operation;

    public Scc loggedInScc;
    /// <summary>
    /// The caller's address for the current request, set by OnActionExecuting. It is null when the
    /// connection feature is missing and empty when the header is absent.
    /// </summary>
    public string? ipAddress;

    public SccController(SccOperation op, ILogger<SccController> logger, AuditManager auditManagerIn)
    {
        _operation = op;
        auditManager = auditManagerIn;
        _logger = logger;
    }

    /// <summary>
    /// On Windows the address comes from the connection itself. Elsewhere it is read from the
    /// X-Real-IP header, whose StringValues gives an empty string when the header is not sent.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext ctx)
    {
        base.OnActionExecuting(ctx);

        if (Crypto.Windows)
        {
            ipAddress = HttpContext.Features.Get<IHttpConnectionFeature>()?.RemoteIpAddress.ToString();
        }
        else
        {
            ipAddress = ctx.HttpContext.Request.Headers["X-Real-IP"].ToString();
        }
    }

    [HttpGet]
    [Route("api1/data/{mac}")]
    [AuthenticateScc]
    public IActionResult RequestData(string mac)
    {
        _logger.LogInformation($"API Call: [HttpGet] api1/data/{mac}");

        var result = _operation.GetSccData(mac);
        // Both this log line and the audit get the full result, unlike GetData, which masks its
        // value in the log.
        _logger.LogInformation($"API Call Result: api1/data/{mac}\n{JsonConvert.SerializeObject(result)}");

        auditManager.LogSccRequestData(loggedInScc, result, ipAddress);

        if (result.Success)
        {
            // On success the body is only the payload, not the Result wrapper. Failures send the
            // whole Result with status 500.
            return new ObjectResult(result.ReturnObject);
        }

        return StatusCode(500, result);
    }

    [HttpGet]
    [Route("api1/data/{mac}/{paramList}")]
    [AuthenticateScc]
    public IActionResult GetData(string mac, string paramList)
    {
        _logger.LogInformation($"API Call: [HttpGet] api1/data/{mac}/{paramList}");

        // This is the same operation as RequestData, narrowed by paramList, which is passed on as
        // the raw route segment.
        var result = _operation.GetSccData(mac, paramList);

        // The audit receives the unmasked result; only the log line below hides the value.
        auditManager.LogSccGetData(loggedInScc, result, ipAddress);

        // This copy keeps the success flag and messages but replaces the value with asterisks, so
        // the log never shows the data. The response below still returns the real value.
        var maskedResult = new Result<String>();
        maskedResult.Success = result.Success;
        maskedResult.MessageList = result.MessageList;
        maskedResult.ReturnObject = "*****";

        _logger.LogInformation($"API Call Result: api1/data/{mac}/{paramList}\n{JsonConvert.SerializeObject(maskedResult)}");

        if (result.Success)
        {
            return new ObjectResult(result.ReturnObject);
        }

        return StatusCode(500, result);
    }

    [HttpPost]
    [Route("api1/data")]
    [AuthenticateScc]
    public IActionResult SetData([FromBody] JObject input)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/data/");

        var result = _operation.SetSccData(input);

        auditManager.LogSccSetData(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api1/data/\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            // The write endpoints answer with the whole Result on success, not only its payload.
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }

    [HttpPost]
    [Route("api1/newdata/{mac}")]
    [AuthenticateScc]
    public IActionResult InitData([FromBody] JObject input, string mac)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/newdata/{mac}");
        // The full request body goes to the log, as in DelData and SetAlerts.
        _logger.LogInformation(input.ToString());

        var result = _operation.InitSccData(input, mac);

        auditManager.LogSccNewData(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api1/newdata/{mac}\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }

    [HttpPost]
    [Route("api1/deldata/{mac}")]
    [AuthenticateScc]
    public IActionResult DelData([FromBody] JArray input, string mac)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/deldata/{mac}");
        _logger.LogInformation(input.ToString());

        // The body here is a JSON array rather than an object, passed on together with the mac
        // from the route.
        var result = _operation.DeleteSccData(input, mac);

        auditManager.LogSccDeletedData(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api1/deldata/{mac}\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }

    [HttpPost]
    [Route("api1/alert/{mac}")]
    [AuthenticateScc]
    public IActionResult SetAlerts([FromBody] JArray input, string mac)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/alert/{mac}");
        _logger.LogInformation(input.ToString());

        var result = _operation.SetSccAlerts(input, mac);

        auditManager.LogSccAlerts(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api/alert/{mac}\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }

    [HttpGet]
    [Route("api1/firmware/assigned/{mac}")]
    [AuthenticateScc]
    public IActionResult GetLatestFirmwareVersion(string mac)
    {
        _logger.LogInformation($"API Call: [HttpGet] api1/firmware/assigned/{mac}");

        var result = _operation.GetLatestFirmwareVersion(mac);

        auditManager.LogSccGetLatestFirmwareVersion(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api1/firmware/assigned/{mac}\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            // As in RequestData, success returns only the payload.
            return new ObjectResult(result.ReturnObject);
        }

        return StatusCode(500, result);
    }

    [HttpGet]
    [Route("api1/firmware/packages/{major}/{minor}/{patch}/{build}")]
    [AuthenticateScc]
    public IActionResult DownloadFirmware(int major, int minor, int patch, string build)
    {
        _logger.LogInformation($"API Call: [HttpGet] api1/firmware/packages/{major}/{minor}/{patch}/{build}");

        string fileName = "firmware.tar";
        // fileName is an out argument, so the download name is whatever the operation assigns.
        var result = _operation.DownloadFirmwareVersion(major, minor, patch, build, out fileName);

        // This copy of the outcome has its payload set to null, so the audit entry and the log
        // below do not carry the firmware bytes.
        Result<Byte[]> resultWithoutContent = new Result<byte[]>(result);
        resultWithoutContent.ReturnObject = null;

        string version = $"SCC-{major}.{minor}.{patch}.{build}";

        auditManager.LogSccDownloadFirmware(loggedInScc, resultWithoutContent, version, ipAddress);

        _logger.LogInformation($"API Call Result: api1/firmware/packages/{major}/{minor}/{patch}/{build}\n{JsonConvert.SerializeObject(resultWithoutContent)}");

        if (result.Success)
        {
            // FileDownloadName makes ASP.NET Core send a Content-Disposition attachment header
            // carrying fileName.
            HttpContext.Response.ContentType = "application/octet-stream";
            FileContentResult res = new FileContentResult(result.ReturnObject, "application/octet-stream")
            {
                FileDownloadName = fileName
            };

            return res;
        }
        else
        {
            // A failed download answers 404 with its result, as well as the audit entry and the
            // log.
            return NotFound(result);
        }
    }

    [HttpPost]
    [Route("api1/state")]
    [AuthenticateScc(RegisterScc = true)]
    public IActionResult UpdateState([FromBody] JObject input)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/state");
        _logger.LogInformation(input.ToString());

        // stateChange is an out argument set by the operation. When it comes back null, no audit
        // entry is written for this call.
        StateChange? stateChange = new StateChange();
        var result = _operation.UpdateState(input, HttpContext.Request.Headers["Authorization"], out stateChange);

        if (stateChange != null)
        {
            // The outcome is repackaged with the state change as its payload, so the audit records
            // the change rather than the operation's own return value.
            Result<StateChange> stateChangeResult = new Result<StateChange>();
            stateChangeResult.Success = result.Success;
            stateChangeResult.MessageList = result.MessageList;
            stateChangeResult.ReturnObject = stateChange;
            auditManager.LogSccUpdateState(loggedInScc, stateChangeResult, ipAddress);
        }

        _logger.LogInformation($"API Call Result: api1/state\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        // On failure ReturnObject holds the HTTP status to answer with. For example, a
        // ReturnObject of 400 sends 400 with the result as the body.
        return StatusCode(result.ReturnObject, result);
    }

    [HttpPost]
    [Route("api1/logs")]
    [AuthenticateScc]
    public IActionResult SetLogFile([FromBody] JObject input)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/logs");
        // Only the copy made by LogFileModel.PartialCopy is logged, while the operation receives
        // the full input.
        var partialInput = LogFileModel.PartialCopy(input);
        _logger.LogInformation(partialInput.ToString());

        var result = _operation.SetLogFile(input);

        auditManager.LogSccSetLogFile(loggedInScc, result, ipAddress);

        _logger.LogInformation($"API Call Result: api1/logs\n{JsonConvert.SerializeObject(result)}");

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }

    [HttpPost]
    [Route("api1/audit")]
    [AuthenticateScc]
    public IActionResult Audit([FromBody] JObject input)
    {
        _logger.LogInformation($"API Call: [HttpPost] api1/audit");
        _logger.LogInformation(input.ToString());

        string message;
        // The message from the operation goes into the audit entry. Here the result is logged before
        // the audit is written.
        var result = _operation.Audit(input, out message);

        _logger.LogInformation($"API Call Result: api1/audit\n{JsonConvert.SerializeObject(result)}");

        auditManager.LogSccAudit(loggedInScc, result, message, ipAddress);

        if (result.Success)
        {
            return new ObjectResult(result);
        }

        return StatusCode(500, result);
    }
}
