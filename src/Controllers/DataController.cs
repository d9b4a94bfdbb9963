/*
 * Serves the JSON and file endpoints behind the session host page. Most actions read static state
 * on WVD that every request shares: the WvdStarter session host list with its LastUpdateUtc
 * timestamp, and AzRes.Vms. Actions that need fresh data first await WVD.RefreshData. The power
 * action resolves the requested name to exactly one VM and one session host and checks the
 * caller's UPN against that host's assigned users. It then starts the Azure operation without
 * awaiting it. The debug actions return data only when the config:Debug app setting is "1".
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Web;
using System.Web.Mvc;
using System.Net;
using WVDStarter.Models;
using System.Data;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Configuration;
using System.Security.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Compute.Fluent;
using static WVDStarter.Models.AzureAdConnect;
using System.Security.Claims;
using System.Security.Policy;

namespace WVDStarter.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user, so User.Identity carries the claims that
    /// GetCurrentUsersObject reads.
    /// </summary>
    [Authorize]
    public class DataController : Controller
    {
        /// <summary>
        /// The logger
        /// </summary>
        private static LogWriter Log = MvcApplication.Log;

        /// <summary>
        /// Get the session hosts of the current user
        /// </summary>
        /// <returns></returns>
        public async Task<ActionResult> SessionHosts()
        {
            // The user object is built from the caller's claims, and its Upn is the key that
            // filters the session host list below.
            var aadUser = GetCurrentUsersObject(User.Identity as ClaimsIdentity);

            // This overload takes no UPN, unlike the one the home controller awaits.
            await WVD.RefreshData();

            // Raw JSON is returned through Content rather than Json, so GET requests work without
            // JsonRequestBehavior.AllowGet.
            return Content(JsonConvert.SerializeObject(WVD.WvdStarter.SessionHostsByUser(aadUser.Upn)), "application/json");
        }

        /// <summary>
        /// Resets the shared session host cache for all users, not just the caller, then sends the
        /// browser back to the home page.
        /// </summary>
        public ActionResult VdiResetCachedSchema()
        {
            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - Triggered");
            Log.Info($"{Tools.GetCurrentMethod()} - Triggered");

            // DateTime.MinValue is earlier than any real update time, so any age check against
            // LastUpdateUtc treats the cache as out of date.
            WVD.WvdStarter.LastUpdateUtc = DateTime.MinValue;
            // Until the list is filled again, SessionHostsByUser has no hosts to return for
            // anyone.
            WVD.WvdStarter.SessionHosts.Clear();
            var msg = "Done";

            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - {msg}");
            Log.Info($"{Tools.GetCurrentMethod()} - {msg}");
            return RedirectToAction("Index", "Home");
        }

        public ActionResult DebugSessionHosts()
        {
            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - Triggered");
            Log.Info($"{Tools.GetCurrentMethod()} - Triggered");

            // A missing setting falls back to an empty string, so only the exact value "1" enables
            // the dump; "true" or " 1" do not.
            if ((ConfigurationManager.AppSettings["config:Debug"] ?? "") == "1")
            {
                // ToArray copies the shared list into a new array, so serialization works on that
                // copy.
                return Content(JsonConvert.SerializeObject(WVD.WvdStarter.SessionHosts.ToArray(), Newtonsoft.Json.Formatting.Indented), "application/json");
            }
            else
            {
                var msg = "Debug mode is not enabled";

                Trace.TraceWarning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, msg);
            }
        }

        public ActionResult DebugVms()
        {
            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - Triggered");
            Log.Info($"{Tools.GetCurrentMethod()} - Triggered");

            if ((ConfigurationManager.AppSettings["config:Debug"] ?? "") == "1")
            {
                // ReferenceLoopHandling.Ignore skips any property that points back to an object
                // already being written. This keeps the interlinked SDK objects from raising a
                // self-referencing loop error.
                return Content(JsonConvert.SerializeObject(WVD.AzRes.Vms,  Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    MaxDepth = 1
                }), "application/json");
            }
            else
            {
                var msg = "Debug mode is not enabled";

                Trace.TraceWarning($"{Tools.GetCurrentMethod()} - {msg}");
                Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, msg);
            }
        }


        /// <summary>
        /// Change power state of a Session host (actually the VM)
        /// </summary>
        /// <param name="id">Session host name</param>
        /// <param name="id2">Power state can be: running, deallocated, restart</param>
        public async Task<ActionResult> VdiSessionHostSetPowerState(string id, string id2)
        {
            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - Starting process for {id} with target {id2}");
            Log.Info($"{Tools.GetCurrentMethod()} - Starting process for {id} with target {id2}");

            // This user's UPN is what the ownership check further down compares against.
            var aadUser = GetCurrentUsersObject(User.Identity as ClaimsIdentity);

            // The VM and session host lookups below read the shared data this call refreshes.
            await WVD.RefreshData();

            var msg = "Changing power state is in progress";

            // Only the part before the first dot is kept, so "host01.corp.local" becomes "host01"
            // to match a VM's computer name.
            id = id.Split('.')[0];

            // The guest computer name is tried first, ignoring case.
            var vm = WVD.AzRes.Vms.Where(n => string.Equals(n.ComputerName, id, StringComparison.CurrentCultureIgnoreCase)).ToList();

            // The Azure resource name is the fallback when no computer name matches.
            if (!vm.Any())
                //We cannot get the OS name if not powered on
                vm = WVD.AzRes.Vms.Where(n => string.Equals(n.Name, id, StringComparison.CurrentCultureIgnoreCase)).ToList();

            if (!vm.Any())
            {
                // Including the VM count helps tell an empty inventory from a name that simply did
                // not match.
                msg = $"The session host could not be found. VMs in list: {WVD.AzRes.Vms.Count}";

                Trace.TraceWarning($"{Tools.GetCurrentMethod()} - {msg}");
                Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, msg);
            }

            // When several VMs share the name, the request stops with 409 rather than picking one.
            if (vm.Count() > 1)
            {
                msg = "The session host name is ambigious";

                Trace.TraceWarning($"{Tools.GetCurrentMethod()} - {msg}");
                Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.Conflict, msg);
            }

            //Check if have rights
            var sh = WVD.WvdStarter.SessionHosts.ToArray().FirstOrDefault(n => n.SessionHostName.ToLower() == id.ToLower() || n.SessionHostName.ToLower().StartsWith($"{id.ToLower()}."));
            // A host matches when its name equals the short id or starts with it plus a dot. For
            // example, id host01 matches host01.corp.local but not host010.corp.local.
            if (sh == null)
            {
                msg = $"The session host could not be found in the list of session hosts. VMs in list: {WVD.AzRes.Vms.Count}";

                Trace.TraceWarning($"{Tools.GetCurrentMethod()} - {msg}");
                Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.NotFound, msg);
            }

            var owners = (sh.AssignedUser ?? "").ToLower().Split(';');
            if (!owners.Contains((aadUser.Upn ?? "").ToLower()))
            {
                msg = "Your are not allowed to work with this session host";

                Trace.TraceError($"{Tools.GetCurrentMethod()} - {msg}");
                Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
                return new HttpStatusCodeResult(HttpStatusCode.MethodNotAllowed, msg);
            }

            // Any target containing "deallocat", in any case, means Deallocated. Everything else,
            // including "restart", counts as Running.
            var state = id2.IndexOf("deallocat", StringComparison.CurrentCultureIgnoreCase) >= 0 ? PowerState.Deallocated : PowerState.Running;

            // The host is marked right away, so anything reading the shared list sees
            // "applying..." while the Azure call runs.
            sh.LastPowerState = "applying...";

            // A restart is handled on its own because state maps "restart" to Running and cannot
            // tell it apart from a start.
            if (string.Equals(id2, "restart", StringComparison.CurrentCultureIgnoreCase))
            {
                // The Azure call is started without await, so this response returns while the
                // operation continues, and its outcome does not show in the status code.
                WVD.RestartAzVmAsync(vm.FirstOrDefault());
            }
            else
            {
                WVD.ChangeAzVmPowerStateAsync(vm.FirstOrDefault(), state);
            }

            // For start and restart, LastSessionSeen is set to now; for deallocate it keeps its
            // old value.
            if (state == PowerState.Running)
            {
                sh.LastSessionSeen = DateTime.UtcNow;
            }

            Trace.TraceInformation($"{Tools.GetCurrentMethod()} - {msg}");
            Log.Warning($"{Tools.GetCurrentMethod()} - {msg}");
            // 202 Accepted reports that the change was started, not that it finished.
            return new HttpStatusCodeResult(HttpStatusCode.Accepted, msg);
        }


        /// <summary>
        /// Download a remote desktop connection file for a session host
        /// </summary>
        /// <param name="id">Session host name with dashes instead of dots</param>
        [HttpGet]
        public ActionResult Launch(string id, string id2)
        {
            // Dashes are turned back into dots before checking, so "host01-corp-local" is checked
            // as "host01.corp.local". An empty id yields Unknown.
            var hostType = string.IsNullOrEmpty(id) ? UriHostNameType.Unknown : Uri.CheckHostName(id.Replace("-", "."));
            // Only DNS names and IPv4 addresses pass; IPv6 literals and anything outside host name
            // syntax get 400.
            if (hostType != UriHostNameType.Dns && hostType != UriHostNameType.IPv4)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "The session host name is not valid");
            }

            // The RDP file is written straight to the response, bypassing the view engine; Clear
            // drops any output already buffered.
            Response.Clear();
            // The file name keeps the dashed id, for example launch-host01-corp-local.rdp.
            Response.AddHeader("Content-Disposition", $"attachment; filename=launch-{id}.rdp");
            Response.ContentType = "text/csv";
            // Each line is an RDP setting in name:type:value form, where s is a string and i an
            // integer. The address gets its dots back and port 3389.
            Response.Write($"full address:s:{id.Replace("-", ".")}:3389\n");
            Response.Write($"prompt for credentials:i:1\n");
            Response.Write($"administrative session:i:1\n");
            // Response.End sends the file and ends the request, so the empty Content result below
            // only satisfies the ActionResult return type.
            Response.End();

            return Content(string.Empty);
        }
    }
}
