/*
 * Tests WorkflowRepository and AssemblyRepository directly, without the web service. They cover
 * instance and activity-log persistence, tagging of connected platform data records, and resolving
 * types from a registered plugin package. Each test builds repositories on its own connection
 * string and checks results through a second repository or a query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.PDS.Commands;
using Dalsalix.AppSuite.PDS.DataStructures;
using Dalsalix.AppSuite.PDS.Queries;
using Dalsalix.Zalvalor.PlatformDataService.Driver;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Repository;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    public class RepositoryTests
    {
        /// <summary>
        /// Each test gets a new temporary .db file name, because xUnit creates a class instance per
        /// test, so tests never share rows.
        /// </summary>
        private readonly string connectionString = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}";

        [Fact]
        public async Task InstanceUpdateKeepsWhatItsCallerDidNotSetAndTheDataContextReadsBack()
        {
            var repository = new WorkflowRepository(connectionString);
            await repository.CreateWorkflowInstenceAsync(new WorkflowInstence
            {
                ItemId = "i-1", WorkflowId = "w-1", TenantId = "t-1", CurrentState = new StateBase("START"),
                DataContext = new List<KeyValuePair<string, object>>(), RolesAllowedToExecute = new[] { "clerk" }, UserIdsRequireToExecute = new[] { "u-1" }
            });

            var dataContext = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("e-1", new EntityDataContext { EntityName = "Order", ItemId = "e-1", Tags = new[] { "Debug" } }) };
            // The update sets only state, activity and data context. The assertions below show
            // that the fields it left unset (workflow, tenant, roles, users) keep their created
            // values.
            Assert.True(await repository.UpdateWorkflowInstenceAsync(new WorkflowInstence { ItemId = "i-1", CurrentState = StateBase.Success, CurrentActivityId = "a-2", DataContext = dataContext }));

            // A fresh repository does the read, so the check goes through storage rather than
            // anything the first repository holds.
            var stored = await new WorkflowRepository(connectionString).GetWorkflowInstenceByIdAsync("i-1");
            Assert.Equal(("w-1", "t-1", "SUCCESS", "a-2"), (stored.WorkflowId, stored.TenantId, stored.CurrentState.Value, stored.CurrentActivityId));
            Assert.Equal(new[] { "clerk" }, stored.RolesAllowedToExecute);
            Assert.Equal(new[] { "u-1" }, stored.UserIdsRequireToExecute);
            // The data context value comes back typed as EntityDataContext, not as a generic JSON
            // object.
            var entityDataContext = Assert.IsType<EntityDataContext>(Assert.Single(stored.DataContext).Value);
            Assert.Equal(("Order", "e-1"), (entityDataContext.EntityName, entityDataContext.ItemId));
        }

        [Fact]
        public async Task LogUpdateKeepsItsCreateDateAndLogsFromAnActivityAreThatLogAndTheLaterOnes()
        {
            var repository = new WorkflowRepository(connectionString);
            var start = DateTime.UtcNow;
            // Logs for a-1, a-2 and a-3 are saved with create dates 0, 1 and 2 minutes after
            // start, which gives them a known order.
            foreach (var (activityId, minutes) in new[] { ("a-1", 0), ("a-2", 1), ("a-3", 2) })
            {
                await repository.SaveWorkflowInstanceActivityLog(Log(activityId, start.AddMinutes(minutes), StateBase.Success));
            }

            // The update carries a create date one hour later and a FAILED state. Only the state
            // takes effect, and the create date stays at start plus one minute.
            Assert.True(await repository.UpdateWorkflowInstanceActivityLog(Log("a-2", start.AddHours(1), StateBase.Failed)));

            var updated = await repository.GetExecutedInstanceActivityLog("i-1", "a-2");
            Assert.Equal("FAILED", updated.ActivityState.Value);
            Assert.Equal(start.AddMinutes(1), updated.CreateDate, TimeSpan.FromMilliseconds(1));
            // Listing from a-2 gives a-2 and a-3, and the activity before a-2 is a-1.
            Assert.Equal(new[] { "a-2", "a-3" }, repository.GetWorkflowInstanceActivityLogsFromActivity("i-1", "a-2").Select(l => l.ActivityId));
            Assert.Equal("a-1", (await repository.GetPreviousActivity("i-1", "a-2")).ActivityId);
        }

        [Fact]
        public async Task MarkEntitiesAsComplitedTagsThePdsRecordCompleted()
        {
            var itemId = Guid.NewGuid().ToString();
            var client = new PlatformDataServiceClient(new NullSecurityContextProvider());
            // Inserts an Order that has only the Debug tag and connects it under instance i-1.
            await client.Insert(new InsertCommand { EntityName = "Order", JsonString = $"{{\"ItemId\":\"{itemId}\",\"Tags\":[\"Debug\"]}}" }, null);
            await client.Connect(new ConnectCommand { ChildEntityID = itemId, ChildEntityName = "Order", ParentEntityID = "i-1", ParentEntityName = "WorkflowInstence" }, null);

            var dataContext = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>(itemId, new EntityDataContext { EntityName = "Order", ItemId = itemId }) };
            Assert.True(await new WorkflowRepository(connectionString).MarkEntitiesAsComplited(dataContext));

            var query = new GetConnectionsQuery { DataFilters = new[] { new DataFilter { PropertyName = "ChildEntityID", Value = itemId } }, ExpandChild = true };
            var record = JObject.Parse((await client.GetConnections(query, null)).Response)["Results"][0]["Child"];
            // Afterwards the tags are exactly Completed, so Debug was replaced rather than kept.
            Assert.Equal(new[] { "Completed" }, record["Tags"].Values<string>());
        }

        [Fact]
        public void PackageTypesResolveOnlyUnderTheirOwnId()
        {
            using var repository = new AssemblyRepository();
            // Registers the extracted plugin under p-1 only.
            Assert.True(repository.RegisterAssembly("p-1", SamplePackage.Extract()));
            var ids = new[] { "p-1" };

            // Looking up the name under p-2 finds nothing, while the same name under p-1 resolves.
            Assert.False(repository.TypeExistsForName<StateBase>("SamplePlugin.ApprovalState", new[] { "p-2" }));
            Assert.True(repository.TypeExistsForName<StateBase>("SamplePlugin.ApprovalState", ids));
            // The states returned match ApprovalState's two static fields, APPROVED then REJECTED.
            Assert.Equal(new[] { "APPROVED", "REJECTED" }, repository.GetStatesForClass("SamplePlugin.ApprovalState", ids).Select(s => s.Value));
            // Arguments go parent first, then child; with the order swapped the answer is false.
            Assert.True(repository.AreParentAndChilds(typeof(StateBase).FullName, "SamplePlugin.ApprovalState", ids));
            Assert.False(repository.AreParentAndChilds("SamplePlugin.ApprovalState", typeof(StateBase).FullName, ids));

            // Plugin and built-in action classes can be mixed in one request, and instances come
            // back in the order the names were given.
            var actions = repository.GetActionInstencesByActionClassNames(new[] { "SamplePlugin.NoStateAction", typeof(PdsActivityAction).FullName, "SamplePlugin.DecisionAction" }, ids);
            Assert.Equal(new[] { "NoStateAction", "PdsActivityAction", "DecisionAction" }, actions.Select(a => a.GetType().Name));
        }

        /// <summary>
        /// Every log belongs to instance i-1 and gets a fresh ItemId and an empty data context.
        /// </summary>
        private static WorkflowInstanceActivityLog Log(string activityId, DateTime createDate, StateBase state)
        {
            return new WorkflowInstanceActivityLog
            {
                ItemId = Guid.NewGuid().ToString(), WorkflowInstanceId = "i-1", ActivityId = activityId, ActivityState = state, CreateDate = createDate,
                DataContext = new List<KeyValuePair<string, object>>()
            };
        }
    }
}
