using Aquarius.TimeSeries.Client;
using Aquarius.TimeSeries.Client.ServiceModels.Publish;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RenleLio.Aquarius.DataSync.Config;
using RenleLio.Aquarius.DataSync.DTO;
using Quartz;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RenleLio.Aquarius.DataSync.Jobs
{
	public class ChangesJob : IJob
	{
		private Dictionary<Guid, TimeSeriesDescription> timeSeries { get; set; } = new Dictionary<Guid, TimeSeriesDescription>();
		private List<APIConfiguration> renlelioAPIConfigs;
		private AquariusConfiguration aqConfig;
		private IAquariusClient client;
		private ChangesSince changesSince;
		const int batchSizeInHours = 96;
		const int maxHoursToQuery = 1440;

		private List<RenleLioClient> ppApiClients = new List<RenleLioClient>();

		public ChangesJob(IOptions<AquariusConfiguration> aqCfg, IOptions<List<APIConfiguration>> ppApiCfg, ChangesSince changesSince)
        {
			this.changesSince = changesSince;
			renlelioAPIConfigs = ppApiCfg.Value!;
			aqConfig = aqCfg.Value;
		}

		public async Task Execute(IJobExecutionContext context)
		{
			client = AquariusClient.CreateConnectedClient(aqConfig.HostName, aqConfig.UserName, aqConfig.Password);
			using var session = client;
			timeSeries = client.FetchAllSeriesDescriptions(aqConfig.TimeSeries);

			// Instantiate ApiClients
			foreach (var renlelioAPIConfig in renlelioAPIConfigs) {
				ppApiClients.Add(new RenleLioClient(renlelioAPIConfig.Connection));
			}

			foreach (var ts in timeSeries.Values)
			{
				// Exit if the job is cancelled
				if (context.CancellationToken.IsCancellationRequested)
				{
					Console.WriteLine($"{DateTime.Now} - Job Canceled");
					return;
				}

				//Get the last DateTime that we requested data from Aquarius
				var lastChangesTime = changesSince.GetChangesSince(ts.UniqueId);
				Console.WriteLine($"{DateTime.Now} - Polling for changes to {ts.UniqueId} since {lastChangesTime} ...");

				//Request changes since the lastChangesTime
				var request = new TimeSeriesUniqueIdListServiceRequest()
				{
					ChangesSinceToken = lastChangesTime,
					ChangeEventType = ChangeEventType.Data.ToString(),
					LocationIdentifier = ts.LocationIdentifier,
					Parameter = ts.Parameter,
					Publish = ts.Publish
				};
				var response = client.Publish.Get(request);
				DateTime nextChangesSince = response.NextToken ?? DateTime.UtcNow;
				if (response.TokenExpired == true)
				{
					Console.WriteLine($"The changes since token expired. Some data may have been missed. Resetting to '{response.NextToken}'");
					changesSince.UpdateNextChangesSince(ts.UniqueId, nextChangesSince);
					continue;
				}

				//Get TimeSeriesPoints for the time series we're processing
				var changeSummary = response.TimeSeriesUniqueIds.SingleOrDefault(t => t.UniqueId == ts.UniqueId);
				if (changeSummary?.FirstPointChanged == null)
				{
					continue;
				}

				DateTimeOffset currTime = DateTime.Now;
				DateTimeOffset? lastChangeTime = changeSummary?.FirstPointChanged;

				// TimeSpan between the current time and the first changed point
				TimeSpan? changeSpan = currTime - lastChangeTime;
				double? minuteDifference = changeSpan?.TotalMinutes;

				// Determine how many hours to query from Aquarius
				int hoursToQuery = (int)Math.Ceiling((decimal)minuteDifference!.Value / 60);
				if (hoursToQuery > maxHoursToQuery) hoursToQuery = maxHoursToQuery;

				var numOfIterations = (int)Math.Ceiling((decimal)hoursToQuery / batchSizeInHours);

				Console.WriteLine($"{DateTime.Now} - time series id: {ts.UniqueId} - last change: {lastChangeTime}");
                int completeCount = 0;
				for (int i = 0; i < numOfIterations; i++)
				{
                    int iBatchSizeInHours = i * batchSizeInHours;
					var queryFrom = currTime.AddHours(-(iBatchSizeInHours + batchSizeInHours));
					var queryTo = currTime.AddHours(-iBatchSizeInHours);
					Console.WriteLine($"{DateTime.Now} - query from: {queryFrom} to: {queryTo}");
					var dataPoints = client.GetData(ts.UniqueId, queryFrom, queryTo);
					var aqData = dataPoints.Select(dp => dp.GetTimeSeriesValue(ts.UniqueId)).OfType<TimeSeriesValue>().ToList();

					foreach (var apiClient in ppApiClients) {
						var apiData = await apiClient.GetData(ts.UniqueId, queryFrom.DateTime.AddHours(-1), queryTo.DateTime.AddHours(-1));

						if (apiData != null)
                        {
							bool written = true;

							//Insert data that is returned by Aquarius, but isn't in the data returned by Signal
							var newValues = aqData.Except(apiData, new TimeSeriesEqualityComparer());
							var newValuesToInsert = newValues.Select(x => new TimeSeriesValueInsert(x)).ToArray();
							if (newValuesToInsert.Count() > 0)
							{
								Console.WriteLine($"{DateTime.Now} - Trying to insert: {newValuesToInsert.Count()} rows");
								written = await apiClient.InsertBatch(newValuesToInsert);
							}

							var updatedValues = aqData.Join(apiData,
									l => l.TimeStamp,
									r => r.TimeStamp,
									(l, r) => new TimeSeriesValue { TimeSeriesDescriptionId = l.TimeSeriesDescriptionId, TimeStamp = l.TimeStamp, Value = r.Value - l.Value, Period = l.Period })
								.Where(item => item.Value == 0.0)
								.ToList();
							var updatedValuesToInsert = aqData.Except(updatedValues, new TimeSeriesEqualityComparer()).Except(newValuesToInsert, new TimeSeriesEqualityComparer())
								.Join(apiData,
									l => l.TimeStamp,
									r => r.TimeStamp,
									(l, r) => new TimeSeriesValueUpdate(r.Id, l))
								.ToArray();
							if (updatedValuesToInsert.Count() > 0)
							{
								Console.WriteLine($"{DateTime.Now} - Trying to update: {updatedValuesToInsert.Count()} rows");
								written &= await apiClient.UpdateBatch(updatedValuesToInsert);
							}

	                        if (written) completeCount++;
						}
					}
				}
				// Only update the changesSince value if all batches and all API clients succeeded
				if (completeCount == numOfIterations * ppApiClients.Count)
					changesSince.UpdateNextChangesSince(ts.UniqueId, nextChangesSince);
			}

			// Get Last 72 hours of API data from Aquarius
			// Compare Api data to Aq data and insert new and changed values
			// WARNING: This is because we have some flakiness in SIGNAL and we need to make sure that we keep all Data Points in sync between RenleLio api and Aquarius master
			foreach (var ts in timeSeries.Values)
			{
				var hours_72 = DateTimeOffset.Now.AddHours(-72);
				var now = DateTimeOffset.Now;
				var dataPoints = client.GetData(ts.UniqueId, hours_72, now);
				var aqData = dataPoints.Select(dp => dp.GetTimeSeriesValue(ts.UniqueId)).OfType<TimeSeriesValue>().ToList();

				foreach (var apiClient in ppApiClients) {
					var apiData = await apiClient.GetData(ts.UniqueId, hours_72.DateTime.AddHours(-1), now.DateTime.AddHours(-1));

					if (apiData != null)
					{
						//Insert data that is returned by Aquarius, but isn't in the data returned by Signal
						var newValues = aqData.Except(apiData, new TimeSeriesEqualityComparer());
						var newValuesToInsert = newValues.Select(x => new TimeSeriesValueInsert(x)).ToArray();
						if (newValuesToInsert.Count() > 0)
						{
							Console.WriteLine($"{DateTime.Now} - Trying to insert: {newValuesToInsert.Count()} rows");
							await apiClient.InsertBatch(newValuesToInsert);
						}

						//Update data that returned by Aquarius, but doesn't match the time series value that's in the data returned by Signal
						var updatedValues = aqData.Join(apiData,
								l => l.TimeStamp,
								r => r.TimeStamp,
								(l, r) => new TimeSeriesValue { TimeSeriesDescriptionId = l.TimeSeriesDescriptionId, TimeStamp = l.TimeStamp, Value = r.Value - l.Value, Period = l.Period })
							.Where(item => item.Value == 0.0)
							.ToList();
						var updatedValuesToInsert = aqData.Except(updatedValues, new TimeSeriesEqualityComparer()).Except(newValuesToInsert, new TimeSeriesEqualityComparer())
							.Join(apiData,
								l => l.TimeStamp,
								r => r.TimeStamp,
								(l, r) => new TimeSeriesValueUpdate(r.Id, l))
							.ToArray();
						if (updatedValuesToInsert.Count() > 0)
						{
							Console.WriteLine($"{DateTime.Now} - Trying to update: {updatedValuesToInsert.Count()} rows");
							await apiClient.UpdateBatch(updatedValuesToInsert);
						}
					}
				}
			}
		}
	}
}
