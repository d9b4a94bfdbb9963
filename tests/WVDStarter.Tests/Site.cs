using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WVDStarter.Tests
{
    /// <summary>
    /// A browser of the running site (http://localhost:5080, started by test.sh) that reaches the
    /// stand-in's sign-in pages through its proxy, plus reads of the stand-in's state.
    /// </summary>
    public class Site
    {
        public const string Url = "http://localhost:5080";
        public const string StandIn = "http://127.0.0.1:5081";
        public readonly HttpClient Http;

        public Site()
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false, Proxy = new WebProxy(StandIn, true), UseProxy = true };
            Http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(3) };
        }

        public static Site SignedIn(string upn)
        {
            var site = new Site();
            Assert.Equal(HttpStatusCode.Found, site.SignIn(upn).StatusCode);
            // Right after the site starts its first load may still be running; the VMs tagged
            // RDS.User are read last.
            Assert.True(WaitFor(() => Text(site.Get("/Data/SessionHosts")).Contains("\"SxSStackVersion\":\"RDS:")));
            return site;
        }

        public HttpResponseMessage Get(string url) => Http.GetAsync(url.StartsWith("http") ? url : Url + url).Result;

        public HttpResponseMessage Post(string url) => Http.PostAsync(Url + url, new StringContent("")).Result;

        public static string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Opens the site signed out, follows its challenge to the stand-in's sign-in page, picks
        /// the user and posts the returned form (id_token and state) back to the site.
        /// </summary>
        public HttpResponseMessage SignIn(string upn)
        {
            var challenge = Get("/");
            Assert.Equal(HttpStatusCode.Found, challenge.StatusCode);
            Assert.StartsWith("https://login.microsoftonline.com/", challenge.Headers.Location.ToString());
            var form = Text(Get(challenge.Headers.Location + "&login_hint=" + Uri.EscapeDataString(upn)));
            string Field(string name) => WebUtility.HtmlDecode(Regex.Match(form, $"name=\"{name}\"\\s+value=\"([^\"]*)\"").Groups[1].Value);
            var action = WebUtility.HtmlDecode(Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value);
            return Http.PostAsync(action, new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("id_token", Field("id_token")),
                new System.Collections.Generic.KeyValuePair<string, string>("state", Field("state")),
            })).Result;
        }

        public static JObject State() => JObject.Parse(new WebClient { Proxy = null }.DownloadString(StandIn + "/_state"));

        public static void ResetState() => new WebClient { Proxy = null }.UploadString(StandIn + "/_state/reset", "");

        /// <summary>The stand-in answers the next request that contains the text with a 500, once.</summary>
        public static void Fail(string request) => new WebClient { Proxy = null }.UploadString(StandIn + "/_state/fail", request);

        public static string PowerState(string resourceGroup, string vmName) =>
            (string)State()["vms"].First(n => (string)n["name"] == vmName && (string)n["resourceGroup"] == resourceGroup)["powerState"];

        public static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100; i++)
            {
                if (condition()) return true;
                Thread.Sleep(300);
            }
            return false;
        }

        /// <summary>
        /// Power changes are sent without being awaited, so the stand-in is asked until it shows
        /// the expected state.
        /// </summary>
        public static string WaitForPowerState(string resourceGroup, string vmName, string expected)
        {
            WaitFor(() => PowerState(resourceGroup, vmName) == expected);
            return PowerState(resourceGroup, vmName);
        }
    }
}
