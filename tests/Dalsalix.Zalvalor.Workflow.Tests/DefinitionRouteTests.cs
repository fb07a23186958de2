/*
 * Exercises each definition route against a live Service through Definition, with one test per
 * route. Accepted cases are checked against stored data read back through Service.Repository.
 * Refusals are checked by the message they must carry. Each test first runs only the Definition
 * stages its route depends on. xUnit builds a new instance, and so a new Service, for every test
 * and disposes it afterwards.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Xunit;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    public class DefinitionRouteTests : IDisposable
    {
        private readonly Service service = new Service();
        private readonly Definition definition;

        public DefinitionRouteTests()
        {
            definition = new Definition(service);
        }

        [Fact]
        public async Task CreateWorkflowSchemaStoresTheNameLowerCasedAndRefusesItAgain()
        {
            // A GUID in the name keeps it from clashing with names that other tests create.
            var name = "Orders " + Guid.NewGuid();
            Service.Accepted(await definition.CreateSchema(name: name));

            // The stored name is the lower-cased form of the name sent.
            Assert.Equal(name.ToLower(), Service.Repository.GetWorkflows(int.MaxValue, 0).Single(w => w.ItemId == definition.WorkflowId).WorkFlowName);
            // An upper-cased copy under a fresh workflow id is still refused, so the name check
            // ignores case.
            Service.Refused(await definition.CreateSchema("wf-" + Guid.NewGuid(), name.ToUpper()), "Work flow name already exists");
        }

        [Fact]
        public async Task AddWorkflowAssemblyAcceptsThePackageWhoseTypesThenResolve()
        {
            Service.Accepted(await definition.CreateSchema());
            Service.Accepted(await definition.UploadPackage());
            Service.Accepted(await definition.AddActivities());

            // A second upload naming an entry assembly that the zip lacks is refused.
            Service.Refused(await definition.UploadPackage("Missing.dll", "broken"), "Entry assembly does not exist");
        }

        [Fact]
        public async Task AddActivitiesStoresThemAndRefusesARoleNoUserHolds()
        {
            Service.Accepted(await definition.CreateSchema());
            Service.Accepted(await definition.UploadPackage());

            // No user holds "auditor", so this batch is refused. The retry with the default role
            // on the next line is accepted.
            Service.Refused(await definition.AddActivities("auditor"), "One or more of the roles are invalid");
            Service.Accepted(await definition.AddActivities());
            Assert.Equal(definition.Id("review"), (await Service.Repository.GetStartActivityAsync(definition.WorkflowId)).ItemId);
            Assert.Equal(ActivityType.End, (await Service.Repository.GetActivityByIdAsync(definition.Id("done"))).ActivityType);
            Assert.Equal(new[] { "clerk" }, (await Service.Repository.GetActivityByIdAsync(definition.Id("record"))).RolesRequireToExecute);
        }

        [Fact]
        public async Task AddActivityActionsAcceptsTheSampleActionsAndRefusesAnUnknownClass()
        {
            await definition.DefineThroughActivities();

            Service.Refused(await definition.AddActions("review", "SamplePlugin.UnknownAction"), "Action class not found in the workflow assemblies");
            // "unknown" maps to an activity id that was never added.
            Service.Refused(await definition.AddActions("unknown", "SamplePlugin.DecisionAction"), "Activity item id does not exist");
            Service.Accepted(await definition.AddActions("review", "SamplePlugin.DecisionAction"));
            Service.Accepted(await definition.AddActions("record", Definition.PdsActivityAction));
            Assert.Equal("SamplePlugin.DecisionAction", Service.Repository.GetActivityActionsByActivityId(definition.Id("review")).Single().ActionClassName);
        }

        [Fact]
        public async Task AddActivityTransitionsNeedsOneForEveryState()
        {
            await definition.DefineThroughActions();

            // review needs a transition for each of its states, APPROVED and REJECTED, so one
            // transition alone is refused.
            Service.Refused(await definition.AddTransitions("review", ("APPROVED", "record")), "Collection must have transitions for all the activity states");
            Service.Accepted(await definition.AddTransitions("review", ("APPROVED", "record"), ("REJECTED", "close")));
            var transitions = Service.Repository.GetWorkflowActivityTransitions(definition.Id("review"));
            // Sorted so the check does not depend on the order the repository returns them in.
            Assert.Equal(new[] { "APPROVED", "REJECTED" }, transitions.Select(t => t.State.Value).OrderBy(s => s));
        }

        [Fact]
        public async Task CreateWorkflowInstanceStartsAtTheStartActivity()
        {
            await definition.Define();

            var answer = await definition.CreateInstance(definition.Id("instance"));
            Service.Accepted(answer);
            // The body is camel-cased JSON. A new instance sits at the start activity with state
            // START.
            Assert.Equal((definition.Id("review"), "START"), ((string)answer.Body["currentActivityId"], (string)answer.Body["currentState"]["value"]));
            Service.Refused(await definition.CreateInstance(definition.Id("other"), "wf-unknown"), "Workflow id not found");
            // A schema without activities is accepted, but an instance of it has no start activity
            // to set.
            Service.Accepted(await definition.CreateSchema(definition.Id("no-activities"), definition.Id("no-activities")));
            Service.Refused(await definition.CreateInstance(definition.Id("other"), definition.Id("no-activities")), "Error setting startup activity");
        }

        public void Dispose()
        {
            service.Dispose();
        }
    }
}
