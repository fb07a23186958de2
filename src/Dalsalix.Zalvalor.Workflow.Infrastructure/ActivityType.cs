namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    /// <summary>
    /// Marks where an activity sits in its workflow.
    /// </summary>
    public enum ActivityType
    {
        None,
        /// <summary>
        /// This is the first activity of a workflow
        /// </summary>
        Start,
        /// <summary>
        /// This is the last activity of a workflow
        /// </summary>
        End,
        /// <summary>
        /// Entering this activity marks the instance's inserted records as completed
        /// </summary>
        Estimation
    }
}
