/*
 * Checks the client library end to end. A live Service is given the test workflow and one
 * instance. A client from the SubmitWorkflowInstance program's container then submits that
 * instance twice: once with valid ids, once with an unknown current id. The first call must answer
 * 200 and store the handed-on instance. The second must come back as a 400 carrying the handler's
 * message.
 */
using System.Net;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.ClientService.Contracts;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;
using SimpleInjector.Lifestyles;
using Xunit;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    public class ClientServiceTests
    {
        [Fact]
        public async Task SubmitWorkflowInstanceReachesTheServiceAndHandsBackItsAnswer()
        {
            using var service = new Service();
            service.Listen();
            var definition = new Definition(service);
            await definition.Define();
            Service.Accepted(await definition.CreateInstance(definition.Id("instance")));

            using var container = SubmitWorkflowInstance.Program.CreateContainer();
            // The client is resolved inside a thread-scoped lifestyle scope, which stays open
            // until the test ends.
            using var scope = ThreadScopedLifestyle.BeginScope(container);
            var client = container.GetInstance<IWorkflowClientService>();

            var response = await client.SubmitWorkflowInstance(new SubmitWorkflowInstenceCommand { CurrentWorkflowInstanceId = definition.Id("instance"), NewWorkflowInstanceId = definition.Id("handed-on"), NewWorkflowId = definition.Id("new-workflow"), RolesAllowedToExecute = new[] { "clerk" } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(await Service.Repository.WorkflowInstenceExistsAsync(definition.Id("handed-on")));

            var refused = await client.SubmitWorkflowInstance(new SubmitWorkflowInstenceCommand { CurrentWorkflowInstanceId = "unknown", NewWorkflowInstanceId = definition.Id("other"), NewWorkflowId = definition.Id("other-workflow") });
            // The client hands the 400 status and body back rather than throwing.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Workflow id not found", await refused.Content.ReadAsStringAsync());
        }
    }
}
