/*
 * Supplies the type mappings a container reads through GetTypesToRegister, binding the workflow
 * client contract to its HTTP-based implementation.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Workflow.ClientService.Contracts;
using Dalsalix.Zalvalor.Infrastructure.Interception;

namespace Dalsalix.Zalvalor.Workflow.ClientService
{
    public class DependencyRegistrar : IDependencyMapping
    {
        private readonly IList<TypeMap> _dependencyMaps;

        public DependencyRegistrar()
        {
            _dependencyMaps = new List<TypeMap>
            {
                new TypeMap(typeof(IWorkflowClientService), typeof(WorkflowClientService), ObjectLifeStyle.PerThread)
            };
        }

        public IList<TypeMap> GetTypesToRegister()
        {
            // Returns the same list built in the constructor on every call, so any change a caller
            // makes to it persists.
            return _dependencyMaps;
        }
    }
}
