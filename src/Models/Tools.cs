using System;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace WVDStarter.Models
{
    /// <summary>
    /// Shared helpers for trace prefixes and alert mail.
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// Use this instead of System.Reflection.MethodBase.GetCurrentMethod().Name.ToString(); while Mono (monodroid) does not support it (Version .NET 4.0 1.1.17 (explicitly implemented in https://github.com/mono/mono/pull/5678))
        /// </summary>
        /// <param name="parentMethod"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod([CallerMemberName] string parentMethod = "")
        {
            // Filled by the compiler at each call site, so it costs no reflection and is
            // unaffected by inlining.
            return parentMethod;
        }


        /// <summary>
        /// Send email for alert message.
        /// </summary>
        /// <param name="htmlMsg"></param>
        /// <param name="subject"></param>
        /// <param name="receivers"></param>
        public static async Task SendAlertMessage(string htmlMsg, string subject, string[] receivers)
        {
            // Reads the SendGrid key on every call; the from address is fixed.
            string apiKey = ConfigurationManager.AppSettings["SendGridApiKey"];
            var client = new SendGridClient(apiKey);

            EmailAddress from = new EmailAddress("noreply@alerts.example", "IT");
            SendGridMessage msg = new SendGridMessage();
            msg.SetFrom(from);
            msg.SetSubject(subject);
            // Plain-text part for clients that do not render HTML; the HTML body follows as the
            // second part.
            msg.AddContent(MimeType.Text, "This is a html message.");
            msg.AddContent(MimeType.Html, htmlMsg);

            // All receivers go on one message as To recipients, so each one sees the others. A
            // null array throws.
            foreach (var receiver in receivers)
            {
                msg.AddTo(new EmailAddress(receiver));
            }

            // The response is not checked, so a rejected send goes unnoticed by the caller.
            var response = await client.SendEmailAsync(msg);

        }
    }
}
