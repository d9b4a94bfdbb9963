// Stand-in for the Owin/Katana packages (Owin, Microsoft.Owin.Host.SystemWeb, Microsoft.Owin.Security.Cookies,
// Microsoft.Owin.Security.OpenIdConnect), which no registry serves here: this module does the work of their
// cookie and OpenID Connect middleware for the site. Token checks are left to System.IdentityModel.Tokens.Jwt.
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Security;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// Runs the site's Startup once, signs each request in from the protected cookie, turns a 401 into
    /// the redirect to {Authority}/oauth2/authorize, accepts the id_token posted back (form_post) and
    /// answers SignOut with the redirect to {Authority}/oauth2/logout.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        internal const string ChallengeKey = "katana.Challenge", SignOutKey = "katana.SignOut";
        const string CookieName = ".AspNet.Cookies", RefusedKey = "katana.Refused";

        /// <summary>
        /// How long a sign-in started by a redirect to the directory can be completed.
        /// </summary>
        static readonly TimeSpan StateLifetime = TimeSpan.FromHours(1);

        static readonly Lazy<OpenIdConnectAuthenticationOptions> Options = new Lazy<OpenIdConnectAuthenticationOptions>(RunStartup);

        /// <summary>
        /// The authority's metadata and signing keys, fetched on first use and refreshed daily.
        /// </summary>
        static ConfigurationManager<OpenIdConnectConfiguration> _metadata;

        static string Authority => Options.Value.Authority.TrimEnd('/');

        public void Init(HttpApplication application)
        {
            _ = Options.Value;
            application.AuthenticateRequest += (s, e) => OnAuthenticateRequest(application);
            application.EndRequest += (s, e) => OnEndRequest(application.Context);
        }

        public void Dispose() { }

        class AppBuilder : IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Finds the OwinStartupAttribute among the site's assemblies and calls its Configuration.
        /// </summary>
        static OpenIdConnectAuthenticationOptions RunStartup()
        {
            // Only the assembly attribute is searched for here. The Katana host also honours the
            // owin:AppStartup app setting and a class named Startup found by convention, while
            // this stub throws if no attribute is found.
            var startup = BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .Select(a => { try { return a.GetCustomAttribute<OwinStartupAttribute>(); } catch { return null; } })
                .FirstOrDefault(a => a != null) ?? throw new InvalidOperationException("No assembly carries an OwinStartupAttribute.");

            var app = new AppBuilder();
            startup.StartupType.GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                .Invoke(Activator.CreateInstance(startup.StartupType), new object[] { app });

            // Katana runs whatever middleware Startup registers and requires none in particular.
            // This stub understands only cookie plus OpenID Connect and refuses to start without
            // both.
            if (!app.Properties.ContainsKey(typeof(CookieAuthenticationOptions).FullName)
                || !(app.Properties.TryGetValue(typeof(OpenIdConnectAuthenticationOptions).FullName, out var found) && found is OpenIdConnectAuthenticationOptions options))
                throw new InvalidOperationException("Startup must use cookie and OpenID Connect authentication.");
            if (string.IsNullOrEmpty(options.ClientId) || string.IsNullOrEmpty(options.Authority))
                throw new InvalidOperationException("OpenID Connect authentication needs ClientId and Authority.");

            _metadata = new ConfigurationManager<OpenIdConnectConfiguration>(options.Authority.TrimEnd('/') + "/.well-known/openid-configuration",
                new OpenIdConnectConfigurationRetriever());
            return options;
        }

        static void OnAuthenticateRequest(HttpApplication application)
        {
            var request = application.Context.Request;
            if (request.HttpMethod == "POST" && (request.Form["id_token"] != null || request.Form["error"] != null))
            {
                SignIn(application);
                return;
            }

            var principal = ReadCookie(request);
            if (principal != null)
                application.Context.User = Thread.CurrentPrincipal = principal;
        }

        /// <summary>
        /// The directory's form_post: checks state and id_token, then issues the cookie and returns to
        /// the page the sign-in started from.
        /// </summary>
        static void SignIn(HttpApplication application)
        {
            var form = application.Context.Request.Form;
            string nonce, returnUrl;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(Unprotect(form["state"], "state"))))
                {
                    if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) + StateLifetime < DateTime.UtcNow)
                        throw new InvalidOperationException("The sign-in took too long.");
                    nonce = reader.ReadString();
                    returnUrl = reader.ReadString();
                }
            }
            catch (Exception ex)
            {
                Refuse(application, 400, "Sign-in refused: missing or invalid state.", ex);
                return;
            }

            if (form["id_token"] == null)
            {
                Refuse(application, 401, "Sign-in failed: " + form["error"] + " " + form["error_description"], null);
                return;
            }

            ClaimsPrincipal principal;
            JwtSecurityToken token;
            try
            {
                principal = Validate(form["id_token"], out var securityToken);
                token = (JwtSecurityToken)securityToken;
                if (token.Payload.Nonce != nonce)
                    throw new SecurityTokenValidationException("The nonce does not match the sign-in request.");
            }
            catch (Exception ex)
            {
                Refuse(application, 401, "Sign-in refused: the id_token is not valid.", ex);
                return;
            }

            WriteCookie(application.Context, principal.Claims.ToList(), token.Issuer, token.ValidTo);
            application.Context.Response.Redirect(returnUrl, false);
            application.CompleteRequest();
        }

        /// <summary>
        /// Signature, issuer and keys from the authority's metadata, audience ClientId, lifetime. An
        /// unknown key refreshes the metadata once, as after the directory rolled its keys.
        /// </summary>
        static ClaimsPrincipal Validate(string idToken, out SecurityToken token)
        {
            for (int attempt = 0; ; attempt++)
            {
                var config = Task.Run(() => _metadata.GetConfigurationAsync(CancellationToken.None)).GetAwaiter().GetResult();
                var parameters = new TokenValidationParameters
                {
                    ValidIssuer = config.Issuer,
                    ValidAudience = Options.Value.ClientId,
                    IssuerSigningKeys = config.SigningKeys,
                    CryptoProviderFactory = new RsaVerifierFactory(),
                };
                try
                {
                    return new JwtSecurityTokenHandler().ValidateToken(idToken, parameters, out token);
                }
                catch (SecurityTokenSignatureKeyNotFoundException) when (attempt == 0)
                {
                    _metadata.RequestRefresh();
                }
            }
        }

        /// <summary>
        /// Checks RS256/RS384/RS512 signatures with the key's public parameters. The token handler's own
        /// RSA path reopens the key in a CSP key container, which fails on Mono ("Keyset does not exist").
        /// </summary>
        class RsaVerifierFactory : CryptoProviderFactory
        {
            public override SignatureProvider CreateForVerifying(SecurityKey key, string algorithm) => new RsaVerifier(key, algorithm);

            public override void ReleaseSignatureProvider(SignatureProvider signatureProvider) => signatureProvider.Dispose();
        }

        class RsaVerifier : SignatureProvider
        {
            public RsaVerifier(SecurityKey key, string algorithm) : base(key, algorithm) { }

            public override byte[] Sign(byte[] input) => throw new NotSupportedException();

            public override bool Verify(byte[] input, byte[] signature)
            {
                // Only RSA PKCS#1 algorithms verify here. Any other alg, such as ES256, makes the
                // signature check fail, whereas the library's default providers would verify it.
                if (!new[] { "RS256", "RS384", "RS512" }.Contains(Algorithm))
                    return false;
                var parameters = Key is X509SecurityKey x509 ? ((RSA)x509.PublicKey).ExportParameters(false)
                    : Key is RsaSecurityKey rsaKey ? rsaKey.Rsa?.ExportParameters(false) ?? rsaKey.Parameters
                    : throw new NotSupportedException("Only RSA keys are supported.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(input, "SHA" + Algorithm.Substring(2), signature);
                }
            }

            protected override void Dispose(bool disposing) { }
        }

        static void Refuse(HttpApplication application, int status, string text, Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning("OwinHttpModule - " + text + (ex == null ? "" : " " + ex.Message));
            var response = application.Context.Response;
            application.Context.Items[RefusedKey] = true;
            response.ClearContent();
            response.StatusCode = status;
            response.ContentType = "text/plain";
            response.Write(text);
            application.CompleteRequest();
        }

        /// <summary>
        /// The cookie holds expiry, issuer and the claims as the token handler mapped them; it is a
        /// session cookie that ends with the id_token's lifetime.
        /// </summary>
        static void WriteCookie(HttpContext context, List<Claim> claims, string issuer, DateTime expiresUtc)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write(expiresUtc.Ticks);
                writer.Write(issuer);
                writer.Write(claims.Count);
                foreach (var claim in claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                }
            }
            // Everything is written to one cookie, unlike Katana's cookie middleware, which splits
            // a large ticket into chunked cookies by default. A ticket too big for the browser is
            // not split here.
            context.Response.Cookies.Add(new HttpCookie(CookieName, Protect(buffer.ToArray(), "cookie"))
            { HttpOnly = true, Path = "/", Secure = context.Request.IsSecureConnection });
        }

        /// <summary>
        /// Name is the user's sign-in name (unique_name, else upn), which the site reads as the UPN.
        /// </summary>
        static ClaimsPrincipal ReadCookie(HttpRequest request)
        {
            var value = request.Cookies[CookieName]?.Value;
            if (string.IsNullOrEmpty(value))
                return null;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(Unprotect(value, "cookie"))))
                {
                    if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) < DateTime.UtcNow)
                        return null;
                    string issuer = reader.ReadString();
                    var claims = Enumerable.Range(0, reader.ReadInt32())
                        .Select(_ => new Claim(reader.ReadString(), reader.ReadString(), ClaimValueTypes.String, issuer)).ToList();
                    string nameType = claims.Any(c => c.Type == ClaimTypes.Name) ? ClaimTypes.Name : ClaimTypes.Upn;
                    return new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationType, nameType, ClaimTypes.Role));
                }
            }
            catch
            {
                return null;
            }
        }

        internal static void DropCookie(HttpResponseBase response)
        {
            response.Cookies.Add(new HttpCookie(CookieName, "") { Expires = new DateTime(1970, 1, 1), HttpOnly = true, Path = "/" });
        }

        /// <summary>
        /// Sends a SignOut to the directory's logout, and a 401 (from [Authorize] or Challenge) to its
        /// sign-in page with a nonce and a protected state holding that nonce and the return URL.
        /// </summary>
        static void OnEndRequest(HttpContext context)
        {
            var options = Options.Value;
            if (context.Items[SignOutKey] is AuthenticationProperties signOut)
            {
                string back = signOut.RedirectUri ?? options.PostLogoutRedirectUri;
                // Katana's OpenID Connect middleware takes the end_session_endpoint from the
                // metadata document. Here the logout path is appended to Authority instead.
                Redirect(context.Response, Authority + "/oauth2/logout" + (back == null ? "" : "?post_logout_redirect_uri=" + Uri.EscapeDataString(back)));
            }
            else if (context.Response.StatusCode == 401 && context.Items[RefusedKey] == null)
            {
                var nonceBytes = new byte[32];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(nonceBytes);
                string nonce = Base64UrlEncoder.Encode(nonceBytes);

                var buffer = new MemoryStream();
                using (var writer = new BinaryWriter(buffer))
                {
                    writer.Write(DateTime.UtcNow.Ticks);
                    writer.Write(nonce);
                    writer.Write((context.Items[ChallengeKey] as AuthenticationProperties)?.RedirectUri ?? context.Request.RawUrl);
                }

                string redirectUri = options.RedirectUri ?? new Uri(context.Request.Url, context.Request.ApplicationPath).AbsoluteUri;
                // The authorize path is built from Authority and only id_token is requested.
                // Katana's middleware reads authorization_endpoint from the metadata document and
                // asks for code id_token by default.
                Redirect(context.Response, Authority + "/oauth2/authorize?client_id=" + Uri.EscapeDataString(options.ClientId)
                    + "&response_type=id_token&response_mode=form_post&scope=openid%20profile"
                    + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                    + "&nonce=" + nonce + "&state=" + Protect(buffer.ToArray(), "state"));
            }
        }

        static void Redirect(HttpResponse response, string url)
        {
            response.ClearContent();
            response.StatusCode = 302;
            response.RedirectLocation = url;
        }

        static string Protect(byte[] data, string purpose)
        {
            return Base64UrlEncoder.Encode(MachineKey.Protect(data, typeof(OwinHttpModule).FullName, purpose));
        }

        static byte[] Unprotect(string text, string purpose)
        {
            return MachineKey.Unprotect(Base64UrlEncoder.DecodeBytes(text), typeof(OwinHttpModule).FullName, purpose);
        }
    }
}
