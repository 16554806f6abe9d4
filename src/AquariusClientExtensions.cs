/*
 * Extension methods on the Aquarius client that read corrected point data for one series and look
 * up series descriptions by unique id. Description lookups run in batches of 400 over a cloned
 * Publish client. Each batch is posted to the request's route with its query string removed, and
 * the results are merged into one dictionary keyed by UniqueId.
 */
using Aquarius.TimeSeries.Client;
using Aquarius.TimeSeries.Client.ServiceModels.Publish;
using ServiceStack;

namespace RenleLio.Aquarius.DataSync
{
    static public class AquariusClientExtensions
    {
        public static List<TimeSeriesPoint> GetData(this IAquariusClient client, Guid tsId, DateTimeOffset queryFrom,
            DateTimeOffset queryTo)
        {
            // Requests the corrected data between the two bounds, limited to points by GetParts,
            // and returns the point list as received.
            var timeSeriesData = client.Publish.Get(new TimeSeriesDataCorrectedServiceRequest
            {
                TimeSeriesUniqueId = tsId,
                QueryFrom = queryFrom,
                QueryTo = queryTo,
                GetParts = "PointsOnly"
            });

            return timeSeriesData.Points;
        }

        public static Dictionary<Guid, TimeSeriesDescription> FetchAllSeriesDescriptions(this IAquariusClient client, List<Guid> timeSeriesUniqueIds)
        {
            var idsToFetch = timeSeriesUniqueIds;
            var allDescriptions = new Dictionary<Guid, TimeSeriesDescription>();

            using (var publishClient = CreatePublishClientWithPostMethodOverride(client))
            {
                while (idsToFetch.Any())
                {
                    // Example: 1000 ids are sent as batches of 400, 400 and 200, and the loop ends
                    // once the remaining list is empty. An empty input returns an empty
                    // dictionary.
                    var currentFetchSet = idsToFetch.Take(400).ToList();
                    idsToFetch = idsToFetch.Skip(400).ToList();

                    var seriesListRequest = new TimeSeriesDescriptionListByUniqueIdServiceRequest();
                    var requestUrl = RemoveQueryFromUrl(seriesListRequest.ToGetUrl());
                    seriesListRequest.TimeSeriesUniqueIds = currentFetchSet;

                    var response = publishClient?.Send<TimeSeriesDescriptionListByUniqueIdServiceResponse>(HttpMethods.Post, requestUrl, seriesListRequest);

                    // Batches with no response or no descriptions are skipped, and Add throws if
                    // one UniqueId comes back twice.
                    if (response?.TimeSeriesDescriptions == null) continue;

                    foreach (var description in response.TimeSeriesDescriptions)
                    {
                        allDescriptions.Add(description.UniqueId, description);
                    }
                }
            }

            return allDescriptions;
        }

        static JsonServiceClient? CreatePublishClientWithPostMethodOverride(this IAquariusClient client)
        {
            return client?.CloneAuthenticatedClientWithOverrideMethod(client.Publish, HttpMethods.Get) as JsonServiceClient;
        }

        static string RemoveQueryFromUrl(string url)
        {
            var index = url.IndexOf("?", StringComparison.InvariantCulture);

            if (index < 0) return url;

            return url.Substring(0, index);
        }
    }
}
