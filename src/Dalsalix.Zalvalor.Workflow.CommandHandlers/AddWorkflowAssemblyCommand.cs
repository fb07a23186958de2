/*
 * Carries the workflow and assembly identifiers, the entry assembly name and the package name for
 * an assembly upload, with the content supplied as a stream.
 */
using System.IO;

namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class AddWorkflowAssemblyCommand
    {
        public string WorkflowId { get; set; }
        public string WorkflowAssemblyId { get; set; }
        public string EntryAssemblyName { get; set; }
        public string PackageName { get; set; }
        public Stream AssemblyZipStream { get; set; }
    }
}
