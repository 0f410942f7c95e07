/*
 * Guards controller actions marked with ManagerAuthorization. Before such an action runs on
 * ManagerController, the filter identifies the caller, checks that one of the caller's groups is
 * among the attribute's groups, and stores the matching AdminUser in the controller's
 * loggedInUser. On Windows the caller is the Windows principal, looked up in AdminUser, with
 * groups read from AdminGroupUser. Elsewhere the OpisSession cookie is sent over TCP to
 * Crypto.Host, UserWithRights.GetUser turns the reply into a name and groups, and a local
 * AdminUser is found or created and its group links are adjusted. Any failure ends the request
 * with a 403 whose Result carries a message, and the action is not run.
 */
using Talrato.Fms.Common;
using Talrato.Fms.Data.Models;
using Talrato.Fms.Data.Utils;
using Talrato.Management.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Talrato.Management.Filters
{
    public class ManagerAuthorizeFilter : IAsyncActionFilter
    {
        private readonly ILogger _logger;
        private readonly SccContext _db;


        public ManagerAuthorizeFilter(SccContext db, ILogger<ManagerAuthorizeFilter> logger)
        {
            _db = db;
            _logger = logger;
        }


        /// <summary>
        /// Only actions whose method carries ManagerAuthorization are checked. Unmarked actions,
        /// and marked actions on any controller type other than exactly ManagerController, go
        /// straight to next() with no check and no loggedInUser.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (context.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
            {
                var attributes = controllerActionDescriptor.MethodInfo.GetCustomAttributes(typeof(ManagerAuthorization));

                if (attributes != null && attributes.Count() > 0)
                {
                    try
                    {
                        if (context.Controller.GetType().Equals(typeof(ManagerController)))
                        {
                            ManagerController controller = (ManagerController)context.Controller;

                            // Only the first ManagerAuthorization on the method is read; a null or
                            // empty Groups skips the group match below.
                            var attributeGroups = ((ManagerAuthorization)attributes.ToList<System.Attribute>()[0]).Groups;

                            if (Crypto.Windows)
                            {
                                var user = controller.HttpContext.User;
                                
                                var windowsUser = user as WindowsPrincipal;


                                List<string> userGroups = null;


                                // The Windows identity name must equal the UserName of a
                                // non-deleted AdminUser; unlike the cookie path, this path never
                                // creates an account.
                                AdminUser wUser = _db.AdminUser.Where(e => e.UserName.Equals(windowsUser.Identity.Name) && !e.Deleted).FirstOrDefault();

                                // An unknown Windows user gets the 403 here rather than through
                                // the catch, so only a warning is logged and the message asks for
                                // a new login.
                                if (wUser == null)
                                {

                                    var badResult = new Result<object>();
                                    badResult.MessageList.Add($"Authentication failed. You have to log in again.");
                                    var objectResult = new ObjectResult(badResult)
                                    {
                                        StatusCode = 403
                                    };


                                    _logger.LogWarning($"Authentication failed.");
                                    context.Result = objectResult;

                                    return;
                                }

                                // Group names are reached through the AdminGroupUser links, and
                                // Distinct collapses repeats: links to two groups both named
                                // "admin" yield one entry.
                                userGroups = _db.AdminGroupUser.Include(e => e.AdminGroup).Where(e => e.AdminUserId == wUser.Id).Select(e => e.AdminGroup.Name).Distinct().ToList();

                                // Throwing here and below lands in the catch, which turns the
                                // exception message, e.g. "Not authorized.", into the 403 body.
                                if (userGroups == null || userGroups.Count == 0)
                                {
                                    throw new Exception("User does not belong to any group.");
                                }

                                // Access is granted when any one of the user's groups equals any
                                // attribute group exactly and case-sensitively. User groups [user,
                                // admin] against [admin] pass at the second entry.
                                if (attributeGroups != null && attributeGroups.Length > 0)
                                {
                                    bool found = false;

                                    foreach (string userGroup in userGroups)
                                    {
                                        if (attributeGroups.Any(e => e.Equals(userGroup)))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }

                                    if (!found)
                                    {
                                        throw new Exception("Not authorized.");
                                    }
                                }


                                controller.loggedInUser = wUser;

                            }
                            else
                            {
                                UserWithRights user = null;

                                // The session cookie among the request's cookies:
                                // "theme=dark; OpisSession=abc" gives "abc".
                                string cookie = context.HttpContext.Request.Cookies["OpisSession"];

                                if (cookie != null)
                                {
                                    // GetUser returns null on any connection or parse failure, and
                                    // also when the reply reports the session as not logged in.
                                    user = await UserWithRights.GetUser(cookie, _logger);
                                }

                                if (user != null)
                                {
                                    // The groups checked here include the ones GetUser adds, so an
                                    // attribute naming "user" admits every logged-in session.
                                    if (attributeGroups != null && attributeGroups.Length > 0)
                                    {
                                        bool found = false;

                                        foreach (string userGroup in user.Groups)
                                        {
                                            if (attributeGroups.Any(e => e.Equals(userGroup)))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }

                                        if (!found)
                                        {
                                            throw new Exception("Not authorized.");
                                        }
                                    }

                                    // The local account is matched by the remote name among
                                    // non-deleted users, and its AdminGroupUser links are loaded
                                    // with it.
                                    var wUser = _db.AdminUser.Include(e => e.AdminGroupUser).FirstOrDefault(e => e.UserName.Equals(user.Name) && !e.Deleted);
                                    if (wUser == null)
                                    {

                                        // The first time a remote name is seen, a local account is
                                        // created with an empty password and email. SaveChanges
                                        // gives it its database key before the group changes
                                        // below.
                                        wUser = new AdminUser();
                                        wUser.UserType = (short)Enums.UserType.SCCManager; //internal user
                                        wUser.UserName = user.Name;
                                        wUser.FirstName = user.Name;
                                        wUser.LastName = "";
                                        wUser.Password = "";
                                        wUser.Email = "";
                                        wUser.Status = 1;


                                        _db.AdminUser.Add(wUser);
                                        _db.SaveChanges();
                                    }

                                    // Group ids follow the remote groups. "superadmin" gives id 1.
                                    // Otherwise id 1 is removed, and "admin" gives 2; failing
                                    // that, 2 is removed and 3 added. A reply of [viewer] becomes
                                    // [viewer, user] in GetUser and so ends with RemoveGroup(1),
                                    // RemoveGroup(2), AddGroup(3).
                                    if (user.Groups.Contains("superadmin"))
                                    {
                                        wUser.AddGroup(1);

                                    }
                                    else
                                    {
                                        wUser.RemoveGroup(1);

                                        if (user.Groups.Contains("admin"))
                                        {
                                            wUser.AddGroup(2);
                                        }
                                        else
                                        {
                                            wUser.RemoveGroup(2);
                                            wUser.AddGroup(3);
                                        }
                                    }


                                    controller.loggedInUser = wUser;
                                    
                                }
                                else
                                {

                                    var badResult = new Result<object>();
                                    badResult.MessageList.Add($"Login required.");
                                    var objectResult = new ObjectResult(badResult)
                                    {
                                        StatusCode = 403
                                    };

                                    context.Result = objectResult;

                                    return;

                                }
                            }


                        }


                    }
                    catch (Exception ex)
                    {
                        // Every exception raised during the checks, including database errors, is
                        // logged in full and answered with 403 and its message.
                        _logger.LogError($"{ex}");

                        var badResult = new Result<object>();
                        badResult.MessageList.Add($"{ex.Message}");
                        var objectResult = new ObjectResult(badResult)
                        {
                            StatusCode = 403
                        };

                        context.Result = objectResult;
                        return;
                    }
                }
            }

            await next();
        }

    }

    /// <summary>
    /// Marks an action for ManagerAuthorizeFilter's check; Groups names the groups of which the
    /// caller needs at least one.
    /// </summary>
    public class ManagerAuthorization : System.Attribute
    {
        public string[] Groups { get; set; }



        /// <summary>
        /// An attribute written with no arguments uses this constructor, giving an empty Groups and
        /// so no group restriction.
        /// </summary>
        public ManagerAuthorization()
        {
            this.Groups = new string[] { };
        }

        public ManagerAuthorization(params string[] groups)
        {
            this.Groups = groups;
        }
    }

    /// <summary>
    /// Caller identity parsed from the remote reply. System.Text.Json matches property names
    /// case-sensitively by default, so the reply's JSON keys must read exactly LoggedIn, Name and
    /// Groups.
    /// </summary>
    public class UserWithRights
    {
        public bool LoggedIn { get; set; }

        public string Name { get; set; }

        public List<string> Groups { get; set; }


        /// <summary>
        /// Sends {"Cookie": value} as UTF-8 JSON over a new TCP connection to Crypto.Host on port
        /// 2312, reads until the peer closes, and parses the whole reply as one UserWithRights. It
        /// returns null when nothing arrives, when the reply says not logged in, or when any step
        /// throws, and the socket is closed in every case.
        /// </summary>
        public static async Task<UserWithRights> GetUser(string cookie, ILogger logger)
        {
            UserWithRights user = null;

            Socket sender = null;
            
            try
            {

                sender = new Socket(SocketType.Stream, ProtocolType.Tcp);

                byte[] request = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Cookie = cookie }));
                byte[] response = new byte[1024];
                byte[] temp = new byte[256];

                await sender.ConnectAsync(Crypto.Host, 2312);

                int bytesSent = 0;
                while (bytesSent < request.Length)
                {
                    bytesSent += await sender.SendAsync(request.AsMemory());
                }

                int bytesReceived = 0;
                int chunkSize;

                // ReceiveAsync returns 0 only after the peer shuts down its side, so the reply is
                // complete only once the connection ends. Each chunk is appended at offset
                // bytesReceived.
                while ((chunkSize = await sender.ReceiveAsync(temp)) > 0)
                {
                    Array.Copy(temp, 0, response, bytesReceived, chunkSize);
                    bytesReceived += chunkSize;
                }

                // Shut down the socket after receiving data
                sender.Shutdown(SocketShutdown.Both);

                if (bytesReceived > 0)
                {
                    var jsonResponse = Encoding.UTF8.GetString(response, 0, bytesReceived);
                    var u = JsonSerializer.Deserialize<UserWithRights>(jsonResponse);

                    // Every logged-in user also gets "user", and "admin" implies "superadmin":
                    // [admin] becomes [admin, user, superadmin].
                    if (u != null && u.LoggedIn)
                    {
                        u.Groups.Add("user");
                        if (u.Groups.Contains("admin"))
                        {
                            u.Groups.Add("superadmin");
                        }

                        user = u;
                    }
                }


                return user;
            }
            catch (Exception e)
            {
                // Both the outer and the innermost exception messages are logged; the filter sees
                // only null and answers "Login required.".
                logger.LogError(e.Message);
                logger.LogError(e.GetBaseException().Message);
                return null;
            }
            finally
            {
                if(sender != null)
                {
                    sender.Close();
                }
            }
        }
    }
}
