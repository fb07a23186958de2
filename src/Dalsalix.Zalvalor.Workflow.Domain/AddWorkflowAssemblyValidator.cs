/*
 * Validates a WorkflowAssembly before it is added, using FluentValidation rules on four
 * properties. Each property chain uses StopOnFirstFailure, so the repository or file check runs
 * only after the value has passed the null and empty checks. Three of the checks query
 * IWorkflowRepository asynchronously. The entry-assembly check is synchronous and looks on disk
 * under a root directory read from app settings. The four chains are independent, so one assembly
 * can collect several error messages at once.
 */
using FluentValidation;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.IO;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class AddWorkflowAssemblyValidator : AbstractValidator<WorkflowAssembly>
    {
        private readonly IWorkflowRepository workflowRepository;

        public AddWorkflowAssemblyValidator(IWorkflowRepository workflowRepository)
        {
            this.workflowRepository = workflowRepository;

            // The assembly must belong to a workflow that already exists. This reuses the same
            // existence lookup as the instance validator.
            RuleFor(wfi => wfi.WorkflowId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow id require")
                                      .NotEmpty()
                                        .WithMessage("Workflow id require")
                                      .MustAsync(BeAnExistingWorkflowId)
                                        .WithMessage("Workflow id not found");

            // ItemId is the assembly's own id and must be new; the messages call it the assembly
            // name.
            RuleFor(wfi => wfi.ItemId).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Workflow assembly name require")
                                      .NotEmpty()
                                        .WithMessage("Workflow assembly name require")
                                      .MustAsync(NotBeAnExistingWorkflowAssembly)
                                        .WithMessage("Workflow assembly id already exists");

            RuleFor(wfi => wfi.PackageName).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Package name require")
                                      .NotEmpty()
                                        .WithMessage("Package name require")
                                      .MustAsync(NotBeAnExistingPackageName)
                                        .WithMessage("Package name already exists");

            // A plain Must is used here because the file check does not touch the repository.
            RuleFor(wfi => wfi.EntryAssemblyName).Cascade(CascadeMode.StopOnFirstFailure)
                                      .NotNull()
                                        .WithMessage("Entry assembly name require")
                                      .NotEmpty()
                                        .WithMessage("Entry assembly name require")
                                      .Must(BeAnExistingEntryAssemblyFile)
                                        .WithMessage("Entry assembly does not exist");
        }

        /// <summary>
        /// Builds the full entry-assembly path from the TemporaryAssemblyRootDirectory setting
        /// through GetEntryAssemblyPath, then reports whether a file exists there. The
        /// entryAssemblyName argument is not read; the path comes from the whole WorkflowAssembly.
        /// </summary>
        private bool BeAnExistingEntryAssemblyFile(WorkflowAssembly workflowAssembly, string entryAssemblyName)
        {
            var rootDependencyPath = ConfigurationManager.AppSettings["TemporaryAssemblyRootDirectory"];
            var entryAssemblyPath = workflowAssembly.GetEntryAssemblyPath(rootDependencyPath);
            return File.Exists(entryAssemblyPath);
        }

        /// <summary>
        /// Uniqueness is scoped to the assembly's WorkflowId, so the same package name under
        /// another workflow passes. WorkflowId is read from the instance even when the WorkflowId
        /// rule failed, because cascade stops only within a single rule chain.
        /// </summary>
        private async Task<bool> NotBeAnExistingPackageName(WorkflowAssembly workflowAssembly, string packageName, CancellationToken cancellationToken)
        {
            var packageNameExistsForCurrentWorkflow = await workflowRepository.PackageNameExistsForWorkflowAsync(workflowAssembly.WorkflowId, packageName);
            return !packageNameExistsForCurrentWorkflow;
        }

        /// <summary>
        /// Only the id is passed to the repository, so this check has no per-workflow scope, unlike
        /// the package-name check.
        /// </summary>
        private async Task<bool> NotBeAnExistingWorkflowAssembly(string workflowAssemblyId, CancellationToken cancellationToken)
        {
            var workflowAssemblyIdExists = await workflowRepository.WorkflowAssemblyIdExistsAsync(workflowAssemblyId);
            return !workflowAssemblyIdExists;
        }

        /// <summary>
        /// Passes when the repository reports a workflow item with this id.
        /// </summary>
        private async Task<bool> BeAnExistingWorkflowId(string workflowItemId, CancellationToken cancellationToken)
        {
            return await workflowRepository.WorkflowItemIdExistsAsync(workflowItemId);
        }
    }
}
