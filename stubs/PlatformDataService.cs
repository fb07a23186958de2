// Stand-in for the maker's platform data service (PDS) and its driver: keeps records and connections
// in-process, shared by every client instance.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dalsalix.AppSuite.PDS.Commands;
using Dalsalix.AppSuite.PDS.Queries;
using Dalsalix.Zalvalor.HttpResponse;
using Newtonsoft.Json.Linq;

namespace Dalsalix.AppSuite.PDS.Commands
{
    public class InsertCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
    }

    public class UpdateCommand
    {
        public string EntityName { get; set; }
        public string JsonString { get; set; }
    }

    public class ConnectCommand
    {
        public string ChildEntityID { get; set; }
        public string ChildEntityName { get; set; }
        public string[] EmbededInfo { get; set; }
        public string ItemId { get; set; }
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
        public string[] Tags { get; set; }
        public string TenantId { get; set; }
    }
}

namespace Dalsalix.AppSuite.PDS.DataStructures
{
    public class DataFilter
    {
        public string PropertyName { get; set; }
        public string Value { get; set; }
    }
}

namespace Dalsalix.AppSuite.PDS.Queries
{
    public class GetConnectionsQuery
    {
        public string EntityName { get; set; }
        public DataStructures.DataFilter[] DataFilters { get; set; }
        public bool ExpandParent { get; set; }
        public bool ExpandChild { get; set; }
        public bool OnlyCount { get; set; }
        public bool IncludeConnection { get; set; }
    }
}

namespace Dalsalix.Zalvalor.HttpResponse
{
    public class ExternalResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }
        public string ExternalError { get; set; }
    }
}

namespace Dalsalix.Zalvalor.PlatformDataService.Driver
{
    /// <summary>
    /// StatusCode 0 is success; Response holds the JSON text of a query's answer.
    /// </summary>
    public class PlatformDataServiceResponse : ExternalResponse
    {
        public int StatusCode { get; set; }
        public string[] ErrorMessages { get; set; }
        public string Response { get; set; }
    }

    public interface IPlatformDataServiceClient
    {
        Task<PlatformDataServiceResponse> Insert(InsertCommand command, string oauthBearerToken);
        Task<PlatformDataServiceResponse> Update(UpdateCommand command, string oauthBearerToken);
        Task<PlatformDataServiceResponse> Connect(ConnectCommand command, string oauthBearerToken);
        Task<PlatformDataServiceResponse> GetConnections(GetConnectionsQuery query, string oauthBearerToken);
    }

    public class NullSecurityContextProvider
    {
    }

    public class PlatformDataServiceClient : IPlatformDataServiceClient
    {
        private static readonly Dictionary<(string EntityName, string ItemId), JObject> records = new Dictionary<(string, string), JObject>();
        private static readonly List<JObject> connections = new List<JObject>();

        public PlatformDataServiceClient(NullSecurityContextProvider securityContextProvider)
        {
        }

        public Task<PlatformDataServiceResponse> Insert(InsertCommand command, string oauthBearerToken)
        {
            var record = JObject.Parse(command.JsonString);
            var key = (command.EntityName, (string)record["ItemId"]);
            lock (records)
            {
                if (records.ContainsKey(key))
                {
                    return Refused($"{command.EntityName} {key.Item2} already exists");
                }
                records[key] = record;
            }
            return Succeeded(null);
        }

        public Task<PlatformDataServiceResponse> Update(UpdateCommand command, string oauthBearerToken)
        {
            var record = JObject.Parse(command.JsonString);
            var key = (command.EntityName, (string)record["ItemId"]);
            lock (records)
            {
                if (!records.ContainsKey(key))
                {
                    return Refused($"{command.EntityName} {key.Item2} does not exist");
                }
                records[key] = record;
            }
            return Succeeded(null);
        }

        public Task<PlatformDataServiceResponse> Connect(ConnectCommand command, string oauthBearerToken)
        {
            lock (records)
            {
                connections.Add(JObject.FromObject(command));
            }
            return Succeeded(null);
        }

        public Task<PlatformDataServiceResponse> GetConnections(GetConnectionsQuery query, string oauthBearerToken)
        {
            var results = new JArray();
            lock (records)
            {
                var matches = connections.Where(c => query.DataFilters.All(f => (string)c[f.PropertyName] == f.Value));
                foreach (var connection in matches)
                {
                    var result = (JObject)connection.DeepClone();
                    if (query.ExpandChild && records.TryGetValue(((string)connection["ChildEntityName"], (string)connection["ChildEntityID"]), out var child))
                    {
                        result["Child"] = child.DeepClone();
                    }
                    results.Add(result);
                }
            }
            return Succeeded(new JObject { ["Results"] = results }.ToString());
        }

        private static Task<PlatformDataServiceResponse> Succeeded(string response)
        {
            return Task.FromResult(new PlatformDataServiceResponse { HttpStatusCode = HttpStatusCode.OK, ErrorMessages = new string[0], Response = response });
        }

        private static Task<PlatformDataServiceResponse> Refused(string errorMessage)
        {
            return Task.FromResult(new PlatformDataServiceResponse { HttpStatusCode = HttpStatusCode.OK, StatusCode = 1, ErrorMessages = new[] { errorMessage } });
        }
    }
}
