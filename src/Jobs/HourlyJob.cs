/*
 * Copies the last 24 hours of Aquarius readings into every configured reporting API as a Quartz
 * job. Each run connects to Aquarius, loads the descriptions of the configured series and builds
 * one client per API configuration. Aquarius points for a series are read once and then compared
 * with each API's points. Missing points are inserted and changed points are updated. Series and
 * APIs are handled one at a time, and each request is awaited before the next starts.
 */
using Aquarius.TimeSeries.Client;
using Aquarius.TimeSeries.Client.ServiceModels.Publish;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using RenleLio.Aquarius.DataSync.Config;
using RenleLio.Aquarius.DataSync.DTO;
using Quartz;
using ServiceStack;
using ServiceStack.Text;

namespace RenleLio.Aquarius.DataSync.Jobs
{



	public class HourlyJob : IJob
	{
		List<APIConfiguration> renlelioAPIConfigs;
		AquariusConfiguration aqConfig;
		IAquariusClient client;

		List<RenleLioClient> ppApiClients = [];
		Dictionary<Guid, TimeSeriesDescription> timeSeries { get; set; } = [];


		public HourlyJob(IOptions<AquariusConfiguration> aqCfg, IOptions<List<APIConfiguration>> ppApiCfg)
		{
			renlelioAPIConfigs = ppApiCfg.Value;
			aqConfig = aqCfg.Value;
		}

		public async Task Execute(IJobExecutionContext context)
		{

			client = AquariusClient.CreateConnectedClient(
				url: aqConfig.HostName,
				username: aqConfig.UserName,
				password: aqConfig.Password);
			using var session = client;

			timeSeries = client.FetchAllSeriesDescriptions(aqConfig.TimeSeries);

			foreach (var apiCfg in renlelioAPIConfigs)
			{
				ppApiClients.Add(new RenleLioClient(apiCfg.Connection));
			}

			foreach (var ts in timeSeries.Values)
			{
				DateTimeOffset queryFrom = DateTime.Now.AddHours(-24);
				DateTimeOffset queryTo = DateTime.Now;

				var dataPoints = client.GetData(ts.UniqueId, queryFrom, queryTo);

				var aqData = dataPoints.Select(dp => dp.GetTimeSeriesValue(ts.UniqueId)).OfType<TimeSeriesValue>().ToList();

				foreach (var ppClient in ppApiClients)
				{

					// Asks the API for the same 24-hour window shifted one hour earlier. A null
					// reply skips this API for this series.
					var ppData = await ppClient.GetData(ts.UniqueId, queryFrom.DateTime.AddHours(-1), queryTo.DateTime.AddHours(-1));

					if (ppData is null)
					{
						continue;
					}

					// Aquarius points with no match in the API data, as judged by
					// TimeSeriesEqualityComparer, become inserts.
					var newData = aqData.Except(ppData, new TimeSeriesEqualityComparer()).Select(x => new TimeSeriesValueInsert(x)).ToArray();

					if (newData.Count() > 0)
					{
						Console.WriteLine($"{DateTime.Now} - Trying to insert: {newData.Count()} rows");

						await ppClient.InsertBatch(newData);
					}

					// Pairs points by timestamp and keeps the pairs whose API value minus Aquarius
					// value is zero. For example, 5.0 against 5.0 gives 0, so that point needs no
					// update.
					var nonUpdatedItems = 
						aqData.Join(
							ppData, 
							l => l.TimeStamp, 
							r => r.TimeStamp, 
							(l,r) => new TimeSeriesValue() 
							{
								TimeSeriesDescriptionId = l.TimeSeriesDescriptionId,
								TimeStamp = l.TimeStamp,
								Value = r.Value-l.Value,
								Period = l.Period
							})
						.Where(item => item.Value == 0).ToList();

					// Points left after removing unchanged and new ones are paired with the API
					// row at the same timestamp. The update carries that row's Id and series id
					// with the Aquarius value, for example 3.2 replacing 3.0.
					var updateData = aqData.Except(nonUpdatedItems, new TimeSeriesEqualityComparer())
						.Except(newData, new TimeSeriesEqualityComparer())
						.Join(
							ppData,
							l => l.TimeStamp,
							r => r.TimeStamp,
							(l, r) => new TimeSeriesValueUpdate(r.Id, r.TimeSeriesDescriptionId, l)).ToArray();

					if (updateData.Count() > 0)
					{
						Console.WriteLine($"{DateTime.Now} - Trying to update: {updateData.Count()} rows");

						await ppClient.UpdateBatch(updateData);
					}
				}
			}
		}
	}
}
