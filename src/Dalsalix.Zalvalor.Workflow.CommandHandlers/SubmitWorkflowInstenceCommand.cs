/*
 * Carries a submission that names a current workflow instance and new workflow and instance ids.
 * It also holds user id and role lists for delete, read, update, write and execute access.
 */
namespace Dalsalix.Zalvalor.Workflow.CommandHandlers
{
    public class SubmitWorkflowInstenceCommand
    {
        /// <summary>
        /// All ten arrays start empty, so lists that are never set can be enumerated without null
        /// checks. The three id strings are left null.
        /// </summary>
        public SubmitWorkflowInstenceCommand()
        {
            IdsAllowedToDelete = new string[] { };
            IdsAllowedToRead = new string[] { };
            IdsAllowedToUpdate = new string[] { };
            IdsAllowedToWrite = new string[] { };
            RolesAllowedToDelete = new string[] { };
            RolesAllowedToRead = new string[] { };
            RolesAllowedToUpdate = new string[] { };
            RolesAllowedToWrite = new string[] { };
            RolesAllowedToExecute = new string[] { };
            UserIdsRequireToExecute = new string[] { };
        }

        public string NewWorkflowId { get; set; }
        public string NewWorkflowInstanceId { get; set; }
        public string CurrentWorkflowInstanceId { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToExecute { get; set; }
        public string[] UserIdsRequireToExecute { get; set; }
    }
}
