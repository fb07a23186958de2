// Stand-in for the maker's Dalsalix.AppSuite.DataServiceClient library: posts a body as JSON through HttpClient.
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalsalix.AppSuite.DataServiceClient.Contracts
{
    public interface IHttpWebClient
    {
        Task<HttpResponseMessage> PostAsJsonAsync<T>(string requestUri, T value);
    }

    public class JsonHttpWebClient : IHttpWebClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public Task<HttpResponseMessage> PostAsJsonAsync<T>(string requestUri, T value)
        {
            var content = new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
            return httpClient.PostAsync(requestUri, content);
        }
    }
}
