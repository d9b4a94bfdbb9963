using System.Configuration;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

[assembly: OwinStartup(typeof(WVDStarter.Startup))]

namespace WVDStarter
{
    /// <summary>
    /// Sign-in: the directory signs the user in through OpenID Connect, and a cookie keeps the
    /// sign-in for the following requests.
    /// </summary>
    public partial class Startup
    {
        // The Client ID is used by the application to uniquely identify itself to Azure AD.
        static readonly string ClientId = ConfigurationManager.AppSettings["ida:ClientId"];

        // AadInstance is the Azure AD login instance, the tenant ID is appended to it
        static readonly string Authority = ConfigurationManager.AppSettings["ida:AADInstance"] + ConfigurationManager.AppSettings["ida:TenantId"];

        // The directory posts the signed-in user back to this address.
        static readonly string RedirectUri = ConfigurationManager.AppSettings["ida:RedirectUri"];

        // The directory returns here after signing the user out.
        static readonly string PostLogoutRedirectUri = ConfigurationManager.AppSettings["ida:PostLogoutRedirectUri"];

        public void Configuration(IAppBuilder app)
        {
            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);

            app.UseCookieAuthentication(new CookieAuthenticationOptions());

            app.UseOpenIdConnectAuthentication(
                new OpenIdConnectAuthenticationOptions
                {
                    ClientId = ClientId,
                    Authority = Authority,
                    RedirectUri = RedirectUri,
                    PostLogoutRedirectUri = PostLogoutRedirectUri,
                });
        }
    }
}
