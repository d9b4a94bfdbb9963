/*
 * Drives the site's model and controller code directly in the test process. The Azure calls go
 * through the proxy to the test server whose state Site reads and resets, and the settings come
 * from App.config. WVD keeps its hosts in the static WVD.WvdStarter.SessionHosts, which
 * RefreshData updates in place and carries from one call to the next. Tests that depend on what
 * that list held before therefore clear it first, and most of them also reset the server. Reload
 * is the shared way to run a refresh under a chosen feature mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Microsoft.Azure.Management.Compute.Fluent;
using Newtonsoft.Json;
using WVDStarter.Controllers;
using WVDStarter.Models;
using Xunit;

namespace WVDStarter.Tests
{
    /// <summary>
    /// The site's code in this process, against the stand-in (test.sh sets the proxy), with the
    /// settings of App.config.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Sets the feature mode, then pushes LastUpdateUtc back to the minimum so the refresh
        /// reloads instead of relying on the last update time. It returns the shared list itself,
        /// so changes made to its items persist into the next Reload.
        /// </summary>
        private static async Task<List<WVD.SessionHost>> Reload(int featureMode = FeatureModes.Wvd_Wvd2_Rds)
        {
            WVD.FeatureMode = featureMode;
            WVD.WvdStarter.LastUpdateUtc = DateTime.MinValue;
            await WVD.RefreshData();
            return WVD.WvdStarter.SessionHosts;
        }

        [Fact]
        public async Task RefreshData_reads_the_sources_of_the_feature_mode()
        {
            var v1 = "vm-v1-alice.contoso.example";
            var v2 = "vm-alice-01.contoso.example";
            var rds = "vm-rds-alice";
            // Each feature mode maps to the one host expected from each source it reads: v1 for
            // the first WVD API, v2 for the second, and rds for RDS. For example, Wvd2_Rds expects
            // v2 and rds but not v1.
            var expected = new Dictionary<int, string[]>
            {
                [FeatureModes.WvdOnly] = new[] { v1 },
                [FeatureModes.Wvd2Only] = new[] { v2 },
                [FeatureModes.Wvd_Wvd2] = new[] { v1, v2 },
                [FeatureModes.Rds_Only] = new[] { rds },
                [FeatureModes.Wvd_Rds] = new[] { v1, rds },
                [FeatureModes.Wvd2_Rds] = new[] { v2, rds },
                [FeatureModes.Wvd_Wvd2_Rds] = new[] { v1, v2, rds },
            };
            foreach (var mode in expected)
            {
                // RefreshData keeps hosts from earlier refreshes, so without this the hosts of a
                // previous mode would still be listed.
                WVD.WvdStarter.SessionHosts.Clear();
                var names = (await Reload(mode.Key)).Select(n => n.SessionHostName).ToList();
                // Filtering the fixed triple by what was loaded compares only these three names,
                // in a fixed order. Other hosts in the list do not affect the result.
                Assert.Equal(mode.Value, new[] { v1, v2, rds }.Where(names.Contains));
                // Tagged for a public IP it does not have: listed with an empty connection.
                Assert.Equal(mode.Value.Contains(rds), names.Contains("vm-rds-alice-02"));
                // Pooled host pools are left out in every mode.
                Assert.DoesNotContain(names, n => n.StartsWith("vm-pool-01") || n.StartsWith("vm-v1-pool-01"));
            }
        }

        [Fact]
        public async Task RefreshData_goes_on_after_a_failed_host_pool_listing()
        {
            Site.ResetState();
            WVD.WvdStarter.SessionHosts.Clear();
            // The next request whose text contains this filter gets one 500. The second-API host
            // pool listing fails, and the hosts of the other sources must still load.
            Site.Fail("resourceType eq 'Microsoft.DesktopVirtualization/hostpools'");
            var names = (await Reload()).Select(n => n.SessionHostName).ToList();
            Assert.Contains("vm-v1-alice.contoso.example", names);
            Assert.Contains("vm-rds-alice", names);
        }

        [Fact]
        public async Task RefreshData_keeps_a_newer_last_session_and_distrusts_deallocated_with_sessions()
        {
            Site.ResetState();
            WVD.WvdStarter.SessionHosts.Clear();
            // The first load creates the hosts. The edits below are made on those same objects,
            // which the second Reload then updates.
            var hosts = await Reload();
            var newer = DateTime.UtcNow.AddDays(1);
            hosts.First(n => n.SessionHostName == "vm-alice-02.contoso.example").LastSessionSeen = newer;
            // A deallocated state is recorded for a host that still has sessions on the server.
            // After the refresh it is expected to read Unknown rather than Deallocated.
            hosts.First(n => n.SessionHostName == "vm-rds-alice").LastPowerState = PowerState.Deallocated.Value;

            hosts = await Reload();
            Assert.Equal(newer, hosts.First(n => n.SessionHostName == "vm-alice-02.contoso.example").LastSessionSeen);
            Assert.Equal(PowerState.Unknown.Value, hosts.First(n => n.SessionHostName == "vm-rds-alice").LastPowerState);
        }

        [Fact]
        public async Task RefreshDataJob_deallocates_idle_hosts_of_the_listed_pools_unless_tagged()
        {
            Site.ResetState();
            WVD.WvdStarter.SessionHosts.Clear();
            await Reload();
            // vm-v1-alice is started explicitly so the job has a running VM outside the listed
            // pools. Its later check shows that VM is left alone.
            Assert.True(await WVD.ChangeAzVmPowerStateAsync(WVD.AzRes.Vms.First(n => n.Name == "vm-v1-alice"), PowerState.Running));
            // Every host is marked as last seen an hour ago, so the only thing sparing one from
            // shutdown is a tag, an unlisted pool, or a live session on the server.
            foreach (var sessionHost in await Reload())
                sessionHost.LastSessionSeen = DateTime.UtcNow.AddHours(-1);

            // The job ignores its context here, so null is enough.
            await new RefreshDataJob().Execute(null);

            // The job sends the deallocation without waiting for it, so the server is polled until
            // it shows the change.
            Assert.Equal("deallocated", Site.WaitForPowerState("rg-wvd", "vm-alice-02", "deallocated"));
            Assert.Equal("running", Site.PowerState("rg-wvd", "vm-alice-03"));   // tag WVD.IgnoreShutdown = 1
            Assert.Equal("running", Site.PowerState("rg-wvd", "vm-v1-alice"));   // hp1-personal is not listed
            Assert.Equal("running", Site.PowerState("rg-wvd", "vm-alice-01"));   // has a session
        }

        [Fact]
        public void Wvd2SessionHostRegistration_renews_a_token_that_expires_within_the_minimum()
        {
            // Only the Id is given; the host pool name and resource group used to fetch the pool
            // are taken from this resource path.
            var hostPool = WVD.GetRestHostPool(new WVD.V2.HostPool { Id = "/subscriptions/33333333-3333-3333-3333-333333333333/resourceGroups/rg-wvd/providers/Microsoft.DesktopVirtualization/hostPools/hp2-personal" });
            var token = hostPool.Properties.RegistrationInfo.Token;
            hostPool.Properties.RegistrationInfo.ExpirationTime = DateTime.UtcNow.AddHours(30);
            // With 30 hours left the token is kept, and with 20 hours it is replaced. The renewal
            // minimum therefore lies between 20 and 30 hours, and a renewed token lasts more than
            // two days.
            Assert.Equal(token, WVD.GetWvd2SessionHostRegistration(hostPool).Token);

            hostPool.Properties.RegistrationInfo.ExpirationTime = DateTime.UtcNow.AddHours(20);
            var renewed = WVD.GetWvd2SessionHostRegistration(hostPool);
            Assert.NotEqual(token, renewed.Token);
            Assert.True(renewed.ExpirationTime > DateTime.UtcNow.AddDays(2));
        }

        [Fact]
        public async Task RdsSessionHosts_pages_with_LastEntry_while_pages_are_full()
        {
            var hosts = await WVD.GetRdsSessionHostsAsync("tenant1", "hp1-big");
            // Distinct counts each name once, so reaching 1001 requires the paging to continue
            // past its first full page instead of stopping there.
            Assert.Equal(1001, hosts.Select(n => n.SessionHostName).Distinct().Count());
        }

        [Fact]
        public void GetCurrentUsersObject_reads_the_claims()
        {
            // Every identity gets a name claim and an object id claim, and the extra claims are
            // added to them.
            ClaimsIdentity Identity(string name, params Claim[] claims) =>
                new ClaimsIdentity(claims.Concat(new[] { new Claim(ClaimTypes.Name, name), new Claim("http://schemas.microsoft.com/identity/claims/objectidentifier", "aaaaaaaa-0000-0000-0000-000000000001") }), "Cookies");

            var guest = AzureAdConnect.GetCurrentUsersObject(Identity("carol_fabrikam.example#EXT#@contoso.example", new Claim("groups", "66666666-0000-0000-0000-000000000001")));
            Assert.Equal("carol@fabrikam.example", guest.Upn);
            Assert.Equal("carol@fabrikam.example", guest.Email);
            Assert.Equal(Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001"), guest.Id);
            Assert.True(guest.IsUserInGroup("66666666-0000-0000-0000-000000000001"));
            Assert.False(guest.IsUserInGroup("not a group id"));

            // For the consumer, everything up to the # is dropped from the name, giving the Upn.
            // The email claim, when present, is used for Email instead of the Upn.
            var consumer = AzureAdConnect.GetCurrentUsersObject(Identity("live.com#dave@outlook.example", new Claim(ClaimTypes.Email, "dave@mail.example")));
            Assert.Equal("dave@outlook.example", consumer.Upn);
            Assert.Equal("dave@mail.example", consumer.Email);

            // A null identity gives an empty object: Guid.Empty as Id and a null Upn.
            var nobody = AzureAdConnect.GetCurrentUsersObject(null);
            Assert.Equal(Guid.Empty, nobody.Id);
            Assert.Null(nobody.Upn);
        }

        /// <summary>
        /// Makes the protected AuthorizeCore callable from the tests.
        /// </summary>
        private class GroupCheck : AuthorizeUserAttribute
        {
            public bool Authorize(HttpContextBase context) => AuthorizeCore(context);
        }

        /// <summary>A request's user and response status, without System.Web's own configuration.</summary>
        private class Context : HttpContextBase
        {
            /// <summary>
            /// Only the user and the response status are implemented. HttpContextBase's other
            /// members keep their default of throwing NotImplementedException, so any use of them
            /// by the attribute would fail the test.
            /// </summary>
            private readonly HttpResponseBase _response = new StatusOnly();
            public override IPrincipal User { get; set; }
            public override HttpResponseBase Response => _response;
            private class StatusOnly : HttpResponseBase { public override int StatusCode { get; set; } }
        }

        [Fact]
        public void AuthorizeUser_admits_members_of_any_listed_group()
        {
            Context Member(string group) => new Context
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "alice@contoso.example"), new Claim("http://schemas.microsoft.com/identity/claims/objectidentifier", "aaaaaaaa-0000-0000-0000-000000000001"), new Claim("groups", group) }, "Cookies")),
            };
            // The member's group ...0001 is not listed by id, so admitting the member depends on
            // $group:Users resolving, through the settings, to a list that includes it.
            var check = new GroupCheck { GroupIds = "66666666-0000-0000-0000-000000000002, $group:Users" };
            Assert.True(check.Authorize(Member("66666666-0000-0000-0000-000000000001")));

            var other = Member("66666666-0000-0000-0000-000000000003");
            Assert.False(check.Authorize(other));
            // A refused user gets 403 written to the response, not just a false result.
            Assert.Equal(403, other.Response.StatusCode);
        }

        [Fact]
        public void SessionHostsByUser_matches_any_listed_user_ignoring_case()
        {
            var starter = new WVD.WvdStarterClass();
            // AssignedUser may hold several users separated by semicolons. Host b holds alice's
            // name only as a prefix, so it checks that each entry must match whole, ignoring case.
            starter.SessionHosts.Add(new WVD.SessionHost { SessionHostName = "a", AssignedUser = "Bob@contoso.example;ALICE@contoso.example" });
            starter.SessionHosts.Add(new WVD.SessionHost { SessionHostName = "b", AssignedUser = "alice@contoso.example.other" });
            Assert.Equal(new[] { "a" }, starter.SessionHostsByUser("alice@CONTOSO.example").Select(n => n.SessionHostName));
        }

        [Fact]
        public void Controllers_refuse_bad_launch_ids_and_debug_pages_when_debug_is_off()
        {
            var data = new DataController();
            // An empty id and one that is not a dashed address, such as ::1, are both refused with
            // 400 before anything is read.
            Assert.Equal(400, ((HttpStatusCodeResult)data.Launch("", null)).StatusCode);
            Assert.Equal(400, ((HttpStatusCodeResult)data.Launch("::1", null)).StatusCode);
            // Debug is off in this process's App.config. The running site has it on, as the site
            // tests show.
            Assert.Equal(403, ((HttpStatusCodeResult)data.DebugSessionHosts()).StatusCode);
            Assert.Equal(403, ((HttpStatusCodeResult)data.DebugVms()).StatusCode);
            Assert.Equal(403, ((HttpStatusCodeResult)new HomeController().Test()).StatusCode);
        }

        [Fact]
        public void Md5Hash_epoch_seconds_and_app_json_keep_their_formats()
        {
            // "ABC" and "abc" are expected to give the same value. The Guid form is also expected
            // to match the upper-case, dashed string.
            Assert.Equal("90015098-3CD2-4FB0-D696-3F7D28E17F72", WVD.GetMd5Hash("ABC"));
            Assert.Equal(Guid.Parse("90015098-3CD2-4FB0-D696-3F7D28E17F72"), WVD.GetMd5HashAsGuid("abc"));

            // expires_on arrives as a string of epoch seconds and not_before as a number, and both
            // must read. Serializing writes expires_on back as a bare number, not a string.
            var token = JsonConvert.DeserializeObject<WVD.AuthObj>("{\"expires_on\":\"1600000000\",\"not_before\":1599996400}");
            Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40, DateTimeKind.Utc), token.expires_on);
            Assert.Contains("\"expires_on\":1600000000", JsonConvert.SerializeObject(token));

            // The alias is read from the nested properties object.
            Assert.Equal("word", JsonConvert.DeserializeObject<WVD.V2.App>("{\"properties\":{\"appAlias\":\"word\"}}").Properties.AppAlias);
        }
    }
}
