/*
 * Stores workflows, activities, actions, transitions, instances, logs, users and roles in one
 * SQLite table. It also updates platform data service records in MarkEntitiesAsComplited. Every
 * lookup calls Read<T>, which loads and deserializes the whole collection for T; the LINQ
 * filtering then runs in memory, so each call costs time in proportion to the collection's size.
 * Writes go through Insert or Replace into Write, one transaction per call. Each operation opens
 * and disposes its own connection, so no connection is shared between calls. The Task-returning
 * methods do their work synchronously and wrap the result in Task.FromResult, which means
 * exceptions are thrown at the call rather than stored in the task.
 */
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.PDS.Commands;
using Dalsalix.AppSuite.PDS.DataStructures;
using Dalsalix.AppSuite.PDS.Queries;
using Dalsalix.Zalvalor.PlatformDataService.Driver;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Microsoft.Data.Sqlite;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Repository
{
    /// <summary>
    /// Keeps records as documents in SQLite: one table of (collection = entity class name, ItemId,
    /// document), each document written as MongoDB.Bson JSON and read back through BsonSerializer,
    /// so the entities' Bson attributes apply. Queries read a collection and filter it here.
    /// </summary>
    public class WorkflowRepository : IWorkflowRepository
    {
        private readonly string connectionString;
        /// <summary>
        /// Only MarkEntitiesAsComplited uses this client.
        /// </summary>
        private readonly IPlatformDataServiceClient platformDataServiceClient = new PlatformDataServiceClient(new NullSecurityContextProvider());

        static WorkflowRepository()
        {
            // Data contexts hold EntityDataContext entries as objects; this lets them read back.
            BsonSerializer.RegisterSerializer(new ObjectSerializer(type => ObjectSerializer.DefaultAllowedTypes(type) || type == typeof(EntityDataContext)));
            // Builds the class map for EntityDataContext before any document is read. The static
            // constructor runs once per process, so the serializer for object is registered only
            // once.
            BsonClassMap.LookupClassMap(typeof(EntityDataContext));
        }

        public WorkflowRepository(string connectionString)
        {
            this.connectionString = connectionString;
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The composite primary key makes a second insert with the same collection and ItemId
            // fail. Write turns that failure into false.
            command.CommandText = "CREATE TABLE IF NOT EXISTS Document (Collection TEXT NOT NULL, ItemId TEXT NOT NULL, Json TEXT NOT NULL, PRIMARY KEY (Collection, ItemId))";
            command.ExecuteNonQuery();
        }

        public Task<Activity> GetActivityByIdAsync(string activityId) => Task.FromResult(Read<Activity>().FirstOrDefault(a => a.ItemId == activityId));

        public Task<WorkflowInstence> GetWorkflowInstenceByIdAsync(string workflowInstenceId) => Task.FromResult(Read<WorkflowInstence>().FirstOrDefault(i => i.ItemId == workflowInstenceId));

        /// <summary>
        /// Copies only the state, activity, data and last-update fields onto the stored instance.
        /// The security fields stay as stored; UpdateWorkflowInstenceSecurityAsync changes those.
        /// Returns false when no instance has this ItemId.
        /// </summary>
        public Task<bool> UpdateWorkflowInstenceAsync(WorkflowInstence workflowInstence)
        {
            var stored = Read<WorkflowInstence>().FirstOrDefault(i => i.ItemId == workflowInstence.ItemId);
            if (stored == null)
            {
                return Task.FromResult(false);
            }
            stored.CurrentState = workflowInstence.CurrentState;
            stored.CurrentActivityId = workflowInstence.CurrentActivityId;
            stored.DataContext = workflowInstence.DataContext;
            stored.ActivityType = workflowInstence.ActivityType;
            stored.LastUpdateDate = workflowInstence.LastUpdateDate;
            stored.LastUpdatedBy = workflowInstence.LastUpdatedBy;
            return Task.FromResult(Replace(stored));
        }

        public Task<bool> UpdateWorkflowInstenceSecurityAsync(WorkflowInstence workflowInstence)
        {
            var stored = Read<WorkflowInstence>().FirstOrDefault(i => i.ItemId == workflowInstence.ItemId);
            if (stored == null)
            {
                return Task.FromResult(false);
            }
            stored.RolesAllowedToExecute = workflowInstence.RolesAllowedToExecute;
            stored.UserIdsRequireToExecute = workflowInstence.UserIdsRequireToExecute;
            stored.RolesAllowedToRead = workflowInstence.RolesAllowedToRead;
            stored.IdsAllowedToRead = workflowInstence.IdsAllowedToRead;
            return Task.FromResult(Replace(stored));
        }

        /// <summary>
        /// No ORDER BY is used, so transitions come back in the order SQLite returns the rows.
        /// </summary>
        public IEnumerable<ActivityTransition> GetWorkflowActivityTransitions(string activityId) => Read<ActivityTransition>().Where(t => t.FromActivityId == activityId).ToList();

        /// <summary>
        /// The instances among the given ids (all when none are given) that the roles or the user
        /// may read, one page of them; pages count from 0.
        /// </summary>
        public IEnumerable<WorkflowInstence> GetWorkflowInstencesForRoles(string[] roles, string currentUserId, List<string> ids, int pageSize, int pageNumber)
        {
            // A null ids list means every instance, while an empty list means none. Null roles
            // match no role. An instance passes when it shares a read role with the caller or
            // lists currentUserId among its read ids. With pageSize 10 and pageNumber 2, the first
            // 20 matches are skipped.
            return Read<WorkflowInstence>().Where(i => ids == null || ids.Contains(i.ItemId))
                                           .Where(i => (i.RolesAllowedToRead ?? new string[0]).Intersect(roles ?? new string[0]).Any() || (i.IdsAllowedToRead ?? new string[0]).Contains(currentUserId))
                                           .Skip(pageSize * pageNumber).Take(pageSize).ToList();
        }

        /// <summary>
        /// Without an ORDER BY, what lands on each page depends on SQLite's row order.
        /// </summary>
        public IEnumerable<Domain.Workflow> GetWorkflows(int pageSize, int pageNumber) => Read<Domain.Workflow>().Skip(pageSize * pageNumber).Take(pageSize).ToList();

        public Task<bool> CreateWorkflowAsync(Domain.Workflow workflow) => Task.FromResult(Insert(new[] { workflow }));

        public Task<bool> WorkflowItemIdExistsAsync(string workflowItemId) => Task.FromResult(Read<Domain.Workflow>().Any(w => w.ItemId == workflowItemId));

        /// <summary>
        /// Workflow names are compared case-insensitively, whereas ItemId lookups are exact.
        /// </summary>
        public Task<bool> WorkflowItemNameExistsAsync(string workFlowName) => Task.FromResult(Read<Domain.Workflow>().Any(w => string.Equals(w.WorkFlowName, workFlowName, StringComparison.InvariantCultureIgnoreCase)));

        public Task<bool> CreateActivityAsync(Activity activity) => Task.FromResult(Insert(new[] { activity }));

        public Task<bool> ActivityNameExistsForWorkflowAsync(string activityName, string workflowId) => Task.FromResult(Read<Activity>().Any(a => a.WorkflowId == workflowId && string.Equals(a.ActivityName, activityName, StringComparison.InvariantCultureIgnoreCase)));

        public Task<bool> ActivityItemIdExistsAsync(string activityItemId) => Task.FromResult(Read<Activity>().Any(a => a.ItemId == activityItemId));

        public Task<bool> CreateActivityActionAsync(ActivityAction activityAction) => Task.FromResult(Insert(new[] { activityAction }));

        /// <summary>
        /// The class name is compared case-sensitively, unlike activity and workflow names.
        /// </summary>
        public Task<bool> ClassNameExistsForActivityIdAsync(string activityId, string className) => Task.FromResult(Read<ActivityAction>().Any(a => a.ActivityId == activityId && a.ActionClassName == className));

        public Task<bool> CreateActivityTransitionAsync(ActivityTransition activityTransition) => Task.FromResult(Insert(new[] { activityTransition }));

        public Task<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLog(string activityId, string workflowInstanceId) => Task.FromResult(Log(workflowInstanceId, activityId));

        public IEnumerable<ActivityAction> GetActivityActionsByActivityId(string activityId) => Read<ActivityAction>().Where(a => a.ActivityId == activityId).ToList();

        public Task<bool> WorkflowInstenceExistsAsync(string workflowInstenceId) => Task.FromResult(Read<WorkflowInstence>().Any(i => i.ItemId == workflowInstenceId));

        public Task<bool> CreateWorkflowInstenceAsync(WorkflowInstence workflowInstence) => Task.FromResult(Insert(new[] { workflowInstence }));

        public Task<bool> ActivityActionItemIdExistsAsync(string activityActionItemId) => Task.FromResult(Read<ActivityAction>().Any(a => a.ItemId == activityActionItemId));

        /// <summary>
        /// Role names are matched case-sensitively.
        /// </summary>
        public Task<bool> RoleExistsByNameAsync(string roleName) => Task.FromResult(Read<Role>().Any(r => r.RoleName == roleName));

        public Task<bool> CreateActivitiesAsync(IEnumerable<Activity> activities) => Task.FromResult(Insert(activities));

        public Task<bool> CreateActivityActionsAsync(IEnumerable<ActivityAction> activityActions) => Task.FromResult(Insert(activityActions));

        public Task<bool> CreateActivityTransitionsAsync(IEnumerable<ActivityTransition> activityTransitions) => Task.FromResult(Insert(activityTransitions));

        public Task<bool> ActivityTransitionIdExistsAsync(string activityTransitionId) => Task.FromResult(Read<ActivityTransition>().Any(t => t.ItemId == activityTransitionId));

        /// <summary>
        /// Returns the first Start activity in row order when a workflow has several.
        /// </summary>
        public Task<Activity> GetStartActivityAsync(string workflowId) => Task.FromResult(Read<Activity>().FirstOrDefault(a => a.WorkflowId == workflowId && a.ActivityType == ActivityType.Start));

        public Task<bool> WorkflowAssemblyIdExistsAsync(string workflowAssemblyId) => Task.FromResult(Read<WorkflowAssembly>().Any(a => a.ItemId == workflowAssemblyId));

        public Task<bool> PackageNameExistsForWorkflowAsync(string workflowId, string packageName) => Task.FromResult(Read<WorkflowAssembly>().Any(a => a.WorkflowId == workflowId && a.PackageName == packageName));

        public Task<bool> CreateWorkflowAssemblyAsync(WorkflowAssembly workflowAssembly) => Task.FromResult(Insert(new[] { workflowAssembly }));

        public Task<bool> UserExistsAsync(string userId) => Task.FromResult(Read<User>().Any(u => u.ItemId == userId));

        public IEnumerable<WorkflowAssembly> GetWorkflowAssembliesByWorkflowId(string workflowId) => Read<WorkflowAssembly>().Where(a => a.WorkflowId == workflowId).ToList();

        public Task<bool> SaveWorkflowInstanceActivityLog(WorkflowInstanceActivityLog workflowInstanceActivityLog) => Task.FromResult(Insert(new[] { workflowInstanceActivityLog }));

        /// <summary>
        /// Replaces the stored log of the same instance and activity, keeping its ItemId,
        /// CreateDate and CreatedBy.
        /// </summary>
        public Task<bool> UpdateWorkflowInstanceActivityLog(WorkflowInstanceActivityLog workflowInstanceActivityLog)
        {
            // The stored log is found by instance and activity, so the ItemId passed in does not
            // matter.
            var stored = Log(workflowInstanceActivityLog.WorkflowInstanceId, workflowInstanceActivityLog.ActivityId);
            if (stored == null)
            {
                return Task.FromResult(false);
            }
            // These assignments change the caller's object, so the caller sees the stored ItemId
            // and creation fields afterwards.
            workflowInstanceActivityLog.ItemId = stored.ItemId;
            workflowInstanceActivityLog.CreateDate = stored.CreateDate;
            workflowInstanceActivityLog.CreatedBy = stored.CreatedBy;
            return Task.FromResult(Replace(workflowInstanceActivityLog));
        }

        public Task<WorkflowInstanceActivityLog> GetPreviousActivity(string workflowInstanceId, string activityId)
        {
            // Logs are in CreateDate order, and the first log for the activity is used. With logs
            // A, B, C, B gives A, while A or an unknown activity gives null.
            var logs = GetWorkflowInstanceActivityLogsByInstanceId(workflowInstanceId).ToList();
            var index = logs.FindIndex(l => l.ActivityId == activityId);
            return Task.FromResult(index > 0 ? logs[index - 1] : null);
        }

        public Task<WorkflowInstanceActivityLog> GetNextActivity(string workflowInstanceId, string activityId)
        {
            var logs = GetWorkflowInstanceActivityLogsByInstanceId(workflowInstanceId).ToList();
            var index = logs.FindIndex(l => l.ActivityId == activityId);
            // With logs A, B, C, B gives C, while C or an unknown activity gives null.
            return Task.FromResult(index >= 0 && index + 1 < logs.Count ? logs[index + 1] : null);
        }

        public Task<WorkflowInstanceActivityLog> GetActivity(string workflowInstanceId, string activityId) => Task.FromResult(Log(workflowInstanceId, activityId));

        public Task<WorkflowInstanceActivityLog> GetFirstActivity(string workflowInstanceId) => Task.FromResult(GetWorkflowInstanceActivityLogsByInstanceId(workflowInstanceId).FirstOrDefault());

        public Task<bool> IsAnExecutedActivity(string workflowInstenceId, string activityId) => Task.FromResult(Log(workflowInstenceId, activityId) != null);

        public Task<WorkflowInstanceActivityLog> GetExecutedInstanceActivityLog(string workflowInstanceId, string activityId) => Task.FromResult(Log(workflowInstanceId, activityId));

        /// <summary>
        /// The log of the given activity and every later one, in CreateDate order.
        /// </summary>
        public IEnumerable<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLogsFromActivity(string workflowInstanceId, string activityId)
        {
            // When no log has this activity, SkipWhile skips every log and the result is empty.
            return GetWorkflowInstanceActivityLogsByInstanceId(workflowInstanceId).SkipWhile(l => l.ActivityId != activityId).ToList();
        }

        public IEnumerable<WorkflowInstanceActivityLog> GetWorkflowInstanceActivityLogsByInstanceId(string workflowInstanceId)
        {
            // OrderBy is stable, so logs with equal CreateDate keep SQLite's row order.
            return Read<WorkflowInstanceActivityLog>().Where(l => l.WorkflowInstanceId == workflowInstanceId).OrderBy(l => l.CreateDate).ToList();
        }

        public Task<bool> RemoveWorkflowInstanceActivityLog(WorkflowInstanceActivityLog instanceActivityLog)
        {
            using var connection = Open();
            // Deletes by the log's ItemId and reports true only when exactly one row went.
            using var command = Command(connection, "DELETE FROM Document WHERE Collection = $collection AND ItemId = $itemId", nameof(WorkflowInstanceActivityLog), instanceActivityLog.ItemId);
            return Task.FromResult(command.ExecuteNonQuery() == 1);
        }

        /// <summary>
        /// Fetches the PDS record each EntityDataContext entry names and updates it with "Debug"
        /// dropped from its Tags and "Completed" added. True when every update succeeded.
        /// </summary>
        public async Task<bool> MarkEntitiesAsComplited(List<KeyValuePair<string, object>> dataContext)
        {
            // Entries whose value is not an EntityDataContext are ignored. An empty list, or one
            // with no such entries, returns true.
            var allCompleted = true;
            foreach (var entityDataContext in dataContext.Select(dc => dc.Value).OfType<EntityDataContext>())
            {
                // Asks for Connection records whose child is this entity. ExpandChild makes the
                // response include the child record itself.
                var getConnectionsQuery = new GetConnectionsQuery
                {
                    EntityName = "Connection",
                    DataFilters = new[]
                    {
                        new DataFilter { PropertyName = "ChildEntityName", Value = entityDataContext.EntityName },
                        new DataFilter { PropertyName = "ChildEntityID", Value = entityDataContext.ItemId }
                    },
                    ExpandChild = true
                };
                var getConnectionResponse = await platformDataServiceClient.GetConnections(getConnectionsQuery, null);
                // The record is the Child of the first result. A non-OK status, an empty Results
                // array or a missing Child counts as a failure for this entity.
                var record = getConnectionResponse.HttpStatusCode == HttpStatusCode.OK ? JObject.Parse(getConnectionResponse.Response)["Results"].FirstOrDefault()?["Child"] as JObject : null;
                if (record == null)
                {
                    allCompleted = false;
                    continue;
                }

                // When Tags is absent or is not an array, the record is treated as having no tags.
                var tags = record["Tags"] is JArray storedTags ? storedTags.Values<string>() : Enumerable.Empty<string>();
                // Union also removes duplicates. For example, ["Debug", "Draft"] becomes ["Draft",
                // "Completed"], and ["Completed"] stays a single tag.
                record["Tags"] = new JArray(tags.Where(t => t != "Debug").Union(new[] { "Completed" }));
                var updateResponse = await platformDataServiceClient.Update(new UpdateCommand { EntityName = entityDataContext.EntityName, JsonString = record.ToString() }, null);
                // An update counts only when the HTTP status is OK and the service's StatusCode is
                // 0. The loop goes on after a failure, so every entity is still tried.
                allCompleted &= updateResponse.HttpStatusCode == HttpStatusCode.OK && updateResponse.StatusCode == 0;
            }
            return allCompleted;
        }

        public Task<bool> WorkflowInstanceActivityLogExists(string activityId, string workflowInstanceId) => Task.FromResult(Log(workflowInstanceId, activityId) != null);

        public IEnumerable<WorkflowInstence> GetWorkflowInstencesByIds(IEnumerable<string> workflowInstanceIds) => Read<WorkflowInstence>().Where(i => workflowInstanceIds.Contains(i.ItemId)).ToList();

        public Task<WorkflowInstancePermission> GetWorkflowInstancePermissionAsync(string workflowId) => Task.FromResult(Read<WorkflowInstancePermission>().FirstOrDefault(p => p.WorkflowId == workflowId));

        /// <summary>
        /// Stores a sign-in service role; the service's start calls it for roles not yet stored.
        /// </summary>
        public bool CreateRole(Role role) => Insert(new[] { role });

        /// <summary>
        /// Stores a sign-in service user; the service's start calls it for users not yet stored.
        /// </summary>
        public bool CreateUser(User user) => Insert(new[] { user });

        private WorkflowInstanceActivityLog Log(string workflowInstanceId, string activityId)
        {
            // Returns the first log in row order when several share this instance and activity.
            return Read<WorkflowInstanceActivityLog>().FirstOrDefault(l => l.WorkflowInstanceId == workflowInstanceId && l.ActivityId == activityId);
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, string collection, string itemId)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$collection", collection);
            // A null ItemId is sent as DBNull, which makes the parameter an SQL NULL. Read passes
            // null because it filters by collection only.
            command.Parameters.AddWithValue("$itemId", (object)itemId ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// The collection is typeof(T).Name without its namespace. Domain.Workflow is therefore
        /// stored as "Workflow", and two classes with the same short name share one collection.
        /// </summary>
        private List<T> Read<T>()
        {
            using var connection = Open();
            using var command = Command(connection, "SELECT Json FROM Document WHERE Collection = $collection", typeof(T).Name, null);
            using var reader = command.ExecuteReader();
            var documents = new List<T>();
            while (reader.Read())
            {
                documents.Add(BsonSerializer.Deserialize<T>(reader.GetString(0)));
            }
            return documents;
        }

        private bool Insert<T>(IEnumerable<T> entities) where T : IEntity
        {
            // An existing (collection, ItemId) breaks the primary key, and the SqliteException
            // makes Write return false.
            return Write(entities, "INSERT INTO Document (Collection, ItemId, Json) VALUES ($collection, $itemId, $json)");
        }

        private bool Replace<T>(T entity) where T : IEntity
        {
            // Zero rows updated, because no stored document has this ItemId, makes Write return
            // false.
            return Write(new[] { entity }, "UPDATE Document SET Json = $json WHERE Collection = $collection AND ItemId = $itemId");
        }

        /// <summary>
        /// All or nothing: a statement that fails or touches no row rolls back the whole batch.
        /// </summary>
        private bool Write<T>(IEnumerable<T> entities, string sql) where T : IEntity
        {
            // Returning before Commit disposes the transaction uncommitted, which rolls back the
            // rows already written. An empty batch commits nothing and returns true.
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            foreach (var entity in entities)
            {
                using var command = Command(connection, sql, typeof(T).Name, entity.ItemId);
                command.Transaction = transaction;
                // ToJson serializes the entity through its MongoDB.Bson class map. This is the
                // form Read deserializes.
                command.Parameters.AddWithValue("$json", entity.ToJson());
                try
                {
                    if (command.ExecuteNonQuery() != 1)
                    {
                        return false;
                    }
                }
                catch (SqliteException)
                {
                    return false;
                }
            }
            transaction.Commit();
            return true;
        }
    }
}
