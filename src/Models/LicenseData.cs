/*
 * Holds license-usage fields whose values are fixed when an instance is created. With Json.NET,
 * LicenseUsedById is left out of the output while its hashed counterpart is written.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace WVDStarter.Models
{
    /// <summary>
    /// All licensing specific data
    /// </summary>
    public class LicenseData
    {
        public string Product = "WVD.Starter";
        public string Host = System.Environment.GetEnvironmentVariable("WEBSITE_HOSTNAME") ?? System.Environment.GetEnvironmentVariable("Computername") ?? "";
        /// <summary>
        /// The month is not zero-padded, so March gives a month part of "3".
        /// </summary>
        public string YearMonth = DateTime.UtcNow.Year.ToString() + "." + DateTime.UtcNow.Month.ToString();
        [JsonIgnore]
        public string LicenseUsedById = "";
        public string LicenseUsedByIdHashed = "";
        public string LicenseUsedBySessionHostName = "";
    }
}
