/*
 * Sends a workflow instance command as a JSON POST to a web service whose base address comes from
 * app settings. The constructor reads that setting once, and each submit logs the full target
 * address before returning the posting task unawaited.
 */
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.ClientService.Contracts;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;
using Dalsalix.AppSuite.DataServiceClient.Contracts;
using Dalsalix.AppSuite.Logger;
using System.Net.Http;
using System.Configuration;
using System.Reflection;

namespace Dalsalix.Zalvalor.Workflow.ClientService
{
    public class WorkflowClientService : IWorkflowClientService
    {
        public string WorkflowWebServiceBaseUrl;
        public string CopyWorkflowInstanceUrl { get { return "WorkflowCommand/SubmitWorkflowInstance"; } }
        public IECAPLogger ZalvalorLogger { get; set; }
        public IHttpWebClient HttpWebClient { get; set; }

        public WorkflowClientService(IHttpWebClient webClient, IECAPLogger zalvalorLogger)
        {
            HttpWebClient = webClient;
            ZalvalorLogger = zalvalorLogger;
            // A missing key gives null, and null concatenates as empty text, so only the relative
            // path is used.
            WorkflowWebServiceBaseUrl = ConfigurationManager.AppSettings.Get("WorkflowWebServiceBaseUrl");
        }

        public Task<HttpResponseMessage> SubmitWorkflowInstance(SubmitWorkflowInstenceCommand command)
        {
            ZalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), $"Going to call {WorkflowWebServiceBaseUrl + CopyWorkflowInstanceUrl}");

            // Plain concatenation adds no separator: a base of api/ gives
            // api/WorkflowCommand/SubmitWorkflowInstance, so the setting needs a trailing slash.
            return HttpWebClient.PostAsJsonAsync(WorkflowWebServiceBaseUrl + CopyWorkflowInstanceUrl, command);
        }
    }
}
