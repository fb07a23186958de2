/*
 * Writes a workflow activity's entities to the platform data service, ties each new record to the
 * workflow instance, and can undo its field changes. Invoke first inserts or updates every entity,
 * then stores any explicit connections, and only when both pass marks the workflow state as
 * Success; the first failing call ends the run as a single-error validation result. The shared
 * DataContext list decides the path: a stored EntityDataContext with the entity's name means the
 * record exists and is merged and updated, otherwise it is inserted with a fresh ItemId and
 * connected. Revoke finds records through the same connection lookup and sets the input's fields
 * to null.
 */
using FluentValidation.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalsalix.AppSuite.PDS.Commands;
using Dalsalix.AppSuite.PDS.DataStructures;
using Dalsalix.AppSuite.PDS.Queries;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    /// <summary>
    /// Declares StateBase itself as this action's state class type.
    /// </summary>
    [AllowedStateClassType(typeof(StateBase))]
    public class PdsActivityAction : IActivityAction
    {
        /// <summary>
        /// Shared by every call below; built with a NullSecurityContextProvider, and each request
        /// passes the OauthBearerToken from the context's WorkflowSecurityContext explicitly.
        /// </summary>
        private readonly IPlatformDataServiceClient platformDataServiceClient;

        public PdsActivityAction()
        {
            this.platformDataServiceClient = new PlatformDataServiceClient(new NullSecurityContextProvider());
        }

        /// <summary>
        /// Writes done before a failing step are not rolled back here, since Invoke does not call
        /// Revoke. The workflow's allowed states must include a state whose Value is SUCCESS, or
        /// the final SetWorkflowState throws NotSupportedException.
        /// </summary>
        public async Task<ValidationResult> Invoke(WorkflowExecutionContext workflowExecutionContext)
        {
            // Count() enumerates the sequence; null or empty fails on "Activity Payload" before
            // any service call.
            if (workflowExecutionContext.Entities == null || workflowExecutionContext.Entities.Count().Equals(0))
            {
                return ValidationResults.Create("Activity Payload", "Activity entities require");
            }

            ValidationResult currentValidationResult;

            // 1. insert or update entities
            currentValidationResult = await this.HandleInsertOrUpdate(workflowExecutionContext);
            if (!currentValidationResult.IsValid)
            {
                return currentValidationResult;
            }

            // 2. save connections if there are any
            currentValidationResult = await this.SaveConnectionsIfThereAreAnyInTheRequest(workflowExecutionContext);
            if (!currentValidationResult.IsValid)
            {
                return currentValidationResult;
            }

            workflowExecutionContext.WorkflowState.SetWorkflowState(StateBase.Success);

            // A ValidationResult with no failures reports IsValid true, which is what the step
            // checks above rely on.
            return await ValidationResults.CreateEmpty();
        }
        
        /// <summary>
        /// Handles entities one at a time in input order and returns at the first failure, so
        /// earlier entities stay written and later ones are never sent.
        /// </summary>
        private async Task<ValidationResult> HandleInsertOrUpdate(WorkflowExecutionContext workflowExecutionContext)
        {
            foreach (Entity entity in workflowExecutionContext.Entities)
            {
                // Rebuilt for each entity because an insert appends a new context: if the list
                // holds two entities named Order, the first is inserted and the second finds that
                // context and takes the update path.
                IEnumerable<EntityDataContext> entityDataContexts = workflowExecutionContext.DataContext
                                                                                            .Select(dc => dc.Value)
                                                                                            .Where(dc => dc is EntityDataContext)
                                                                                            .Cast<EntityDataContext>();

                // Names match case-insensitively, and SingleOrDefault throws
                // InvalidOperationException if two contexts match, such as Order and order.
                EntityDataContext currentEntityDataContext = entityDataContexts.SingleOrDefault(edc => edc.EntityName.Equals(entity.EntityName, StringComparison.InvariantCultureIgnoreCase));

                if (currentEntityDataContext == null)
                {
                    // Also adds the new context to DataContext, so a later run of this step
                    // updates the record instead of inserting it again; a failed insert or connect
                    // takes it out again.
                    EntityDataContext entityDataContext =  this.AddEntityRequiredProperties(workflowExecutionContext, entity, out string modifiedWithEntityRequiredProperties);
                    
                    // insert it and connect it
                    InsertCommand insertCommand = new InsertCommand
                    {
                        EntityName = entity.EntityName,
                        JsonString = modifiedWithEntityRequiredProperties
                    };
                    
                    var insertResponse = await this.platformDataServiceClient.Insert(insertCommand, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);
                    // A call counts as successful only when HTTP is 200 OK and the service
                    // StatusCode is 0; a 200 with StatusCode 1 is a failure. Only the first error
                    // message is reported.
                    bool insertSucceseed = insertResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && insertResponse.StatusCode.Equals(0);
                    if (!insertSucceseed)
                    {
                        // Removal compares by reference, so only the context added for this entity
                        // is dropped and a later run takes the insert path again.
                        workflowExecutionContext.DataContext.RemoveAll(dc => dc.Value == entityDataContext);
                        return ValidationResults.Create("Entities", insertResponse.ErrorMessages.First());
                    }

                    // Links the new record as child, using the ItemId generated in
                    // AddEntityRequiredProperties, to the workflow item as parent under the name
                    // WorkflowInstence; the update and revoke lookups filter on these same values,
                    // so they must stay in step. The link gets its own new Guid.
                    var connectCommand = new ConnectCommand
                    {
                        ChildEntityID = entityDataContext.ItemId,
                        ChildEntityName = entity.EntityName,
                        EmbededInfo = new string[] { },
                        ItemId = Guid.NewGuid().ToString(),
                        ParentEntityID = workflowExecutionContext.WorkflowItemId,
                        ParentEntityName = "WorkflowInstence",
                        Tags = new string[] { "Debug" },
                        TenantId = workflowExecutionContext.WorkflowSecurityContext.TenantId
                    };

                    var connectResponse = await this.platformDataServiceClient.Connect(connectCommand, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);

                    bool connected = connectResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && connectResponse.StatusCode.Equals(0);

                    if (!connected)
                    {
                        // The inserted record itself is not deleted; without the context, a later
                        // run inserts the entity again under a new ItemId.
                        workflowExecutionContext.DataContext.RemoveAll(dc => dc.Value == entityDataContext);
                        return ValidationResults.Create("Connectiing to entities", connectResponse.ErrorMessages.First());
                    }
                }
                else
                {
                    // get existing entity
                    
                    var getConnectionsQuery = new GetConnectionsQuery
                    {
                        EntityName = "Connection",
                        DataFilters = new DataFilter[] {
                            new DataFilter { PropertyName = "ParentEntityID", Value = workflowExecutionContext.WorkflowItemId },
                            new DataFilter { PropertyName = "ParentEntityName", Value = "WorkflowInstence" },
                            new DataFilter { PropertyName = "ChildEntityName", Value = entity.EntityName },
                            new DataFilter { PropertyName = "ChildEntityID", Value = currentEntityDataContext.ItemId }
                        },
                        ExpandParent = false,
                        ExpandChild = true,
                        OnlyCount = false,
                        IncludeConnection = false
                    };

                    // Looks up the link created on insert, filtering on the workflow item as
                    // parent and the context's ItemId as child; ExpandChild makes the response
                    // carry the stored record under Results[0].Child. Failure here is judged by
                    // HTTP status and ExternalError, not StatusCode.
                    var getConnectionResponse = await this.platformDataServiceClient.GetConnections(getConnectionsQuery, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);
                    if (getConnectionResponse.HttpStatusCode != System.Net.HttpStatusCode.OK || !string.IsNullOrWhiteSpace(getConnectionResponse.ExternalError))
                    {
                        return ValidationResults.Create("Error in getting connection", getConnectionResponse.ExternalError);
                    }

                    // apply changes

                    string changes = ApplyUpdates(entity.JsonString, getConnectionResponse.Response);

                    // Sends the whole merged record, not just the changed fields.
                    var updateCommand = new UpdateCommand
                    {
                        EntityName = entity.EntityName,
                        JsonString = changes
                    };

                    var updateResponse = await this.platformDataServiceClient.Update(updateCommand, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);

                    bool updateSucceseed = updateResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && updateResponse.StatusCode.Equals(0);
                    if (!updateSucceseed)
                    {
                        return ValidationResults.Create("Entities", updateResponse.ErrorMessages.First());
                    }
                }
            }

            return await ValidationResults.CreateEmpty();
        }

        /// <summary>
        /// Null or empty Connections succeed without any call. Otherwise each link is sent in order
        /// and the first failure stops the loop, leaving earlier links stored.
        /// </summary>
        private async Task<ValidationResult> SaveConnectionsIfThereAreAnyInTheRequest(WorkflowExecutionContext workflowExecutionContext)
        {
            if (workflowExecutionContext.Connections != null && workflowExecutionContext.Connections.Any())
            {
                // Lazy projection: each command is built as the loop reaches it. TenantId always
                // comes from the security context, never from the Connection; a null EmbededInfo
                // becomes an empty array, while Tags pass through unchanged.
                var connections = workflowExecutionContext.Connections.Select(c => new ConnectCommand
                {
                    ChildEntityID = c.ChildEntityID,
                    ChildEntityName = c.ChildEntityName,
                    EmbededInfo = c.EmbededInfo == null ? new string[] { } : c.EmbededInfo,
                    ItemId = c.ItemId,
                    ParentEntityID = c.ParentEntityID,
                    ParentEntityName = c.ParentEntityName,
                    Tags = c.Tags,
                    TenantId = workflowExecutionContext.WorkflowSecurityContext.TenantId
                });

                foreach (var connection in connections)
                {
                    var connectResponse = await this.platformDataServiceClient.Connect(connection, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);
                    bool connectSucceseed = connectResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && connectResponse.StatusCode.Equals(0);
                    if (!connectSucceseed)
                    {
                        return ValidationResults.Create("Connections", connectResponse.ErrorMessages.First());
                    }
                }
            }

            return await ValidationResults.CreateEmpty();
        }

        /// <summary>
        /// Parses the entity JSON, which must be a JSON object, creates a context with a new Guid
        /// ItemId, Tags ["Debug"] and the caller's language, and stamps ItemId and Language onto
        /// the JSON, replacing any input values. Example: {"Name":"A"} becomes
        /// {"Name":"A","Tags":["Debug"],"ItemId":&lt;new guid&gt;,"Language":&lt;caller's
        /// language&gt;}. The context is also added to DataContext under its ItemId.
        /// </summary>
        private EntityDataContext AddEntityRequiredProperties(WorkflowExecutionContext workflowExecutionContext,
                                                              Entity currentEntity,
                                                              out string modifiedWithEntityRequiredProperties)
        {
            string language = workflowExecutionContext.WorkflowSecurityContext.Language;
            JObject entity = JObject.Parse(currentEntity.JsonString);

            var entityDataContext = new EntityDataContext
            {
                EntityName = currentEntity.EntityName,
                ItemId = Guid.NewGuid().ToString(),
                Tags = new[] { "Debug" },
                Language = language
            };

            // Input tags are kept unless Tags is missing or has no child tokens, such as [].
            if (entity["Tags"] == null || !entity["Tags"].Any())
            {
                entity["Tags"] = JToken.FromObject(entityDataContext.Tags);
            }

            entity["ItemId"] = entityDataContext.ItemId;
            entity["Language"] = entityDataContext.Language;
            modifiedWithEntityRequiredProperties = JsonConvert.SerializeObject(entity);
            workflowExecutionContext.DataContext.Add(new KeyValuePair<string, object>(entityDataContext.ItemId, entityDataContext));
            return entityDataContext;
        }

        /// <summary>
        /// Merges the input over the stored record: each top-level input property replaces the
        /// stored one, others keep their stored values, and nested objects are replaced whole
        /// rather than merged. Example: stored {"ItemId":"x","Name":"A","Qty":1} with input
        /// {"Qty":2} gives {"ItemId":"x","Name":"A","Qty":2}. Only the first result is used, and
        /// the response must contain at least one.
        /// </summary>
        private static string ApplyUpdates(string inputEntityJson, string existingEntityJson)
        {
            var original = JObject.Parse(existingEntityJson);
            var modifiedProperties = JObject.Parse(inputEntityJson);
            var props = modifiedProperties.Properties();
            JToken oldObjectInstence = original["Results"][0]["Child"];

            foreach (var prop in props)
            {
                oldObjectInstence[prop.Name] = prop.Value;
            }

            return JsonConvert.SerializeObject(oldObjectInstence);
        }

        /// <summary>
        /// Same walk as ApplyUpdates, but each property named in the input is set to JSON null
        /// rather than removed or restored: stored {"Name":"A","Qty":2} with input {"Qty":2} gives
        /// {"Name":"A","Qty":null}. Properties the stored record lacks are added as null.
        /// </summary>
        private static string ApplyRevoke(string inputEntityJson, string existingEntityJson)
        {
            var original = JObject.Parse(existingEntityJson);
            var modifiedProperties = JObject.Parse(inputEntityJson);
            var props = modifiedProperties.Properties();
            JToken oldObjectInstence = original["Results"][0]["Child"];

            foreach (var prop in props)
            {
                oldObjectInstence[prop.Name] = null;
            }

            return JsonConvert.SerializeObject(oldObjectInstence);
        }

        /// <summary>
        /// Reverts field values only: the record and its link to the workflow item stay, and
        /// DataContext is left as is. Returns false at the first failed lookup or update, with
        /// earlier entities already reverted, and true once every entity is reverted or skipped.
        /// </summary>
        public virtual async Task<bool> Revoke(WorkflowExecutionContext workflowExecutionContext)
        {
            foreach (Entity entity in workflowExecutionContext.Entities)
            {
                IEnumerable<EntityDataContext> entityDataContexts = workflowExecutionContext.DataContext
                                                                                            .Select(dc => dc.Value)
                                                                                            .Where(dc => dc is EntityDataContext)
                                                                                            .Cast<EntityDataContext>();

                // An entity without a context was never stored, so there is nothing to revert.
                EntityDataContext currentEntityDataContext = entityDataContexts.SingleOrDefault(edc => edc.EntityName.Equals(entity.EntityName, StringComparison.InvariantCultureIgnoreCase));
                if (currentEntityDataContext == null)
                {
                    continue;
                }


                var getConnectionsQuery = new GetConnectionsQuery
                {
                    EntityName = "Connection",
                    DataFilters = new DataFilter[] {
                            new DataFilter { PropertyName = "ParentEntityID", Value = workflowExecutionContext.WorkflowItemId },
                            new DataFilter { PropertyName = "ParentEntityName", Value = "WorkflowInstence" },
                            new DataFilter { PropertyName = "ChildEntityName", Value = entity.EntityName },
                            new DataFilter { PropertyName = "ChildEntityID", Value = currentEntityDataContext.ItemId }
                        },
                    ExpandParent = false,
                    ExpandChild = true,
                    OnlyCount = false,
                    IncludeConnection = false
                };

                var getConnectionResponse = await this.platformDataServiceClient.GetConnections(getConnectionsQuery, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);
                // Lookup failure is judged by HTTP status and ExternalError, as on the update
                // path.
                if (getConnectionResponse.HttpStatusCode != System.Net.HttpStatusCode.OK || !string.IsNullOrWhiteSpace(getConnectionResponse.ExternalError))
                {
                    return false;
                }

                string changes = ApplyRevoke(entity.JsonString, getConnectionResponse.Response);

                var updateCommand = new UpdateCommand
                {
                    EntityName = entity.EntityName,
                    JsonString = changes
                };

                var updateResponse = await this.platformDataServiceClient.Update(updateCommand, workflowExecutionContext.WorkflowSecurityContext.OauthBearerToken);

                // Same success rule as Invoke: HTTP 200 and StatusCode 0.
                bool updateSucceseed = updateResponse.HttpStatusCode == System.Net.HttpStatusCode.OK && updateResponse.StatusCode.Equals(0);
                if (!updateSucceseed)
                {
                    return false;
                }

            }

            return true;
        }
    }
}
