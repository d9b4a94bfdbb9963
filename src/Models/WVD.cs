using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Hosting;
using Newtonsoft.Json;
using Microsoft.Azure.Management.Compute.Fluent;

namespace WVDStarter.Models
{
    public partial class WVD
    {
        // Base for Microsoft RDInfra API
        private const string RessourceUri = "https://mrs-prod.ame.gbl/mrs-RDInfra-prod";

        // Important limitations
        public const int MaxParTasks = 10;
        public const int RdsApiPageSize = 1000;                         // RDS API current limitation (for RDInfra/Tenants/HostPool/SessionHost funcions)
        /// <summary>
        /// Separate, larger page size from RdsApiPageSize, used where results are fetched in sync
        /// mode.
        /// </summary>
        public const int RdsApiPageSizeSync = 20000;
        /// <summary>
        /// Static, so one token is shared by every WVD instance and request until
        /// ResetAuthentication clears it.
        /// </summary>
        private static AuthObj _wvdToken;                               // Bearer token for Microsoft RDInfra Api
        private const string RessourceMgmtUri = "https://management.azure.com";
        private const string GraphUri = "https://graph.microsoft.com";  // Base for Microsoft GRAPH Api
        private const string ApiManagement = "2019-10-01";              // Current Api version for management.azure.com
        private const string ApiWvd = "2024-04-03";
        private static Exception _lastException;

	/// <summary>
	/// Clears the cached RDInfra bearer token so the next API call has to sign in again. Other
	/// static state, such as the last exception, is left as it is.
	/// </summary>
	public static void ResetAuthentication()
	{
	    _wvdToken = null;
	}
    }
}
