/*
 * Wires the workflow service into a SimpleInjector container. One WorkflowRepository, built from
 * the "Workflow" connection string, is registered both as itself and as IWorkflowRepository. The
 * assembly repository is a singleton. The domain services, factories, every concrete validator and
 * every command handler are scoped. Handlers are found by scanning the command handler assembly,
 * so a new handler there needs no line here.
 */
using System.Configuration;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Repository;
using FluentValidation;
using SimpleInjector;

namespace Dalsalix.Zalvalor.Workflow.WebService
{
    /// <summary>
    /// Registers the repositories, domain services, validators, factories and command handlers.
    /// </summary>
    public class WorkflowPackage : IPackage
    {
        public void RegisterServices(Container container)
        {
            // A missing "Workflow" connection string makes the indexer return null, so this line
            // throws before anything is registered.
            var workflowRepository = new WorkflowRepository(ConfigurationManager.ConnectionStrings["Workflow"].ConnectionString);
            container.RegisterInstance(workflowRepository);
            // Both registrations hand out the same instance, so the concrete type and the
            // interface resolve to one object.
            container.RegisterInstance<IWorkflowRepository>(workflowRepository);
            container.RegisterSingleton<IAssemblyRepository, AssemblyRepository>();

            var domainServicesAndFactories = new[]
            {
                typeof(WorkflowDomainService), typeof(ActivityDomainService), typeof(ActivityActionDomainService),
                typeof(ActivityTransitionDomainService), typeof(WorkflowAssemblyDomainService), typeof(WorkflowInstenceDomainService),
                typeof(WorkflowInstenceActivityLogService), typeof(PermissionInterprator), typeof(WorkflowExecutorFactory), typeof(WorkflowReExecutorFactory)
            };
            // Scans the public types of both assemblies. Each non-abstract IValidator
            // implementation is registered under its own concrete type.
            var validators = typeof(WorkflowDomainService).Assembly.GetExportedTypes()
                .Concat(typeof(CreateWorkflowSchemaCommandHandler).Assembly.GetExportedTypes())
                .Where(type => typeof(IValidator).IsAssignableFrom(type) && !type.IsAbstract);
            foreach (var type in domainServicesAndFactories.Concat(validators))
            {
                container.Register(type, type, Lifestyle.Scoped);
            }

            // SimpleInjector registers every non-generic concrete type in that assembly that
            // closes ICommandHandler<,>.
            container.Register(typeof(ICommandHandler<,>), typeof(CreateWorkflowSchemaCommandHandler).Assembly, Lifestyle.Scoped);
        }
    }
}
