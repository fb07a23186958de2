/*
 * Shared workflow states START, END and FORBIDDEN, each created once as a static readonly
 * StateBase instance for reuse.
 */
using Dalsalix.Zalvalor.Workflow.Infrastructure;

namespace Dalsalix.Zalvalor.Workflow.Domain
{
    public static class Constants
    {
        public static readonly StateBase Start = new StateBase("START");
        public static readonly StateBase End = new StateBase("END");
        public static readonly StateBase Forbidden = new StateBase("FORBIDDEN");
    }
}
