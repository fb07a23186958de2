using System.IO;
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    /// <summary>
    /// Files of a plug-in package kept under root, then tenant, then package folder.
    /// </summary>
    public class WorkflowAssembly : IEntity
    {
        public string WorkflowId { get; set; }
        
        public string PackageName { get; set; }
        
        public string EntryAssemblyName { get; set; }

        /// <summary>
        /// For root "R", tenant "T", package "P" and entry "E.dll" this gives R/T/P/E.dll, joined with
        /// the platform's directory separator.
        /// </summary>
        public string GetEntryAssemblyPath(string assemblyRootDirectory)
        {
            return Path.Combine(assemblyRootDirectory, TenantId, PackageName, EntryAssemblyName);
        }

        public string GetAssemblyDirectory(string assemblyRootDirectory)
        {
            return Path.Combine(assemblyRootDirectory, TenantId, PackageName);
        }
    }
}
