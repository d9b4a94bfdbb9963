using System.Threading.Tasks;
using Quartz;

namespace WVDStarter.Models
{
    /// <summary>
    /// Scheduled by Application_Start: reloads the data and deallocates idle session hosts.
    /// </summary>
    [DisallowConcurrentExecution]
    public class RefreshDataJob : IJob
    {
        public async Task Execute(IJobExecutionContext context)
        {
            await WVD.RefreshData(null, true);
        }
    }
}
