/*
 * Tests the site end to end through the running instance, with the cookies and proxy a signed-in
 * browser would use. Each test signs in through Site, requests pages or posts actions, and checks
 * either the response or the server state that Site reads. All tests share that server state, and
 * tests run one at a time. Tests that change power states reset it first. Power changes are
 * answered before they finish, so their effects are polled for.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WVDStarter.Tests
{
    /// <summary>
    /// One test a job, through the running site the way its users reach it.
    /// </summary>
    public class SiteTests
    {
        [Fact]
        public void SignIn_and_SignOut()
        {
            var site = new Site();
            var signedIn = site.SignIn("alice@contoso.example");
            Assert.Equal(HttpStatusCode.Found, signedIn.StatusCode);
            var home = site.Get("/");
            Assert.Equal(HttpStatusCode.OK, home.StatusCode);
            Assert.Contains("alice@contoso.example", Site.Text(home));
            // Once signed in, the sign-in page answers 200 with an empty body rather than starting
            // another challenge.
            var signInAgain = site.Get("/Account/SignIn");
            Assert.Equal(HttpStatusCode.OK, signInAgain.StatusCode);
            Assert.Equal("", Site.Text(signInAgain));

            var signOut = site.Get("/Account/SignOut");
            // Sign-out first sends the browser to the tenant's logout endpoint.
            Assert.StartsWith("https://login.microsoftonline.com/11111111-1111-1111-1111-111111111111/oauth2/logout", signOut.Headers.Location.ToString());
            // The logout page redirects back to the site's post-logout address, and following it
            // must show the signed-out page.
            var callback = site.Get(site.Get(signOut.Headers.Location.ToString()).Headers.Location.ToString());
            Assert.Contains("signed out", Site.Text(callback));
            // With the cookie gone, the home page challenges again with a redirect.
            Assert.Equal(HttpStatusCode.Found, site.Get("/").StatusCode);
        }

        [Fact]
        public void Home_shows_only_the_users_session_hosts()
        {
            var site = Site.SignedIn("alice@contoso.example");
            // The home page only embeds the frame, so the host list is checked in the frame's own
            // response.
            Assert.Contains("Home/SessionHostsFrame", Site.Text(site.Get("/")));
            var frame = Site.Text(site.Get("/Home/SessionHostsFrame"));
            Assert.Contains("vm-alice-01.contoso.example", frame);
            Assert.Contains("vm-shared-01.contoso.example", frame);
            // The launch link names the host by its address, with dashes in place of dots.
            Assert.Contains("Data/Launch/10-0-0-15", frame);
            Assert.Contains("vm-v1-alice.contoso.example", frame);
            Assert.Contains("vm-rds-alice", frame);
            Assert.DoesNotContain("vm-bob-01", frame);
            Assert.DoesNotContain("vm-rds-bob", frame);
        }

        [Fact]
        public void SessionHosts_answers_the_users_hosts_as_json()
        {
            var hosts = JArray.Parse(Site.Text(Site.SignedIn("bob@contoso.example").Get("/Data/SessionHosts")));
            var names = hosts.Select(n => (string)n["SessionHostName"]).ToList();
            Assert.Contains("vm-bob-01.contoso.example", names);
            Assert.Contains("vm-shared-01.contoso.example", names);
            Assert.DoesNotContain("vm-alice-01.contoso.example", names);
            // CustomConnection holds the RDS host's address in the same dashed form that Launch
            // accepts.
            Assert.Equal("20-0-0-10", (string)hosts.First(n => (string)n["SessionHostName"] == "vm-rds-bob")["CustomConnection"]);
        }

        [Fact]
        public void SetPowerState_deallocates_starts_and_restarts_the_vm()
        {
            Site.ResetState();
            var site = Site.SignedIn("alice@contoso.example");
            // The post is answered with 202 before the VM changes, so the server is polled for the
            // final state.
            Assert.Equal(HttpStatusCode.Accepted, site.Post("/Data/VdiSessionHostSetPowerState/vm-alice-02.contoso.example/deallocate").StatusCode);
            Assert.Equal("deallocated", Site.WaitForPowerState("rg-wvd", "vm-alice-02", "deallocated"));
            Assert.Equal(HttpStatusCode.Accepted, site.Post("/Data/VdiSessionHostSetPowerState/vm-alice-02.contoso.example/running").StatusCode);
            Assert.Equal("running", Site.WaitForPowerState("rg-wvd", "vm-alice-02", "running"));
            Site.ResetState();
            // A restart ends with the VM running again, so it is checked in the server's
            // operations log instead of by its power state.
            Assert.Equal(HttpStatusCode.Accepted, site.Post("/Data/VdiSessionHostSetPowerState/vm-alice-01.contoso.example/restart").StatusCode);
            Assert.True(Site.WaitFor(() => Site.State()["operations"].Any(n => n.ToString().Contains("vm-alice-01") && n.ToString().Contains("restart"))));
        }

        [Fact]
        public void SetPowerState_reports_the_usage_to_the_vendor()
        {
            Site.ResetState();
            var site = Site.SignedIn("alice@contoso.example");
            Assert.Equal(HttpStatusCode.Accepted, site.Post("/Data/VdiSessionHostSetPowerState/vm-alice-01.contoso.example/running").StatusCode);
            // The usage record names the VM by its short name, without the domain.
            Assert.True(Site.WaitFor(() => Site.State()["dataCollector"].Any(n => n.ToString().Contains("\"LicenseUsedBySessionHostName\": \"vm-alice-01\""))));
        }

        [Fact]
        public void SetPowerState_refuses_unknown_ambiguous_and_foreign_hosts()
        {
            var site = Site.SignedIn("alice@contoso.example");
            // An unknown host gets 404, and a name that matches more than one host gets 409.
            // Another user's host gets 405 even though it exists.
            Assert.Equal(HttpStatusCode.NotFound, site.Post("/Data/VdiSessionHostSetPowerState/vm-nowhere.contoso.example/running").StatusCode);
            Assert.Equal(HttpStatusCode.Conflict, site.Post("/Data/VdiSessionHostSetPowerState/vm-dup.contoso.example/running").StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, site.Post("/Data/VdiSessionHostSetPowerState/vm-bob-01.contoso.example/deallocate").StatusCode);
        }

        [Fact]
        public void Launch_downloads_the_rdp_file()
        {
            var launch = Site.SignedIn("alice@contoso.example").Get("/Data/Launch/10-0-0-15");
            Assert.Equal(HttpStatusCode.OK, launch.StatusCode);
            // The file name is built from the launch id.
            Assert.Equal("launch-10-0-0-15.rdp", launch.Content.Headers.ContentDisposition.FileName);
            // The RDP body joins lines with \n, the address is the dotted form on port 3389, and
            // it asks for credentials and an administrative session.
            Assert.Equal("full address:s:10.0.0.15:3389\nprompt for credentials:i:1\nadministrative session:i:1\n", Site.Text(launch));
        }

        [Fact]
        public void About_and_Contact_show_their_message()
        {
            var site = Site.SignedIn("alice@contoso.example");
            Assert.Contains("Azure VDI Starter for Windows Virtual Desktop", Site.Text(site.Get("/Home/About")));
            Assert.Contains("Contact and about", Site.Text(site.Get("/Home/Contact")));
        }

        [Fact]
        public void Debug_pages_answer_json_when_debug_is_on()
        {
            var site = Site.SignedIn("alice@contoso.example");
            Assert.Contains("\"Item1\": \"Host\"", Site.Text(site.Get("/Home/Test")));
            // Loading the host list first means the debug page has hosts to show.
            site.Get("/Data/SessionHosts");
            Assert.Contains("vm-alice-01.contoso.example", Site.Text(site.Get("/Data/DebugSessionHosts")));
            Assert.Contains("vm-alice-01", Site.Text(site.Get("/Data/DebugVms")));
        }

        [Fact]
        public void ResetCachedSchema_empties_the_cache_and_goes_home()
        {
            var site = Site.SignedIn("alice@contoso.example");
            site.Get("/Data/SessionHosts");
            var reset = site.Get("/Data/VdiResetCachedSchema");
            Assert.Equal(HttpStatusCode.Found, reset.StatusCode);
            Assert.Equal("/Home/Index", reset.Headers.Location.ToString());
            // After the reset, the cached host list is empty until the next load.
            Assert.Equal("[]", Site.Text(site.Get("/Data/DebugSessionHosts")).Trim());
        }
    }
}
