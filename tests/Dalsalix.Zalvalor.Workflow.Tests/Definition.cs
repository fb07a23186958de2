/*
 * Test helper that drives the service's definition routes for one workflow. All of its ids end in
 * a per-instance GUID suffix, so tests sharing one store don't clash. Each public method posts one
 * route and returns its status and JSON body. DefineThroughActivities, DefineThroughActions and
 * Define chain those methods in the order the routes need: schema, package, activities, actions,
 * transitions. Each step is checked with Service.Accepted before the next one runs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.Workflow.Tests
{
    /// <summary>
    /// The test workflow, defined step by step through the service. review (start, approver):
    /// APPROVED to record, REJECTED to close; record (clerk, PdsActivityAction): SUCCESS to
    /// estimate, FAILED to close; estimate (estimation, clerk, PdsActivityAction): SUCCESS to
    /// record, FAILED to close; close (approver, sets no state, no transitions); done (end).
    /// </summary>
    internal class Definition
    {
        public const string ApprovalState = "SamplePlugin.ApprovalState";
        public const string StateBase = "Dalsalix.Zalvalor.Workflow.Infrastructure.StateBase";
        public const string PdsActivityAction = "Dalsalix.Zalvalor.Workflow.Infrastructure.PdsActivityAction";
        /// <summary>
        /// "N" format gives 32 hex digits with no hyphens. Id("review") yields "review-" plus the
        /// suffix, and WorkflowId yields "wf-" plus the suffix.
        /// </summary>
        private readonly string suffix = Guid.NewGuid().ToString("N");
        private readonly Service service;

        public Definition(Service service)
        {
            this.service = service;
        }

        public string WorkflowId => "wf-" + suffix;

        public string Id(string name) => $"{name}-{suffix}";

        /// <summary>
        /// Null arguments fall back to this definition's workflow id and a name made unique by the
        /// suffix. The route tests pass other values to probe duplicate names and a workflow with
        /// no activities.
        /// </summary>
        public Task<(HttpStatusCode Status, JObject Body)> CreateSchema(string workflowId = null, string name = null)
        {
            return service.Post("CreateWorkflowSchema", new { WorkflowId = workflowId ?? WorkflowId, WorkFlowName = name ?? "Orders " + suffix });
        }

        public Task<(HttpStatusCode Status, JObject Body)> UploadPackage(string entryAssemblyName = SamplePackage.EntryAssemblyName, string packageName = "Sample")
        {
            // Field names match the controller's form parameters. The zip is sent as the only
            // file, which the controller picks up as the first file.
            var form = new MultipartFormDataContent
            {
                { new StringContent(WorkflowId), "WorkflowId" },
                { new StringContent(Id(packageName)), "WorkflowAssemblyId" },
                { new StringContent(entryAssemblyName), "EntryAssemblyName" },
                { new StringContent(packageName), "PackageName" },
                { new StreamContent(SamplePackage.Zip()), "file", "sample.zip" }
            };
            return service.Send("AddWorkflowAssembly", form);
        }

        public Task<(HttpStatusCode Status, JObject Body)> AddActivities(string reviewRole = "approver")
        {
            // Each activity gets exactly one required role. reviewRole lets a test give review a
            // role that no user holds.
            object Activity(string name, string type, string stateClass, string role) => new { ActivityId = Id(name), ActivityName = name, ActivityType = type, StateClassName = stateClass, RolesRequireToExecute = new[] { role } };
            return service.Post("AddActivities", new
            {
                WorkflowId,
                Activities = new[]
                {
                    Activity("review", "Start", ApprovalState, reviewRole), Activity("record", "None", StateBase, "clerk"),
                    Activity("estimate", "Estimation", StateBase, "clerk"), Activity("close", "None", ApprovalState, "approver"),
                    Activity("done", "End", ApprovalState, "admin")
                }
            });
        }

        public Task<(HttpStatusCode Status, JObject Body)> AddActions(string activity, string actionClassName)
        {
            // Adds one action per call. Its id is Id(activity + "-action"), so for review it is
            // "review-action-" plus the suffix.
            return service.Post("AddActivityActions", new { ActivityId = Id(activity), ActivityActions = new[] { new { ActivityActionId = Id(activity + "-action"), ActionClassName = actionClassName } } });
        }

        /// <summary>
        /// Each (State, To) pair becomes one transition leaving from. Its id joins the two names:
        /// from review, ("APPROVED", "record") gets Id("review-APPROVED").
        /// </summary>
        public Task<(HttpStatusCode Status, JObject Body)> AddTransitions(string from, params (string State, string To)[] transitions)
        {
            return service.Post("AddActivityTransitions", new
            {
                WorkflowId,
                FromActivityId = Id(from),
                ActivityTransitions = transitions.Select(t => new { ActivityTransitionId = Id($"{from}-{t.State}"), t.State, ToActivityId = Id(t.To) })
            });
        }

        public Task<(HttpStatusCode Status, JObject Body)> CreateInstance(string instanceId, string workflowId = null)
        {
            return service.Post("CreateWorkflowInstance", new { WorkflowId = workflowId ?? WorkflowId, WorkflowInstanceId = instanceId });
        }

        public async Task DefineThroughActivities()
        {
            Service.Accepted(await CreateSchema());
            Service.Accepted(await UploadPackage());
            Service.Accepted(await AddActivities());
        }

        public async Task DefineThroughActions()
        {
            // Order matters. Action classes are refused unless the uploaded package has them, so
            // actions can only follow the package and activities.
            await DefineThroughActivities();
            Service.Accepted(await AddActions("review", "SamplePlugin.DecisionAction"));
            Service.Accepted(await AddActions("record", PdsActivityAction));
            Service.Accepted(await AddActions("estimate", PdsActivityAction));
            Service.Accepted(await AddActions("close", "SamplePlugin.NoStateAction"));
        }

        /// <summary>
        /// Transitions come last because each activity needs one for every state. The result leaves
        /// close without transitions and done without actions or transitions.
        /// </summary>
        public async Task Define()
        {
            await DefineThroughActions();
            Service.Accepted(await AddTransitions("review", ("APPROVED", "record"), ("REJECTED", "close")));
            Service.Accepted(await AddTransitions("record", ("SUCCESS", "estimate"), ("FAILED", "close")));
            Service.Accepted(await AddTransitions("estimate", ("SUCCESS", "record"), ("FAILED", "close")));
        }
    }
}
