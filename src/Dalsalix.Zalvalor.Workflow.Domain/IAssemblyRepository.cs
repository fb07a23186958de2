/*
 * Declares the contract for registering, verifying and removing workflow assemblies. It also
 * covers resolving types, states and action instances by class name within a given set of assembly
 * ids. The re-execution code uses it to turn ordered action class names into action objects it can
 * run.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public interface IAssemblyRepository : IDisposable
    {
        bool RegisterAssembly(string assemblyId, string entryAssemblyFilePath);
        bool TypeExistsForName<T>(string typeFullName, IEnumerable<string> workflowAssemblyIds);
        bool UnregisterAssembly(string assemblyId);
        string VerifyAssembly(string entryAssemblyFilePath);
        IEnumerable<StateBase> GetStatesForClass(string stateClassFullName, IEnumerable<string> workflowAssemblyIds);
        string GetAllowedStateClassTypeAttributeValueForActionClassName(string actionClassFullName, IEnumerable<string> workflowAssemblyIds);
        /// <summary>
        /// The re-execution code calls this with class names already sorted by action Order, scoped
        /// by the ItemIds of the workflow's assemblies.
        /// </summary>
        IEnumerable<IActivityAction> GetActionInstencesByActionClassNames(IEnumerable<string> actionClassNamesToBeExecuted, IEnumerable<string> workflowAssemblyIds);
        bool AreParentAndChilds(string actionStateClassType, string activityStateClassType, IEnumerable<string> workflowAssemblyIds);
    }
}
