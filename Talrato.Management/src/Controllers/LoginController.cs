/*
 * Signs users into the management site, either through the Windows identity on the request or by
 * checking a user name and password against stored manager accounts. Both login paths create or
 * refresh an AdminUser row for the Windows identity, remove all of its group memberships, and then
 * add exactly one group link, which they return as the group and name. Group membership comes from
 * newline-separated Active Directory group and user lists stored on the "superadmin", "admin" and
 * "user" AdminGroup rows, checked by TestUser in that order. OnActionExecuting records the client
 * address before each action, so every audit entry carries it.
 */
using Talrato.Fms.AuditLogManager.Business;
using Talrato.Fms.Common;
using Talrato.Fms.Data.CustomModels;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Talrato.Management.Controllers
{
    /// <summary>
    /// This is a public controller, It bypasses the API key requirement. 
    /// </summary>
    public class LoginController : Controller
    {
        /// <summary>
        /// Database context injected per request; every action reads and writes through it.
        /// </summary>
        public SccContext db;
        private readonly ILogger<LoginController> _logger;
        /// <summary>
        /// Static, so it is shared by every instance in the process: the database probe below runs
        /// only for the first controller constructed.
        /// </summary>
        private static bool _tested = false;
        private readonly AuditManager auditManager;
        /// <summary>
        /// Filled in by OnActionExecuting before each action and passed to every audit call; it
        /// stays null when the connection feature is missing.
        /// </summary>
        private string ipAddress;

        public LoginController(SccContext context, ILogger<LoginController> logger, AuditManager auditManagerIn)
        {
            db = context;
            _logger = logger;
            if(!_tested)
            {
                // Set before the probe runs, so a failed probe is logged once and not tried again
                // on later requests.
                _tested = true;
                try
                {
                    // Loads all regions only to prove the database can be reached; only the count
                    // is logged.
                    List<Region> regions = db.Region.ToList();
                    _logger.LogInformation($"Region count {regions.Count}");
                }
                catch (Exception e)
                {
                    _logger.LogError("Failed to access database. " + e.Message);
                }
            }
            auditManager = auditManagerIn;
        }

        public override void OnActionExecuting(ActionExecutingContext ctx)
        {
            base.OnActionExecuting(ctx);
            // Runs before the action body, which is why the audit calls can use ipAddress; the
            // null-conditional leaves it null if no connection feature is present.
            ipAddress = this.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>()?.RemoteIpAddress.ToString();
        }

        /// <summary>
        /// Returns a banner for the login page.
        /// </summary>
        /// <returns></returns>
        [Route("api1/banner")]
        public IActionResult GetBanner()
        {
            Result<string> result = new Result<string>();
            string retv = "";
            try
            {
                // Takes the first Setting whose key is "Banner"; a missing row still gives Success
                // true with an empty string.
                Setting setting = db.Setting.Where(e=>e.Key=="Banner").FirstOrDefault();
                if(setting != null)
                {
                    retv = setting.Value;
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                // On an exception Success is not set here, and the empty string is still returned
                // to the caller.
                _logger.LogError(e, "Problem querying banner.");
            }
            result.ReturnObject = retv;
            return new ObjectResult(result);
        }

        /// <summary>
        /// Informs the front end on if the server is Windows. Front end need this to know what kind of login has to be used.
        /// </summary>
        /// <returns></returns>
        [Route("api1/windows")]
        public IActionResult GetWindows()
        {
            //
            // I added this here because you can't reliably check for Windows on the client, we
            // need to know if we are Windows or not to know what kind of login to use
            // in the client.
            //
            Result<bool> result = new Result<bool>();
            // The client uses this same flag to pick a login form; the password login below only
            // does work when it is true.
            result.ReturnObject = Crypto.Windows;
            result.Success = true;
            return new ObjectResult(result);
        }

        /// <summary>
        /// Login with windows authentication.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api1/windowsLogin")]
        public IActionResult Get()
        {
            ObjectResult or;  
            try
            {
                var claimsPrincipal = Request.HttpContext.User;
                // If the request user is not a WindowsPrincipal, windowsUser is null, and the next
                // line throws; the catch then audits the failure and the method returns 401.
                WindowsPrincipal windowsUser = claimsPrincipal as WindowsPrincipal;

                // Looks for an existing Windows-type user with the exact identity name, so repeat
                // logins reuse one row.
                AdminUser wUser = db.AdminUser.Where(e => e.UserType==(short)Enums.UserType.WindowsUser && e.UserName.Equals(windowsUser.Identity.Name)).FirstOrDefault();
                bool wExists = (wUser != null);
                if(!wExists) wUser = new AdminUser();

                // Profile fields are overwritten on every login, so the row always mirrors the
                // current identity and never has a password.
                wUser.FirstName = windowsUser.Identity.Name;
                wUser.LastName = "";
                wUser.Status = 1;
                wUser.UserName = windowsUser.Identity.Name;
                wUser.UserType = (short)Enums.UserType.WindowsUser;
                wUser.Password = "";
                wUser.Email = "";

                if(!wExists) db.AdminUser.Add(wUser); // Has to be done before related records are added or you will get an error message.
                // Memberships are cleared both through the navigation collection and, after
                // saving, by a direct query, so no group from an earlier login survives; each
                // login works out the group again from current directory membership.
                wUser.AdminGroupUser.Clear();
                db.SaveChanges();

                var el = db.AdminGroupUser.Where(e => e.AdminUserId == wUser.Id);
                db.AdminGroupUser.RemoveRange(el);
                db.SaveChanges();


                AdminGroup adminGroup = db.AdminGroup.Where(e => e.Name.Equals("superadmin")).FirstOrDefault();
                // Each stored line is one directory group or one user name, for example "Ops\r"
                // becomes "Ops" after the trim in TestUser.
                string[]ag = adminGroup.ActiveDirectoryCode.Split('\n',StringSplitOptions.RemoveEmptyEntries);
                string[]au = adminGroup.ActiveDirectoryUserCode.Split('\n',StringSplitOptions.RemoveEmptyEntries);

                // Groups are tested from most to least privileged, and the first match returns, so
                // a user listed for both admin and user is linked to admin only.
                if(TestUser(windowsUser,ag,au))
                {
                    AdminGroup superAdmin = db.AdminGroup.Where(e => e.Name.Equals("superadmin")).FirstOrDefault();
                    db.AdminGroupUser.Add(new AdminGroupUser{AdminUserId=wUser.Id,AdminGroupId=superAdmin.Id});
                    db.SaveChanges();
                    var pkg = new { Group="superadmin",Name=wUser.UserName };
                    auditManager.LogWindowsLogin(true,wUser.UserName,wUser.UserName,wUser.Id,"",ipAddress);

                    return new OkObjectResult(pkg);
                }

                AdminGroup adminGroup2 = db.AdminGroup.Where(e => e.Name.Equals("admin")).FirstOrDefault();
                // Empty entries are kept here, unlike the superadmin split, but TestUser skips
                // them after trimming, so both behave the same.
                string[]ag2 = adminGroup2.ActiveDirectoryCode.Split('\n');
                string[]au2 = adminGroup2.ActiveDirectoryUserCode.Split('\n');
                if(TestUser(windowsUser,ag2,au2))
                {
                    AdminGroup pag = db.AdminGroup.Where(e => e.Name.Equals("admin")).FirstOrDefault();
                    db.AdminGroupUser.Add(new AdminGroupUser{AdminUserId=wUser.Id,AdminGroupId=pag.Id});
                    db.SaveChanges();
                    var pkg = new { Group="admin",Name=wUser.UserName };
                    auditManager.LogWindowsLogin(true,wUser.UserName,wUser.UserName,wUser.Id,"",ipAddress);

                    return new OkObjectResult(pkg);
                }

                AdminGroup adminGroup3 = db.AdminGroup.Where(e => e.Name.Equals("user")).FirstOrDefault();
                string[]ag3 = adminGroup3.ActiveDirectoryCode.Split('\n');
                string[]au3 = adminGroup3.ActiveDirectoryUserCode.Split('\n');
                if(TestUser(windowsUser,ag3,au3))
                {
                    AdminGroup pag = db.AdminGroup.Where(e => e.Name.Equals("user")).FirstOrDefault();

                    db.AdminGroupUser.Add(new AdminGroupUser{AdminUserId=wUser.Id,AdminGroupId=pag.Id});
                    db.SaveChanges();
                    var pkg = new { Group="user",Name=wUser.UserName };
                    auditManager.LogWindowsLogin(true,wUser.UserName,wUser.UserName,wUser.Id,"",ipAddress);

                    return new OkObjectResult(pkg);
                }

                // No group matched: the user row is already saved with no memberships, and the
                // failure is audited with id -1.
                auditManager.LogWindowsLogin(false,Request.HttpContext.User.Identity.Name,
                    Request.HttpContext.User.Identity.Name,
                    -1,"User is not in a group.",ipAddress);
            }
            catch(Exception e)
            {
                // Any exception, such as a missing AdminGroup row making adminGroup null, is
                // audited with its message and falls through to the 401 below.
                _logger.LogError("Exception during WindowsLogin (4) "+e.Message);
                auditManager.LogWindowsLogin(false,Request.HttpContext.User.Identity.Name,
                    Request.HttpContext.User.Identity.Name,
                    -1,e.Message,ipAddress);
            }

            // Single failure response for every path that did not return a group.
            or=new ObjectResult("Unable to log in.");
            or.StatusCode=401;
            return or;
        }

        /// <summary>
        /// Get something and return it only if the password and user name match.
        /// </summary>
        /// <param name="applicationUser"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api1/login")]
        public IActionResult Get([FromBody] ApplicationUser applicationUser)
        {
            try
            {
                // Password login only works when the Windows flag is set; otherwise it skips to
                // the warning and a 400.
                if(Talrato.Fms.Common.Crypto.Windows)
                {
                    var claimsPrincipal = Request.HttpContext.User;
                    WindowsPrincipal windowsUser = claimsPrincipal as WindowsPrincipal;

                    // The password is run through Crypto.Encrypt and compared to the stored value,
                    // so AdminUser.Password must hold the output of the same function.
                    string encPwd = Crypto.Encrypt(applicationUser.Password);

                    // Only active SCCManager accounts count; deleted rows and Windows-type rows
                    // never match.
                    var adminUser = db.AdminUser.Where(
                        e => !e.Deleted && e.UserType==(short)Enums.UserType.SCCManager && e.UserName.Equals(applicationUser.UserName) && e.Password.Equals(encPwd)
                    ).FirstOrDefault();

                    if(adminUser!=null)
                    {
                        AdminGroup superAdmin = db.AdminGroup.Where(e => e.Name.Equals("superadmin")).FirstOrDefault();
                        // Only superadmin members get through; valid credentials for any other
                        // account fall through to the 400 with no audit entry.
                        if(db.AdminGroupUser.Any(e=>e.AdminUserId==adminUser.Id && e.AdminGroupId==superAdmin.Id))
                        {
                            // The row that gets updated is the Windows identity of the request,
                            // not the credential account, so a superadmin's credentials grant
                            // superadmin to whoever the current Windows user is.
                            AdminUser wUser = db.AdminUser.Where(e => e.UserType==(short)Enums.UserType.WindowsUser && e.UserName.Equals(windowsUser.Identity.Name)).FirstOrDefault();
                            bool wExists = (wUser != null);
                            if(!wExists) wUser = new AdminUser();

                            wUser.FirstName = windowsUser.Identity.Name;
                            wUser.LastName = "";
                            wUser.Status = 1;
                            wUser.UserName = windowsUser.Identity.Name;
                            wUser.UserType = (short)Enums.UserType.WindowsUser;
                            wUser.Password = "";
                            wUser.Email = "";

                            if(!wExists) db.AdminUser.Add(wUser); // Has to be done before related records are added or you will get an error message.
                            wUser.AdminGroupUser.Clear();
                            db.SaveChanges();

                            var el = db.AdminGroupUser.Where(e => e.AdminUserId == wUser.Id);
                            db.AdminGroupUser.RemoveRange(el);
                            db.SaveChanges();

                            // Exactly one membership, superadmin, is added after the clear,
                            // matching the Windows login path.
                            db.AdminGroupUser.Add(new AdminGroupUser{AdminUserId=wUser.Id,AdminGroupId=superAdmin.Id});
                            db.SaveChanges();

                            auditManager.LogLoginWithCredentials(true,wUser.UserName,wUser.UserName,wUser.Id,"",ipAddress);
                            // The returned name is the Windows user name, not the name typed into
                            // the form.
                            var pkg = new { Group="superadmin",Name=wUser.UserName };
                            return new OkObjectResult(pkg);
                        }
                    }
                    else
                    {
                        // Wrong user name or password is audited as a failure with id -1.
                        auditManager.LogLoginWithCredentials(false,applicationUser.UserName,applicationUser.UserName, -1, "Invalid username or password",ipAddress);
                    }
                }
                else
                {
                    _logger.LogWarning("Login on Linux...");

                }
            }
            catch(Exception e)
            {
                _logger.LogError("Login failed. " + e.Message);
                // applicationUser may be null when the body is missing or cannot be bound, so the
                // user name is read with null-conditionals.
                auditManager.LogLoginWithCredentials(false,applicationUser?.UserName,applicationUser?.UserName, -1, "Login failed",ipAddress);
            }
            // Credential failures return 400, while Windows login failures return 401.
            ObjectResult badResult=new ObjectResult("Unable to log in.");
            badResult.StatusCode=400;
            return badResult;
        }

        /// <summary>
        /// Determine if account is valid and in the proper group.
        /// </summary>
        /// <param name="windowsUser"></param>
        /// <param name="groups"></param>
        /// <param name="users"></param>
        /// <returns></returns>
        private bool TestUser(WindowsPrincipal windowsUser,string[]groups,string[]users)
        {
            // Returns true if the principal is in any listed directory group or its name matches a
            // listed user; otherwise false.
            bool succ = false;
            try
            {
                foreach(var s in groups)
                {
                    var ss = s.Trim();
                    if(!string.IsNullOrEmpty(ss))
                    {
                        // Group test uses the principal's role check, and the first match ends the
                        // loop.
                        if(windowsUser.IsInRole(ss))
                        {
                            succ = true;
                            break;
                        }
                    }
                }

                if(!succ)
                {
                    // If they are not in the group, check the user name. This is for testing.
                    foreach(var s in users)
                    {
                        var ss = s.Trim();
                        if(!string.IsNullOrEmpty(ss))
                        {
                            // User names are compared case-insensitively against the full identity
                            // name, so "ops\jdoe" matches "OPS\JDOE".
                            if(windowsUser.Identity.Name.ToUpper()==ss.ToUpper())
                            {
                                succ = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception is logged and gives false, so the caller treats the user as not in
                // this group and tries the next one.
                _logger.LogError("Exception during WindowsLogin. "+e.Message);
            }

            return succ;
        }
    }
}
