/*
 * Drives the workflow web service end to end through its WorkflowCommand routes, posting JSON
 * commands with the Service helper and then checking what was stored, through Service.Repository
 * and, for entity data, through the platform data service. Each test first defines the workflow
 * and creates one instance with DefineAndCreateInstance. It then runs, re-runs, submits or secures
 * that instance and asserts both the HTTP answer and the resulting instance, activity logs and
 * connected Order record. Run, ReRun, Submit and Security each wrap one route, and Decision and
 * Order build their payloads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.PDS.DataStructures;
using Dalsalix.AppSuite.PDS.Queries;
using Dalsalix.Zalvalor.PlatformDataService.Driver;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    public class InstanceRouteTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own running
        /// service, which Dispose tears down at the end.
        /// </summary>
        private readonly Service service = new Service();
        private readonly Definition definition;
        private readonly string instanceId;

        public InstanceRouteTests()
        {
            definition = new Definition(service);
            // This id, and every activity id the tests compare against, comes from the definition
            // helper, so expected values always go through definition.Id.
            instanceId = definition.Id("instance");
        }

        [Fact]
        public async Task RunWorkflowInstanceMovesAlongTransitionsAndKeepsThePdsRecord()
        {
            await DefineAndCreateInstance();

            // The first run uses bearer token u-cy and must be refused for privileges. The same
            // payload under the default u-ada token is then accepted, moving the instance on to
            // record and leaving the review log APPROVED.
            Service.Refused(await Run(instanceId, Decision("approved"), "u-cy"), "Insufficient privileges to execute the current activity");
            Service.Accepted(await Run(instanceId, Decision("approved")));
            Assert.Equal(definition.Id("record"), (await Service.Repository.GetWorkflowInstenceByIdAsync(instanceId)).CurrentActivityId);
            Assert.Equal("APPROVED", (await Service.Repository.GetExecutedInstanceActivityLog(instanceId, definition.Id("review"))).ActivityState.Value);

            // Activities after the decision take no payload. Each of these runs posts one Order
            // entity, and afterwards the connected record shows Amount 10 and only the Completed
            // tag.
            Service.Accepted(await Run(instanceId, null, entities: Order(10)));
            var record = await PdsRecord(instanceId);
            Assert.Equal(10, (int)record["Amount"]);
            Assert.Equal(new[] { "Completed" }, record["Tags"].Values<string>());
            // The runs with 20 and 30 are accepted, and the record then reads 30. PdsRecord still
            // finds exactly one connected Order, so later runs update that record rather than
            // adding new ones.
            Service.Accepted(await Run(instanceId, null, entities: Order(20)));
            Service.Accepted(await Run(instanceId, null, entities: Order(30)));
            Assert.Equal(30, (int)(await PdsRecord(instanceId))["Amount"]);

            // A second instance takes the rejected branch. One more run without a payload brings
            // it to END, and any run after that is refused.
            var endingInstanceId = definition.Id("ending");
            Service.Accepted(await definition.CreateInstance(endingInstanceId));
            Service.Accepted(await Run(endingInstanceId, Decision("rejected")));
            Service.Accepted(await Run(endingInstanceId, null));
            Assert.Equal("END", (await Service.Repository.GetWorkflowInstenceByIdAsync(endingInstanceId)).CurrentState.Value);
            Service.Refused(await Run(endingInstanceId, null), "Current workflow instence at its end state");
        }

        [Fact]
        public async Task ReRunWorkflowInstanceUpdatesTheLogOrRevokesTheLaterActivities()
        {
            await DefineAndCreateInstance();
            Service.Accepted(await Run(instanceId, Decision("approved")));
            Service.Accepted(await Run(instanceId, null, entities: Order(10)));
            // The review log is kept so its ItemId and LastUpdateDate can be compared with the log
            // after the re-run.
            var reviewLog = await Service.Repository.GetExecutedInstanceActivityLog(instanceId, definition.Id("review"));

            // Re-running an activity that has no log is refused; close has not run at this point.
            Service.Refused(await ReRun("close", Decision("approved")), "The provided activity has never been executed");
            // Re-running review with the same decision updates its existing log in place: same
            // ItemId, later LastUpdateDate, ActivityType Start. It also leaves the instance at
            // estimate.
            Service.Accepted(await ReRun("review", Decision("approved")));
            var updatedLog = await Service.Repository.GetExecutedInstanceActivityLog(instanceId, definition.Id("review"));
            Assert.Equal(reviewLog.ItemId, updatedLog.ItemId);
            Assert.True(updatedLog.LastUpdateDate > reviewLog.LastUpdateDate);
            Assert.Equal(ActivityType.Start, updatedLog.ActivityType);
            Assert.Equal(definition.Id("estimate"), (await Service.Repository.GetWorkflowInstenceByIdAsync(instanceId)).CurrentActivityId);

            // Re-running review with the other decision clears the Order Amount to null, removes
            // the record activity's log and moves the instance to close.
            Service.Accepted(await ReRun("review", Decision("rejected")));
            Assert.Equal(JTokenType.Null, (await PdsRecord(instanceId))["Amount"].Type);
            Assert.Equal(ActivityType.Start, (await Service.Repository.GetExecutedInstanceActivityLog(instanceId, definition.Id("review"))).ActivityType);
            Assert.False(await Service.Repository.IsAnExecutedActivity(instanceId, definition.Id("record")));
            Assert.Equal(definition.Id("close"), (await Service.Repository.GetWorkflowInstenceByIdAsync(instanceId)).CurrentActivityId);
        }

        [Fact]
        public async Task SubmitWorkflowInstanceHandsTheInstanceOn()
        {
            await DefineAndCreateInstance();
            Service.Accepted(await Run(instanceId, Decision("approved")));

            var newInstanceId = definition.Id("handed-on");
            // Submitting after approval creates a second instance under the new-workflow id with
            // the given roles and users. Its only log is for review, and the instance it came from
            // ends with no roles.
            Service.Accepted(await Submit(newInstanceId, new[] { "clerk" }, new[] { "u-cy" }));
            var newInstance = await Service.Repository.GetWorkflowInstenceByIdAsync(newInstanceId);
            Assert.Equal(new[] { "clerk" }, newInstance.RolesAllowedToExecute);
            Assert.Equal(new[] { "u-cy" }, newInstance.UserIdsRequireToExecute);
            Assert.Equal(definition.Id("review"), Service.Repository.GetWorkflowInstanceActivityLogsByInstanceId(newInstanceId).Single().ActivityId);
            Assert.Empty((await Service.Repository.GetWorkflowInstenceByIdAsync(instanceId)).RolesAllowedToExecute);

            // Submitting again to an id that now exists is refused.
            Service.Refused(await Submit(newInstanceId, new[] { "clerk" }, new string[0]), "Workflow instence id already exists");
        }

        [Fact]
        public async Task InstanceSecurityIsAddedAndRemoved()
        {
            await DefineAndCreateInstance();
            var newInstanceId = definition.Id("handed-on");
            // The handed-on instance starts with no roles and the single user u-ada.
            Service.Accepted(await Submit(newInstanceId, new string[0], new[] { "u-ada" }));

            // An unknown user and an unknown instance id are each refused.
            Service.Refused(await Security("AddInstanceSecurity", newInstanceId, new[] { "u-nobody" }), "One or more of the users are invalid");
            Service.Refused(await Security("AddInstanceSecurity", definition.Id("unknown"), new[] { "u-bob" }), "Workflow instance id does not exist");
            // Adding appends users after the existing ones, giving u-ada then u-bob, and sets the
            // roles.
            Service.Accepted(await Security("AddInstanceSecurity", newInstanceId, new[] { "u-bob" }, new[] { "approver" }));
            var instance = await Service.Repository.GetWorkflowInstenceByIdAsync(newInstanceId);
            Assert.Equal(new[] { "approver" }, instance.RolesAllowedToExecute);
            Assert.Equal(new[] { "u-ada", "u-bob" }, instance.UserIdsRequireToExecute);

            // Removing takes out exactly the listed user and role, leaving u-ada and no roles.
            Service.Accepted(await Security("RemoveInstanceSecurity", newInstanceId, new[] { "u-bob" }, new[] { "approver" }));
            instance = await Service.Repository.GetWorkflowInstenceByIdAsync(newInstanceId);
            Assert.Empty(instance.RolesAllowedToExecute);
            Assert.Equal(new[] { "u-ada" }, instance.UserIdsRequireToExecute);
        }

        [Fact]
        public async Task StoredInstanceRunsAfterTheServiceIsBuiltAgain()
        {
            await DefineAndCreateInstance();
            // Disposing the first service before building another shows that the instance lives in
            // the database every Service shares, not in the service's memory.
            service.Dispose();

            using var restarted = new Service();
            Service.Accepted(await restarted.Post("RunWorkflowInstance", new { WorkflowInstanceId = instanceId, RequestPayload = Decision("approved") }));
            Assert.Equal(definition.Id("record"), (await Service.Repository.GetWorkflowInstenceByIdAsync(instanceId)).CurrentActivityId);
        }

        private async Task DefineAndCreateInstance()
        {
            await definition.Define();
            Service.Accepted(await definition.CreateInstance(instanceId));
        }

        /// <summary>
        /// Builds a payload with one Decision property; for example, Decision("approved") gives
        /// {"Decision":"approved"}.
        /// </summary>
        private static string Decision(string decision) => $"{{\"Decision\":\"{decision}\"}}";

        /// <summary>
        /// Builds one Order entity whose JSON holds only Amount; for example, Order(10) gives the
        /// JsonString {"Amount":10}.
        /// </summary>
        private static object[] Order(int amount) => new object[] { new { EntityName = "Order", JsonString = $"{{\"Amount\":{amount}}}" } };

        /// <summary>
        /// Runs as u-ada unless another bearer token is given, and entities stays null for steps
        /// that take none.
        /// </summary>
        private Task<(System.Net.HttpStatusCode Status, JObject Body)> Run(string workflowInstanceId, string requestPayload, string bearerToken = "u-ada", object[] entities = null)
        {
            return service.Post("RunWorkflowInstance", new { WorkflowInstanceId = workflowInstanceId, RequestPayload = requestPayload, Entities = entities }, bearerToken);
        }

        /// <summary>
        /// Always re-runs the test's own instance. The activity is a short name that the definition
        /// helper turns into an id.
        /// </summary>
        private Task<(System.Net.HttpStatusCode Status, JObject Body)> ReRun(string activity, string requestPayload)
        {
            return service.Post("ReRunWorkflowInstance", new { WorkflowInstanceId = instanceId, ActivityId = definition.Id(activity), RequestPayload = requestPayload });
        }

        /// <summary>
        /// Hands the test's own instance on to newInstanceId, under the new-workflow id.
        /// </summary>
        private Task<(System.Net.HttpStatusCode Status, JObject Body)> Submit(string newInstanceId, string[] rolesAllowedToExecute, string[] userIdsRequireToExecute)
        {
            return service.Post("SubmitWorkflowInstance", new
            {
                CurrentWorkflowInstanceId = instanceId, NewWorkflowInstanceId = newInstanceId, NewWorkflowId = definition.Id("new-workflow"),
                RolesAllowedToExecute = rolesAllowedToExecute, UserIdsRequireToExecute = userIdsRequireToExecute
            });
        }

        /// <summary>
        /// Sends a single security entry to the given route. Roles default to an empty array, so
        /// the body never carries null RoleExecutors.
        /// </summary>
        private Task<(System.Net.HttpStatusCode Status, JObject Body)> Security(string route, string workflowInstanceId, string[] userExecutors, string[] roleExecutors = null)
        {
            return service.Post(route, new { WorkflowInstanceSecurities = new[] { new { WorkflowInstanceId = workflowInstanceId, RoleExecutors = roleExecutors ?? new string[0], UserExecutors = userExecutors } } });
        }

        /// <summary>
        /// Reads the Order record connected to the instance, expanding the child so its fields come
        /// back. Single makes the read fail unless exactly one such connection exists.
        /// </summary>
        private static async Task<JToken> PdsRecord(string workflowInstanceId)
        {
            var query = new GetConnectionsQuery
            {
                DataFilters = new[] { new DataFilter { PropertyName = "ParentEntityID", Value = workflowInstanceId }, new DataFilter { PropertyName = "ChildEntityName", Value = "Order" } },
                ExpandChild = true
            };
            var response = await new PlatformDataServiceClient(new NullSecurityContextProvider()).GetConnections(query, null);
            return JObject.Parse(response.Response)["Results"].Single()["Child"];
        }

        public void Dispose()
        {
            service.Dispose();
        }
    }
}
