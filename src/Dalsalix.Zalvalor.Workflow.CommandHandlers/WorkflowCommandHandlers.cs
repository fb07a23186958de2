/*
 * Workflow command handlers each validate a command, pass the work to a domain service, repository
 * or executor, and return a response that carries an error when a step reports failure. The add
 * and remove instance-security handlers run one service call per entry concurrently and compare
 * the number of successes with the number of entries. The assembly handler builds the assembly
 * record, extracts the uploaded zip into a directory derived from a configured root, then
 * validates and stores the record. The submit handler clones the current instance into a new one,
 * rewrites the current instance's security, then creates the new instance and copies its activity
 * logs, each step only when the one before it succeeded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    /// <summary>
    /// Applies role and user executors to one or more workflow instances in a single command.
    /// </summary>
    public class AddInstanceSecurityCommandHandler : ICommandHandler<AddInstanceSecurityCommand, CommandResponse>
    {
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;
        private readonly AddInstanceSecurityCommandValidator addInstanceSecurityCommandValidator;

        public AddInstanceSecurityCommandHandler(WorkflowInstenceDomainService workflowInstenceDomainService, AddInstanceSecurityCommandValidator addInstanceSecurityCommandValidator)
        {
            this.workflowInstenceDomainService = workflowInstenceDomainService;
            this.addInstanceSecurityCommandValidator = addInstanceSecurityCommandValidator;
        }

        public async Task<CommandResponse> HandleAsync(AddInstanceSecurityCommand command)
        {
            // Starts without errors and gains one only when at least one service call returns
            // false.
            CommandResponse commandResponse = new CommandResponse();
            var validationResult = await addInstanceSecurityCommandValidator.ValidateAsync(command);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // Select is lazy, so no call starts until Task.WhenAll enumerates the sequence; all
            // calls then run concurrently with no order between instances, and an exception from
            // any call is rethrown by the await.
            var setInstanceSecurityTasks = command.WorkflowInstanceSecurities.Select(security => workflowInstenceDomainService.AddInstanceSecurity(security.WorkflowInstanceId, security.RoleExecutors, security.UserExecutors));
            var instanceSecuritySetupStatus = await Task.WhenAll(setInstanceSecurityTasks);
            // Counts the true results and compares them with the entry count: for three entries
            // returning true, false, true, 2 does not equal 3 and the error is set. An empty list
            // gives 0 against 0 and succeeds.
            var allSecuritySet = instanceSecuritySetupStatus.Count(ss => ss).Equals(command.WorkflowInstanceSecurities.Count());
            if (!allSecuritySet)
            {
                // The error does not say which instance failed, and calls that succeeded are not
                // undone here.
                commandResponse.SetError("Instance Security", "Error adding one or more instance security");
            }

            return commandResponse;
        }
    }

    /// <summary>
    /// Registers an uploaded workflow assembly package for the current tenant and user.
    /// </summary>
    public class AddWorkflowAssemblyCommandHandler : ICommandHandler<AddWorkflowAssemblyCommand, CommandResponse>
    {
        private readonly WorkflowSecurityContext workflowSecurityContext;
        private readonly AddWorkflowAssemblyValidator addWorkflowAssemblyValidator;
        private readonly WorkflowAssemblyDomainService workflowAssemblyDomainService;

        public AddWorkflowAssemblyCommandHandler(WorkflowSecurityContext workflowSecurityContext, WorkflowAssemblyDomainService workflowAssemblyDomainService, AddWorkflowAssemblyValidator addWorkflowAssemblyValidator)
        {
            this.workflowSecurityContext = workflowSecurityContext;
            this.addWorkflowAssemblyValidator = addWorkflowAssemblyValidator;
            this.workflowAssemblyDomainService = workflowAssemblyDomainService;
        }

        public async Task<CommandResponse> HandleAsync(AddWorkflowAssemblyCommand command)
        {
            CommandResponse commandResponse = new CommandResponse();

            // Created and last-updated fields both come from the security context; the two
            // DateTime.UtcNow reads can differ slightly. A null package name becomes an empty
            // string before lowercasing.
            var workflowAssembly = new WorkflowAssembly
            {
                CreateDate = DateTime.UtcNow,
                CreatedBy = workflowSecurityContext.UserId,
                EntryAssemblyName = command.EntryAssemblyName,
                ItemId = command.WorkflowAssemblyId,
                LastUpdateDate = DateTime.UtcNow,
                LastUpdatedBy = workflowSecurityContext.UserId,
                PackageName = (command.PackageName ?? string.Empty).ToLower(),
                TenantId = workflowSecurityContext.TenantId,
                WorkflowId = command.WorkflowId
            };


            // Extraction runs before validation, so a package is already written to disk by the
            // time a validation error is returned.
            ExtractAssemblyPackage(command.AssemblyZipStream, workflowAssembly);

            var validationResult = await addWorkflowAssemblyValidator.ValidateAsync(workflowAssembly);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            var workflowAssemblyCreated = await workflowAssemblyDomainService.CreateWorkflowAssembly(workflowAssembly);
            if (!workflowAssemblyCreated)
            {
                commandResponse.SetError("Workflow Assembly", "Error creating workflow assembly");
            }
            return commandResponse;
        }

        /// <summary>
        /// Passes the TemporaryAssemblyRootDirectory app setting to GetAssemblyDirectory to get the
        /// target path, then unpacks the zip stream there.
        /// </summary>
        private static void ExtractAssemblyPackage(Stream assemblyZipStream, WorkflowAssembly workflowAssembly)
        {
            var tempDirectory = ConfigurationManager.AppSettings["TemporaryAssemblyRootDirectory"];
            var assemblyDirectory = workflowAssembly.GetAssemblyDirectory(tempDirectory);
            ZipArchiveService.ExtractZipArchiveStreamTo(assemblyZipStream, assemblyDirectory);
        }
    }

    /// <summary>
    /// Mirror of the add handler; it removes role and user executors from each listed instance.
    /// </summary>
    public class RemoveInstanceSecurityCommandHandler : ICommandHandler<RemoveInstanceSecurityCommand, CommandResponse>
    {
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;
        private readonly RemoveInstanceSecurityCommandValidator removeInstanceSecurityCommandValidator;

        public RemoveInstanceSecurityCommandHandler(WorkflowInstenceDomainService workflowInstenceDomainService, RemoveInstanceSecurityCommandValidator removeInstanceSecurityCommandValidator)
        {
            this.workflowInstenceDomainService = workflowInstenceDomainService;
            this.removeInstanceSecurityCommandValidator = removeInstanceSecurityCommandValidator;
        }

        public async Task<CommandResponse> HandleAsync(RemoveInstanceSecurityCommand command)
        {
            CommandResponse commandResponse = new CommandResponse();
            var validationResult = await removeInstanceSecurityCommandValidator.ValidateAsync(command);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // Uses the same concurrent pattern: every removal starts together, and the step
            // succeeds only when the true count equals the entry count.
            var setInstanceSecurityTasks = command.WorkflowInstanceSecurities.Select(security => workflowInstenceDomainService.RemoveInstanceSecurity(security.WorkflowInstanceId, security.RoleExecutors, security.UserExecutors));
            var instanceSecuritySetupStatus = await Task.WhenAll(setInstanceSecurityTasks);
            var allSecuritySet = instanceSecuritySetupStatus.Count(ss => ss).Equals(command.WorkflowInstanceSecurities.Count());
            if (!allSecuritySet)
            {
                commandResponse.SetError("Instance Security", "Error removing one or more instance security");
            }

            return commandResponse;
        }
    }

    /// <summary>
    /// Hands a workflow instance on by creating a new instance from the current one and copying its
    /// activity history.
    /// </summary>
    public class SubmitWorkflowInstenceCommandHandler : ICommandHandler<SubmitWorkflowInstenceCommand, SubmitWorkflowInstenceCommandResponse>
    {
        private readonly IWorkflowRepository workflowRepository;
        private readonly PermissionInterprator permissionInterprator;
        private readonly WorkflowInstenceDomainService workflowInstenceDomainService;
        private readonly WorkflowInstenceActivityLogService workflowInstenceActivityLogService;
        private readonly SubmitWorkflowInstenceCommandValidator submitWorkflowInstenceCommandValidator;

        public SubmitWorkflowInstenceCommandHandler(IWorkflowRepository workflowRepository,
            PermissionInterprator permissionInterprator,
            WorkflowInstenceDomainService workflowInstenceDomainService,
            WorkflowInstenceActivityLogService workflowInstenceActivityLogService,
            SubmitWorkflowInstenceCommandValidator submitWorkflowInstenceCommandValidator)
        {
            this.workflowRepository = workflowRepository;
            this.permissionInterprator = permissionInterprator;
            this.workflowInstenceDomainService = workflowInstenceDomainService;
            this.submitWorkflowInstenceCommandValidator = submitWorkflowInstenceCommandValidator;
            this.workflowInstenceActivityLogService = workflowInstenceActivityLogService;
        }

        public async Task<SubmitWorkflowInstenceCommandResponse> HandleAsync(SubmitWorkflowInstenceCommand command)
        {
            var validationResult = await submitWorkflowInstenceCommandValidator.ValidateAsync(command);
            if (!validationResult.IsValid)
            {
                // Unlike the other handlers, invalid input throws
                // FluentValidation.ValidationException rather than returning a response, so
                // callers must catch it.
                throw new FluentValidation.ValidationException(validationResult.Errors);
            }

            var currentWorkflowInstance = await workflowInstenceDomainService.GetWorkflowInstance(command.CurrentWorkflowInstanceId);
            // The copy keeps the current WorkflowId, state, audit fields and delete, update and
            // write rights, and takes only its ItemId from the command. Read and execute rights
            // are set further down.
            var newWorkflowInstance = new WorkflowInstence
            {
                ItemId = command.NewWorkflowInstanceId,
                WorkflowId = currentWorkflowInstance.WorkflowId,
                ActivityType = currentWorkflowInstance.ActivityType,
                CreateDate = currentWorkflowInstance.CreateDate,
                CreatedBy = currentWorkflowInstance.CreatedBy,
                CurrentActivityId = currentWorkflowInstance.CurrentActivityId,
                CurrentState = currentWorkflowInstance.CurrentState,
                Language = currentWorkflowInstance.Language,
                LastUpdateDate = currentWorkflowInstance.LastUpdateDate,
                LastUpdatedBy = currentWorkflowInstance.LastUpdatedBy,
                Tags = currentWorkflowInstance.Tags,
                TenantId = currentWorkflowInstance.TenantId,
                RolesAllowedToDelete = currentWorkflowInstance.RolesAllowedToDelete,
                RolesAllowedToUpdate = currentWorkflowInstance.RolesAllowedToUpdate,
                RolesAllowedToWrite = currentWorkflowInstance.RolesAllowedToWrite,
                IdsAllowedToDelete = currentWorkflowInstance.IdsAllowedToDelete,
                IdsAllowedToUpdate = currentWorkflowInstance.IdsAllowedToUpdate,
                IdsAllowedToWrite = currentWorkflowInstance.IdsAllowedToWrite,
            };

            // Empties both execute lists on the current instance before its security is saved.
            currentWorkflowInstance.RolesAllowedToExecute = new string[0];
            currentWorkflowInstance.UserIdsRequireToExecute = new string[0];

            var permission = await workflowRepository.GetWorkflowInstancePermissionAsync(currentWorkflowInstance.WorkflowId);
            // Read roles come from the command when given; otherwise they are derived from the
            // workflow's permission record. Read ids are the union of the existing ids and the
            // command's ids, so duplicates collapse.
            currentWorkflowInstance.RolesAllowedToRead = command.RolesAllowedToRead ?? permissionInterprator.InterprateRoles(permission);
            currentWorkflowInstance.IdsAllowedToRead = currentWorkflowInstance.IdsAllowedToRead.Union(command.IdsAllowedToRead ?? new string[0]).ToArray();
            // This update is saved before the new instance exists, and it stays in place if a
            // later step fails.
            var currentInstanceSecurityUpdated = await workflowRepository.UpdateWorkflowInstenceSecurityAsync(currentWorkflowInstance);

            // The new instance gets only the command's read lists, with empty arrays standing in
            // for null. Execute lists are copied from the command exactly as given.
            newWorkflowInstance.IdsAllowedToRead = command.IdsAllowedToRead ?? new string[0];
            newWorkflowInstance.RolesAllowedToRead = command.RolesAllowedToRead ?? new string[0];
            newWorkflowInstance.RolesAllowedToExecute = command.RolesAllowedToExecute;
            newWorkflowInstance.UserIdsRequireToExecute = command.UserIdsRequireToExecute;
            // Only the first entry of the current context is considered. If its value is an
            // EntityDataContext, a fresh one keyed and identified by NewWorkflowId is added; every
            // other entry is dropped. An empty context yields a default pair with a null Value, so
            // nothing is added.
            newWorkflowInstance.DataContext = new List<KeyValuePair<string, object>>();
            var existingDataContext = currentWorkflowInstance.DataContext.FirstOrDefault().Value as EntityDataContext;
            if (existingDataContext != null)
            {
                newWorkflowInstance.DataContext.Add(new KeyValuePair<string, object>(command.NewWorkflowId, new EntityDataContext()
                {
                    ItemId = command.NewWorkflowId,
                    EntityName = existingDataContext.EntityName,
                    Language = existingDataContext.Language,
                    Tags = existingDataContext.Tags
                }));
            }


            // Nothing further is done once a step fails, and the response then carries an error.
            var newWorkflowInstanceCreated = currentInstanceSecurityUpdated && await workflowRepository.CreateWorkflowInstenceAsync(newWorkflowInstance);
            // The short-circuiting && ensures logs are copied only after the new instance was
            // created.
            var instanceActivitiesCopied = newWorkflowInstanceCreated && await CopyWorkflowInstanceActivityLogs(command);
            // Both workflow ids are returned even when an error is set.
            var commandResponse = new SubmitWorkflowInstenceCommandResponse()
            {
                NewWorkflowId = command.NewWorkflowId,
                CurrentWorkflowId = currentWorkflowInstance.WorkflowId
            };
            if (!instanceActivitiesCopied)
            {
                commandResponse.SetError("Workflow Instance", "Error submitting workflow instance");
            }
            return commandResponse;
        }

        /// <summary>
        /// Fetches the current instance's logs and saves each one again as a new record for the new
        /// instance, changing the fetched objects in place. Create results are not inspected, so
        /// this returns true unless an exception propagates.
        /// </summary>
        private async Task<bool> CopyWorkflowInstanceActivityLogs(SubmitWorkflowInstenceCommand command)
        {
            var workflowInstanceActivityLogs = workflowInstenceActivityLogService.GetWorkflowInstanceLogsByInstanceId(command.CurrentWorkflowInstanceId);
            foreach (var workflowInstanceActivityLog in workflowInstanceActivityLogs)
            {
                // The fresh id keeps the copy from reusing the original log's id.
                workflowInstanceActivityLog.ItemId = Guid.NewGuid().ToString();
                workflowInstanceActivityLog.WorkflowInstanceId = command.NewWorkflowInstanceId;
                // Rewrites the log's context in the same way as the instance's: only an
                // EntityDataContext in the first entry survives, re-keyed to NewWorkflowId.
                var existingDataContext = workflowInstanceActivityLog.DataContext.FirstOrDefault().Value as EntityDataContext;
                workflowInstanceActivityLog.DataContext = new List<KeyValuePair<string, object>>();
                if (existingDataContext != null)
                {
                    workflowInstanceActivityLog.DataContext.Add(new KeyValuePair<string, object>(command.NewWorkflowId, new EntityDataContext()
                    {
                        ItemId = command.NewWorkflowId,
                        EntityName = existingDataContext.EntityName,
                        Language = existingDataContext.Language,
                        Tags = existingDataContext.Tags
                    }));
                }
                // Logs are saved one at a time, in the order they were fetched.
                await workflowInstenceActivityLogService.CreateWorkflowInstenceActivityLog(workflowInstanceActivityLog);
            }
            return true;
        }
    }

    /// <summary>
    /// Re-executes a workflow instance from a given activity using the request payload, connections
    /// and entities.
    /// </summary>
    public class ReRunWorkflowInstanceCommandHandler : ICommandHandler<ReRunWorkflowInstanceCommand, CommandResponse>
    {
        private readonly WorkflowReExecutorFactory workflowExecutorFactory;
        private readonly ReExecuteWorkflowCommnndValidator reExecuteWorkflowCommnndValidator;

        public ReRunWorkflowInstanceCommandHandler(WorkflowReExecutorFactory workflowExecutorFactory, ReExecuteWorkflowCommnndValidator reExecuteWorkflowCommnndValidator)
        {
            this.workflowExecutorFactory = workflowExecutorFactory;
            this.reExecuteWorkflowCommnndValidator = reExecuteWorkflowCommnndValidator;
        }

        public async Task<CommandResponse> HandleAsync(ReRunWorkflowInstanceCommand command)
        {
            var commandResponse = new CommandResponse();
            // Validation runs on this mapped command, not on the incoming one, so any new field
            // must be mapped here to be validated and executed.
            var executeWorkflowCommand = new ReExecuteWorkflowCommnnd()
            {
                RequestPayload = command.RequestPayload,
                WorkflowInstenceId = command.WorkflowInstanceId,
                Connections = command.Connections,
                Entities = command.Entities,
                ActivityId = command.ActivityId,
                PreExecute = command.PreExecute
            };
            var validationResult = await reExecuteWorkflowCommnndValidator.ValidateAsync(executeWorkflowCommand);
            if (!validationResult.IsValid)
            {
                return new CommandResponse(validationResult);
            }

            // The factory builds an executor for the mapped command. An invalid execution result
            // is turned into a response carrying its errors; a successful run returns the empty
            // response.
            var workflowExecutor = await workflowExecutorFactory.CreateWorkflowExecutor(executeWorkflowCommand);
            var executionResult = await workflowExecutor.ReExecute();
            if (!executionResult.IsValid)
            {
                return new CommandResponse(executionResult);
            }
            return commandResponse;
        }
    }
}
