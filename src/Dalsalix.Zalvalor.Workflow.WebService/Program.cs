/*
 * Starts the workflow web service. Controllers are created through a SimpleInjector container, and
 * each request gets a security context built from its bearer token. All registrations come before
 * the first GetInstance call, because SimpleInjector locks the container once it first resolves.
 * Before serving requests, it copies any missing sign-in users and roles into the repository and
 * registers each stored package assembly again from disk. The AssemblyRepository keeps its
 * registrations only in memory, so lookups for package types would not find them after a restart
 * until this runs.
 */
using System;
using System.Configuration;
using Dalsalix.AppSuite.SignIn;
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using Dalsalix.Zalvalor.Workflow.Repository;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace Dalsalix.Zalvalor.Workflow.WebService
{
    /// <summary>
    /// The workflow web service: ASP.NET Core controllers with SimpleInjector as the container.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var container = new Container();
            // Async scoping keeps one scope across the awaits within a request.
            container.Options.DefaultScopedLifestyle = new AsyncScopedLifestyle();

            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers().AddNewtonsoftJson();
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSimpleInjector(container, options => options.AddAspNetCore().AddControllerActivation());

            new WorkflowPackage().RegisterServices(container);
            // Scoped, so the security context is built once per request from that request's
            // HttpContext.
            container.Register(() => CreateWorkflowSecurityContext(container.GetInstance<IHttpContextAccessor>().HttpContext), Lifestyle.Scoped);

            var app = builder.Build();
            app.Services.UseSimpleInjector(container);
            StoreSignInRecordsAndRegisterAssemblies(container.GetInstance<WorkflowRepository>(), container.GetInstance<IAssemblyRepository>());
            app.MapControllers();
            app.Run();
        }

        /// <summary>
        /// The caller is the sign-in service's user named by the request's bearer token.
        /// </summary>
        private static WorkflowSecurityContext CreateWorkflowSecurityContext(HttpContext httpContext)
        {
            var authorization = httpContext?.Request.Headers.Authorization.ToString() ?? string.Empty;
            // Only the exact "Bearer " prefix is accepted. Any other header, or no header, leaves
            // the token null.
            var bearerToken = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length).Trim() : null;
            var user = SignInService.FindByBearerToken(bearerToken);
            return new WorkflowSecurityContext
            {
                UserId = user.UserId,
                UserName = user.UserName,
                DisplayName = user.UserName,
                TenantId = user.TenantId,
                Language = user.Language,
                Roles = user.Roles,
                OauthBearerToken = bearerToken,
                IsAuthenticated = user.UserId != null,
                IsUserAuthenticated = user.UserId != null
            };
        }

        /// <summary>
        /// Stores the sign-in service's roles and users that are missing, and registers every
        /// stored workflow assembly again from AssemblyRootDirectory.
        /// </summary>
        private static void StoreSignInRecordsAndRegisterAssemblies(WorkflowRepository workflowRepository, IAssemblyRepository assemblyRepository)
        {
            var now = DateTime.UtcNow;
            // Users that are already stored are left unchanged. Their roles are still checked and
            // created when missing.
            foreach (var user in SignInService.Users)
            {
                if (!workflowRepository.UserExistsAsync(user.UserId).Result)
                {
                    var userRecord = User.Create(user.UserId, user.UserName, null, null, user.UserName, null, null, true, false, User.Zalvalor, null, user.UserId, user.UserId, user.TenantId, now, now, false);
                    userRecord.SetRole(user.Roles);
                    workflowRepository.CreateUser(userRecord);
                }
                foreach (var role in user.Roles)
                {
                    if (!workflowRepository.RoleExistsByNameAsync(role).Result)
                    {
                        // Each new role gets a fresh Guid as its id and takes the tenant of the
                        // first user found with it.
                        workflowRepository.CreateRole(Role.Create(role, Guid.NewGuid().ToString(), user.TenantId));
                    }
                }
            }

            var assemblyRootDirectory = ConfigurationManager.AppSettings["AssemblyRootDirectory"];
            // int.MaxValue with page 0 returns every workflow. pageSize * pageNumber is 0, so the
            // skip cannot overflow.
            foreach (var workflow in workflowRepository.GetWorkflows(int.MaxValue, 0))
            {
                foreach (var workflowAssembly in workflowRepository.GetWorkflowAssembliesByWorkflowId(workflow.ItemId))
                {
                    // The result of RegisterAssembly is ignored. An assembly that fails to load
                    // stays unregistered, and its types then resolve to nothing.
                    assemblyRepository.RegisterAssembly(workflowAssembly.ItemId, workflowAssembly.GetEntryAssemblyPath(assemblyRootDirectory));
                }
            }
        }
    }
}
