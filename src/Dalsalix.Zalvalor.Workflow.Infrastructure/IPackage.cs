/*
 * Lets a module register its services in a SimpleInjector container.
 */
using SimpleInjector;

namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public interface IPackage
    {
        void RegisterServices(Container container);
    }
}
