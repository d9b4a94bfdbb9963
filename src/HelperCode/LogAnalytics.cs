/*
 * Serializes a record to JSON and posts it to the Azure Monitor HTTP Data Collector API. The
 * SharedKey authorization is an HMAC-SHA256 over the method, body length, content type, date and
 * path, so the request must carry exactly those values. Configuration errors, signing errors and
 * refused answers all end up in the application log instead of reaching the caller.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WVDStarter.HelperCode
{
    /// <summary>
    /// Sends records to the Log Analytics data collector API of the workspace in
    /// config:logAnalyticsWorkspaceId, signed with config:logAnalyticsSharedKey.
    /// </summary>
    public static class LogAnalytics
    {
        /// <summary>
        /// Posts the record as JSON, with the record's type name as Log-Type. Callers don't await
        /// it, so a failure is logged and never thrown.
        /// </summary>
        public static async Task PostDataAsync(object data)
        {
            try
            {
                var workspaceId = ConfigurationManager.AppSettings["config:logAnalyticsWorkspaceId"];
                var sharedKey = ConfigurationManager.AppSettings["config:logAnalyticsSharedKey"];
                var json = JsonConvert.SerializeObject(data);
                // The "r" format gives an RFC 1123 date. The same string is signed and sent as
                // x-ms-date, so the two always match.
                var date = DateTime.UtcNow.ToString("r");
                // The signed length is the UTF-8 byte count of the body, not its character count;
                // for example, the body "é" counts as 2, because the service checks the bytes
                // actually sent.
                var stringToSign = $"POST\n{Encoding.UTF8.GetByteCount(json)}\napplication/json\nx-ms-date:{date}\n/api/logs";
                string signature;
                // The shared key is base64. A missing or malformed key throws here, and the catch
                // below logs it.
                using (var hmac = new HMACSHA256(Convert.FromBase64String(sharedKey)))
                    signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));

                using (var client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, $"https://{workspaceId}.ods.opinsights.azure.com/api/logs?api-version=2016-04-01");
                    request.Headers.TryAddWithoutValidation("Authorization", $"SharedKey {workspaceId}:{signature}");
                    request.Headers.Add("Log-Type", data.GetType().Name);
                    request.Headers.Add("x-ms-date", date);
                    request.Content = new StringContent(json, Encoding.UTF8);
                    // StringContent with an encoding defaults to text/plain with a charset.
                    // Replacing it with plain application/json makes the header equal the content
                    // type in the signed string.
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    var response = await client.SendAsync(request);
                    // A refused post does not throw. Its status code and response body are logged
                    // instead.
                    if (!response.IsSuccessStatusCode)
                        MvcApplication.Log.Error($"LogAnalytics.PostDataAsync - The data collector answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
                }
            }
            catch (Exception e)
            {
                MvcApplication.Log.Error("LogAnalytics.PostDataAsync - Can't post the record: " + e.Message);
            }
        }
    }
}
