/*
 * Renders the signed-in pages of the site. Index, About and Contact return their views directly.
 * SessionHostsFrame refreshes the shared WVD data for the caller's UPN and renders a partial view
 * of that user's session hosts. Test is open to anonymous callers and lists request headers only
 * when config:Debug is exactly "1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Net.Http;
using System.Net;
using WVDStarter.Models;
using System.Security.Claims;
using static WVDStarter.Models.AzureAdConnect;

namespace WVDStarter.Controllers
{
    [Authorize]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            return View();
        }
        /// <summary>
        /// A partial view returns just the host list markup, without the site layout.
        /// </summary>
        public async Task<ActionResult> SessionHostsFrame()
        {
            var aadUser = GetCurrentUsersObject(User.Identity as ClaimsIdentity);
            // Unlike the data controller, this refresh is given the caller's UPN.
            await WVD.RefreshData(aadUser.Upn);

            return PartialView("SessionHostsFrame", WVD.WvdStarter.SessionHostsByUser(aadUser.Upn));
        }

        public ActionResult About()
        {
            ViewBag.Message = "Azure VDI Starter for Windows Virtual Desktop";
            
            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Contact and about";

            return View();
        }

        /// <summary>
        /// Show the request headers when debug mode is enabled.
        /// </summary>
        [AllowAnonymous]
        public ActionResult Test()
        {
            if ((ConfigurationManager.AppSettings["config:Debug"] ?? "") == "1")
            {
                var headers = new List<Tuple<string, string>>();

                foreach (var item in Request.Headers.AllKeys)
                {
                    // Only the first value of each header is kept, so a header sent twice shows
                    // just its first value.
                    headers.Add(new Tuple<string, string>(item, Request.Headers.GetValues(item).FirstOrDefault()));
                }

                return Content(JsonConvert.SerializeObject(headers, Newtonsoft.Json.Formatting.Indented), "application/json");
            }
            else
            {
                // With debug off, anonymous callers get 403 and see no headers.
                return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Debug mode is not enabled");
            }
        }
    }
}
