/*
 * Submits one workflow instance through the client library from the command line and prints the
 * HTTP status and response body. CreateContainer registers the library's services as scoped, so
 * Main resolves the client service only inside a thread scope it opens itself. The first three
 * arguments become the command's ids, and any further arguments become the allowed roles. Every
 * call blocks on .Result, so the program ends only after the response body has been read.
 */
using System;
using System.Linq;
using Dalsalix.AppSuite.DataServiceClient.Contracts;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Workflow.ClientService;
using Dalsalix.Zalvalor.Workflow.ClientService.Contracts;
using Dalsalix.Zalvalor.Workflow.CommandHandlers;
using SimpleInjector;
using SimpleInjector.Lifestyles;

namespace SubmitWorkflowInstance
{
    /// <summary>
    /// Hands a workflow instance on through the client library:
    /// SubmitWorkflowInstance current-instance-id new-instance-id new-workflow-id [role ...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var container = CreateContainer();
            // Scoped registrations resolve only while a thread scope is active, so GetInstance has
            // to run inside this block.
            using (ThreadScopedLifestyle.BeginScope(container))
            {
                // Fewer than three arguments throws IndexOutOfRangeException here. With exactly
                // three, RolesAllowedToExecute becomes an empty array.
                var command = new SubmitWorkflowInstenceCommand
                {
                    CurrentWorkflowInstanceId = args[0],
                    NewWorkflowInstanceId = args[1],
                    NewWorkflowId = args[2],
                    RolesAllowedToExecute = args.Skip(3).ToArray()
                };
                var response = container.GetInstance<IWorkflowClientService>().SubmitWorkflowInstance(command).Result;
                // Prints the numeric code followed by its name, for example "200 OK".
                Console.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
                Console.WriteLine(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// The stand-ins, and every type map of the client library; its one life style, per
        /// thread, is a thread scope.
        /// </summary>
        public static Container CreateContainer()
        {
            var container = new Container();
            // This is required because every type map below is registered with Lifestyle.Scoped.
            container.Options.DefaultScopedLifestyle = new ThreadScopedLifestyle();
            container.RegisterSingleton<IHttpWebClient, JsonHttpWebClient>();
            container.RegisterSingleton<IECAPLogger, ConsoleLogger>();
            foreach (var typeMap in new DependencyRegistrar().GetTypesToRegister())
            {
                container.Register(typeMap.From, typeMap.To, Lifestyle.Scoped);
            }
            return container;
        }
    }
}
