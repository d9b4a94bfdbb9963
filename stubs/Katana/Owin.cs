// Stand-in for the Owin/Katana packages (Owin, Microsoft.Owin.Host.SystemWeb, Microsoft.Owin.Security.Cookies,
// Microsoft.Owin.Security.OpenIdConnect), which no registry serves here: only the members the site calls.
// The work is done by Microsoft.Owin.Host.SystemWeb.OwinHttpModule.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Owin
{
    /// <summary>
    /// What Startup.Configuration is given; the Use… extensions leave their options in Properties.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class AppBuilderExtensions
    {
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties["SecurityConstants.DefaultSignInAsAuthenticationType"] = authenticationType;
        }
    }

    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            app.Properties[typeof(CookieAuthenticationOptions).FullName] = options ?? throw new ArgumentNullException(nameof(options));
            return app;
        }
    }

    public static class OpenIdConnectAuthenticationExtensions
    {
        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            app.Properties[typeof(OpenIdConnectAuthenticationOptions).FullName] = options ?? throw new ArgumentNullException(nameof(options));
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    /// <summary>
    /// Names the class whose Configuration(IAppBuilder) the module runs once at start.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) { StartupType = startupType; }

        public Type StartupType { get; }
    }

    public class OwinContext
    {
        internal OwinContext(System.Web.HttpContextBase context) { Authentication = new AuthenticationManager(context); }

        public AuthenticationManager Authentication { get; }
    }
}

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public string RedirectUri { get; set; }
    }

    /// <summary>
    /// Records the call for the module, which answers it when the request ends.
    /// </summary>
    public class AuthenticationManager
    {
        readonly System.Web.HttpContextBase _context;

        internal AuthenticationManager(System.Web.HttpContextBase context) { _context = context; }

        /// <summary>
        /// Answers 401; the module turns it into the redirect to the directory's sign-in page.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _context.Items[Host.SystemWeb.OwinHttpModule.ChallengeKey] = properties ?? new AuthenticationProperties();
            _context.Response.StatusCode = 401;
        }

        /// <summary>
        /// Drops the cookie now; with the OpenID Connect type (or no type) the module also sends the
        /// browser to the directory's logout, which returns to properties.RedirectUri.
        /// </summary>
        public void SignOut(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            Host.SystemWeb.OwinHttpModule.DropCookie(_context.Response);
            if (authenticationTypes == null || authenticationTypes.Length == 0 || authenticationTypes.Contains(OpenIdConnectAuthenticationDefaults.AuthenticationType))
                _context.Items[Host.SystemWeb.OwinHttpModule.SignOutKey] = properties ?? new AuthenticationProperties();
        }
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
    }

    public class CookieAuthenticationOptions
    {
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public static class OpenIdConnectAuthenticationDefaults
    {
        public const string AuthenticationType = "OpenIdConnect";
    }

    public class OpenIdConnectAuthenticationOptions
    {
        public string ClientId { get; set; }

        /// <summary>
        /// The directory instance plus tenant, e.g. https://login.microsoftonline.com/contoso.onmicrosoft.com.
        /// </summary>
        public string Authority { get; set; }

        public string RedirectUri { get; set; }

        public string PostLogoutRedirectUri { get; set; }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static OwinContext GetOwinContext(this HttpContextBase context)
        {
            return new OwinContext(context);
        }
    }
}
