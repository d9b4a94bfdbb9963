/*
 * Admits a request only when the base MVC check passes and the caller's group claims, gathered by
 * AzureAdConnect.GetCurrentUsersObject, contain one of the comma-separated GroupIds. An empty
 * GroupIds or "*" admits anyone who passes the base check. Entries starting with "$" name an app
 * setting that holds the id. On failure, HandleUnauthorizedRequest sends unauthenticated callers
 * down the base 401 path and redirects authenticated ones to the error area's AccessDenied action.
 */
using System;
using System.Configuration;
using System.Security.Claims;
using System.Web;
using System.Web.Mvc;

namespace WVDStarter.Models
{
    public class AuthorizeUserAttribute : AuthorizeAttribute
    {
        public string GroupIds { get; set; }

        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            bool authorize = base.AuthorizeCore(httpContext);

            if (!authorize)
                return false;

            // no group specified
            if (string.IsNullOrEmpty(GroupIds) || GroupIds == "*")
                return true;

            AzureAdConnect.AadUser aadUser = AzureAdConnect.GetCurrentUsersObject(httpContext.User.Identity as ClaimsIdentity);

            foreach (var groupId in GroupIds.Split(','))
            {
                // Spaces around an entry, as in "id1, id2", are not part of it.
                string id = groupId.Trim();
                if (id.StartsWith("$"))
                {
                    try
                    {
                        // Every "$" is stripped, so "$AdminGroup" reads the setting AdminGroup. An
                        // unknown name gives null, which IsUserInGroup treats as no match.
                        id = ConfigurationManager.AppSettings[id.Replace("$", "")]; // Find variable in web.config and convert to id.
                    }
                    catch
                    {
                        System.Diagnostics.Trace.TraceWarning(Tools.GetCurrentMethod() + " - Cannot convert variable with ConfigurationManager.AppSettings: " + groupId);
                    }
                }

                if (aadUser.IsUserInGroup(id))
                    return true;
            }

            httpContext.Response.StatusCode = 403;
            return false;
        }

        protected override void HandleUnauthorizedRequest(System.Web.Mvc.AuthorizationContext filterContext)
        {
            // base.AuthorizeCore also fails on Users or Roles restrictions, but only callers who
            // are not authenticated take the 401 path here.
            if (!filterContext.HttpContext.User.Identity.IsAuthenticated)
            {
                // HTTP 401
                base.HandleUnauthorizedRequest(filterContext);
            }
            else
            {
                filterContext.Result = new RedirectToRouteResult(
                    new System.Web.Routing.RouteValueDictionary(new
                {
                    controller = "Error",
                    area = "Error",
                    action = "AccessDenied"
                }));
            }
        }
    }
}
