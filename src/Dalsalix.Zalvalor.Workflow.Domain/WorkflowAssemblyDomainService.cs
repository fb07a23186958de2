/*
 * Installs a workflow's assembly package. It first checks that the computed paths stay inside the
 * tenant's folders, then drops any earlier registration under ItemId and copies files from the
 * temporary extraction folder into the assembly cache. It then registers the entry assembly and
 * saves the WorkflowAssembly record. A failure at either of these last two steps undoes what came
 * before and returns false; on success only the temporary folder is removed.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public class WorkflowAssemblyDomainService
    {
        private readonly IAssemblyRepository assemblyRepository;
        private readonly IWorkflowRepository workflowRepository;

        public WorkflowAssemblyDomainService(IWorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository)
        {
            this.assemblyRepository = assemblyRepository;
            this.workflowRepository = workflowRepository;
        }

        public async Task<bool> CreateWorkflowAssembly(WorkflowAssembly workflowAssembly)
        {
            // Both roots are read from app settings on every call. A missing key gives null, and
            // Path.Combine then throws ArgumentNullException.
            var assemblyRootDirectory = ConfigurationManager.AppSettings["AssemblyRootDirectory"];
            var temporaryAssemblyRootDirectory = ConfigurationManager.AppSettings["TemporaryAssemblyRootDirectory"];
            var assembliesDirectory = workflowAssembly.GetAssemblyDirectory(assemblyRootDirectory);
            var temporaryAssembliesDirectory = workflowAssembly.GetAssemblyDirectory(temporaryAssemblyRootDirectory);
            var entryAssemblyFilePath = workflowAssembly.GetEntryAssemblyPath(assemblyRootDirectory);
            var tenantDirectory = Path.Combine(assemblyRootDirectory, workflowAssembly.TenantId);
            var temporaryTenantDirectory = Path.Combine(temporaryAssemblyRootDirectory, workflowAssembly.TenantId);

            // Rejects PackageName or EntryAssemblyName values that resolve outside their parent
            // folder, such as "..\x" or an absolute path, before anything on disk is touched.
            if (!IsWithinDirectory(assembliesDirectory, tenantDirectory)
                || !IsWithinDirectory(temporaryAssembliesDirectory, temporaryTenantDirectory)
                || !IsWithinDirectory(entryAssemblyFilePath, assembliesDirectory))
                return false;

            // Any earlier registration for this ItemId is dropped before the files are copied over
            // and registered again.
            assemblyRepository.UnregisterAssembly(workflowAssembly.ItemId);
            ZipArchiveService.CopyToAssemblyCache(temporaryAssembliesDirectory, assembliesDirectory);

            var assemblyRegistered = assemblyRepository.RegisterAssembly(workflowAssembly.ItemId, entryAssemblyFilePath);
            if (!assemblyRegistered)
            {
                ZipArchiveService.RemoveExtractedZipArchive(assembliesDirectory);
                ZipArchiveService.RemoveExtractedZipArchive(temporaryAssembliesDirectory);
                return false;
            }

            var workflowAssemblySaved = await workflowRepository.CreateWorkflowAssemblyAsync(workflowAssembly);
            // If the record can't be saved, the assembly is unregistered and its files removed.
            if (!workflowAssemblySaved)
            {
                assemblyRepository.UnregisterAssembly(workflowAssembly.ItemId);
                ZipArchiveService.RemoveExtractedZipArchive(assembliesDirectory);
                ZipArchiveService.RemoveExtractedZipArchive(temporaryAssembliesDirectory);
                return false;
            }
            ZipArchiveService.RemoveExtractedZipArchive(temporaryAssembliesDirectory);
            return true;
        }

        /// <summary>
        /// The separator appended to the directory stops sibling folders from matching. For
        /// directory /r/T, path /r/T/P passes and /r/T2/P fails; /r/T itself also fails, because
        /// the path must lie strictly beneath the directory. The comparison ignores case.
        /// </summary>
        private static bool IsWithinDirectory(string path, string directory)
        {
            var basePath = Path.GetFullPath(directory + Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
