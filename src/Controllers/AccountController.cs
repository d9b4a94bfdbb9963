/*
 * Starts and ends the user's OpenID Connect sign-in through the OWIN authentication middleware.
 * Sign-in sends a challenge that returns to the site root, and sign-out clears both the OpenID
 * Connect and cookie sessions, then comes back through SignOutCallback.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Security.Authentication;
using WVDStarter.Models;
using System.Security.Claims;
using static WVDStarter.Models.AzureAdConnect;
using System.Runtime.CompilerServices;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Cookies;

namespace WVDStarter.Controllers
{
    public class AccountController : Controller
    {
        public void SignIn()
        {
            // An already signed-in caller gets no challenge, and the action returns an empty
            // response.
            if (!Request.IsAuthenticated)
            {
                // Signal OWIN to send an authorization request to Azure
                HttpContext.GetOwinContext().Authentication.Challenge(
                            new AuthenticationProperties { RedirectUri = "/" },
                            OpenIdConnectAuthenticationDefaults.AuthenticationType);
            }
        }
        public void SignOut()
        {
            string callbackUrl = Url.Action("SignOutCallback", "Account", routeValues: null, protocol: Request.Url.Scheme);

            HttpContext.GetOwinContext().Authentication.SignOut(
                new AuthenticationProperties { RedirectUri = callbackUrl },
                OpenIdConnectAuthenticationDefaults.AuthenticationType, CookieAuthenticationDefaults.AuthenticationType);

        }

        public ActionResult SignOutCallback()
        {
            // Users still signed in are sent home; everyone else sees the signed-out view.
            if (Request.IsAuthenticated)
            {
                // Redirect to home page if the user is authenticated.
                return RedirectToAction("Index", "Home");
            }
            return View();
        }

    }
}
