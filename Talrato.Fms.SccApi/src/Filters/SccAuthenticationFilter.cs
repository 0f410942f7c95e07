/*
 * Global action filter that checks HTTP Basic credentials before SccController actions marked with
 * AuthenticateScc whose RegisterScc is false. The header is base64-decoded and split into a MAC
 * address and a password. An Scc row must match that MAC, the encrypted password and IsRegistered;
 * the matching row is stored in the controller's loggedInScc for the action to use. Any failure in
 * these steps becomes a 401 whose body is a Result<object> carrying the exception message, and the
 * action does not run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Talrato.Fms.SccApi.Controllers;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;

using System.Text;
using Talrato.Fms.Common;

namespace Talrato.Fms.SccApi.Filters
{
    public class SccAuthenticationFilter : IActionFilter
    {
        private readonly SccContext _db;

        public SccAuthenticationFilter(SccContext db)
        {
            _db = db;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (null != context.ActionDescriptor as ControllerActionDescriptor)
            {
                // Only the first AuthenticateScc attribute on the action method is consulted.
                var attributes = ((ControllerActionDescriptor)context.ActionDescriptor).MethodInfo.GetCustomAttributes(typeof(AuthenticateSccAttribute));
                if (attributes != null && attributes.Count() > 0 && !((AuthenticateSccAttribute)attributes.ToList()[0]).RegisterScc)
                {
                    try
                    {
                        // Exact type comparison, so a controller derived from SccController is not
                        // checked.
                        if (context.Controller.GetType().Equals(typeof(SccController)))
                        {
                            var controller = (SccController)context.Controller;
                            var authHeader = context.HttpContext.Request.Headers["Authorization"].ToString();

                            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith(@"Basic "))
                            {
                                throw new Exception("Authentication information not found.");
                            } else { 
                                // Drops the six-character "Basic " prefix.
                                authHeader = authHeader.Substring(6);
                                // Malformed base64 throws here and is turned into a 401 by the
                                // catch below.
                                authHeader = Encoding.ASCII.GetString(Convert.FromBase64String(authHeader));

                                // The last colon is used because MAC addresses contain colons:
                                // "00:11:22:33:44:55:abc" gives MAC "00:11:22:33:44:55" and
                                // password "abc". With no colon the index is -1, and Substring
                                // throws, which also ends in a 401.
                                int authSepIndex = authHeader.LastIndexOf(':');
                                var mac = authHeader.Substring(0, authSepIndex);

                                // Stored passwords are compared in their encrypted form, so the
                                // supplied password is encrypted with Crypto.Encrypt before the
                                // lookup.
                                string pwd = Talrato.Fms.Common.Crypto.Encrypt(authHeader.Substring(authSepIndex + 1));

                                if (!_db.Scc.Any(e => e.MacAddress.Equals(mac) && e.Password.Equals(pwd) && e.IsRegistered))
                                {
                                    // The log line shows the MAC but masks the password.
                                    controller._logger.LogInformation("Authentication error for action " + controller.RouteData.Values["action"]?.ToString() + "[" + mac + ":" + "*****]");
                                    throw new Exception("Authentication failed.");
                                }

                                controller.loggedInScc = _db.Scc.FirstOrDefault(e => e.MacAddress.Equals(mac) && e.Password.Equals(pwd) && e.IsRegistered);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        var result = new Result<object>();
                        result.MessageList.Add(ex.Message);

                        // need to use ObjectResult so that deserializing a response body won't fail
                        var objectResult = new ObjectResult(result);
                        // Setting context.Result short-circuits the pipeline, so the action never
                        // runs.
                        objectResult.StatusCode = 401; // Unauthorized;
                        context.Result = objectResult;
                    }
                }
            }
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }

    /// <summary>
    /// Marks an action for authentication; passing true for RegisterScc exempts it from the
    /// credential check.
    /// </summary>
    public class AuthenticateSccAttribute : Attribute
    {
        // ap02 register this scc
        public bool RegisterScc { get; set; }

        public AuthenticateSccAttribute()
        {
            RegisterScc = false;
        }

        public AuthenticateSccAttribute(bool registerScc)
        {
            RegisterScc = registerScc;
        }
    }
}
