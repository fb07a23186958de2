/*
 * Caller identity and request details for a run. PdsActivityAction uses three of them:
 * OauthBearerToken on every service call, TenantId on each connection it creates, and Language
 * written into each inserted record.
 */
namespace Dalsalix.Zalvalor.Workflow.Infrastructure
{
    public class WorkflowSecurityContext
    {
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool IsUserAuthenticated { get; set; }
        public string Language { get; set; }
        public string OauthBearerToken { get; set; }
        public string PhoneNumber { get; set; }
        public string RequestOrigin { get; set; }
        public string[] Roles { get; set; }
        public string SessionId { get; set; }
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string TenantId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
    }
}
