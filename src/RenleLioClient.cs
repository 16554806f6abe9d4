/*
 * HTTP client for the time series API that reads and writes values as JSON. The constructor builds
 * an HttpClient whose requests pass through the retry handler, then obtains a password-grant
 * access token at once and attaches it as a bearer token, so a new instance is already
 * authenticated. Write methods report success as a bool and reads return null on failure. Errors
 * are written to the console instead of thrown.
 */
using IdentityModel.Client;
using Newtonsoft.Json;
using RenleLio.Aquarius.DataSync.Config;
using RenleLio.Aquarius.DataSync.DTO;
using System.Net.Http.Headers;
using System.Text;

namespace RenleLio.Aquarius.DataSync
{
    public class RenleLioClient
    {
        private APIConnection connection;
        private HttpClient client;

        const int TIMEOUT = 5; //in seconds

        public RenleLioClient(APIConnection connection)
        {
            this.connection = connection;

            client = new HttpClient(new RetryHandler(new HttpClientHandler()));
            client.BaseAddress = new Uri(connection.ApiEndpoint);
            // The timeout covers the whole send, including every attempt the retry handler makes,
            // so all attempts share these five seconds.
            client.Timeout = TimeSpan.FromSeconds(TIMEOUT);

            // Blocks on the async token request. GetAccessToken returns an empty response on
            // error, and its null token makes this throw.
            string? token = GetAccessToken().GetAwaiter().GetResult().AccessToken;
            if (string.IsNullOrEmpty(token)) { throw new Exception("Error obtaining access token"); }

            client.SetBearerToken(token);
        }

        private async Task<TokenResponse> GetAccessToken()
        {
            // The token endpoint is found through the discovery document served at the API
            // endpoint.
            DiscoveryCache discoveryCache = new DiscoveryCache(connection.ApiEndpoint);
            DiscoveryDocumentResponse disco = await discoveryCache.GetAsync();


            // Sent through the same client, so the retry handler and the timeout apply to the
            // token request too.
            TokenResponse response = await client.RequestPasswordTokenAsync(new PasswordTokenRequest
            {
                Address = disco.TokenEndpoint,
                ClientId = connection.ClientId,
                ClientSecret = connection.ClientSecret,
                UserName = connection.UserName,
                Password = connection.Password,
                Scope = "offline_access Ops"
            });

            if (!response.IsError)
            {
                return response;
            }
            else
            {
                return new TokenResponse();
            }
        }

        public async Task<bool> Insert(TimeSeriesValueInsert tsv)
        {
            StringContent content = new StringContent(
                JsonConvert.SerializeObject(tsv), Encoding.UTF8, "application/json");
            try
            {
                // The URL is built from ApiEndpoint rather than BaseAddress, so ApiEndpoint needs
                // a trailing slash for the path to join correctly.
                HttpResponseMessage response = await client.PostAsync(
                                    $"{connection.ApiEndpoint}api/app/time-series", content);

                // A non-success status still left after the retry handler's attempts throws here
                // and becomes false below.
                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (TaskCanceledException e)
            {
                // Timeouts surface as TaskCanceledException. They are logged and reported as
                // false, the same as other errors.
                Console.WriteLine(e.Message);
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Like Insert, but posts the whole array in one request to the batch route, so one bool
        /// covers every value.
        /// </summary>
        public async Task<bool> InsertBatch(TimeSeriesValueInsert[] vals)
        {
            var content = new StringContent(
                JsonConvert.SerializeObject(vals), Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage response = await client.PostAsync(
                                $"{connection.ApiEndpoint}api/app/time-series/batch", content);

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Like Insert, but sends the value with PUT to the same route.
        /// </summary>
        public async Task<bool> Update(TimeSeriesValueUpdate tsv)
        {
            StringContent content = new StringContent(
                JsonConvert.SerializeObject(tsv), Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage response = await client.PutAsync(
                                        $"{connection.ApiEndpoint}api/app/time-series", content);

                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (TaskCanceledException e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        public async Task<bool> UpdateBatch(TimeSeriesValueUpdate[] vals)
        {
            var content = new StringContent(
                JsonConvert.SerializeObject(vals), Encoding.UTF8, "application/json");
            try
            {
                HttpResponseMessage response = await client.PutAsync(
                                $"{connection.ApiEndpoint}api/app/time-series/batch", content);


                response.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        public async Task<List<TimeSeriesValueResultItem>?> GetData(Guid tsId, DateTime queryFrom, DateTime queryTo)
        {
            try
            {
                // Both bounds are converted to UTC and written in the sortable 's' form,
                // yyyy-MM-ddTHH:mm:ss, without an offset. ToUniversalTime treats a DateTime of
                // unspecified kind as local. MaxResultCount caps how many items come back.
                HttpResponseMessage response = await client.GetAsync($"{connection.ApiEndpoint}api/app/time-series/by-time-series-id?TimeSeriesDescriptionId={tsId}" +
                                                        $"&StartTime={queryFrom.ToUniversalTime().ToString("s")}" +
                                                        $"&EndTime={queryTo.ToUniversalTime().ToString("s")}" +
                                                        $"&MaxResultCount={connection.MaxResultCount}");
                response.EnsureSuccessStatusCode();

                string? result = await response.Content.ReadAsStringAsync();
                // A null body makes Items throw, and the catch below turns that into a null return
                // like any other failure.
                return JsonConvert.DeserializeObject<TimeSeriesValueResult>(result)!.Items;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }
    }
}
