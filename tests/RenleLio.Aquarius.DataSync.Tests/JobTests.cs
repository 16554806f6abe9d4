using Aquarius.TimeSeries.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Logging;
using RenleLio.Aquarius.DataSync.Config;
using RenleLio.Aquarius.DataSync.DTO;
using System.Net;

namespace RenleLio.Aquarius.DataSync.Tests
{
	public class JobTests
	{
		/// <summary>
		/// The keys by which the tests trigger and pause the host's two jobs.
		/// </summary>
		static readonly JobKey ChangesJobKey = new JobKey("ChangesJob", "EI");
		static readonly JobKey HourlyJobKey = new JobKey("HourlyJob", "EI");

		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets an unused temporary path for
		/// its tokens.
		/// </summary>
		readonly string statePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

		[Fact]
		public async Task ChangesJob_inserts_once_then_updates_a_changed_value_in_every_API()
		{
			var dataFile = Path.GetTempFileName();
			File.Copy(StandIns.SampleData, dataFile, true);
			await using var aquarius = await StandIns.Aquarius(dataFile);
			await using var apiA = await StandIns.ReportingApi();
			await using var apiB = await StandIns.ReportingApi();
			var started = DateTime.UtcNow;

			using var host = await StartHost(aquarius, [apiA, apiB]);
			// Waits for the first job run after start-up; the test triggers nothing here.
			await host.Jobs.Ran();

			var state = JsonConvert.DeserializeObject<Dictionary<Guid, DateTime>>(File.ReadAllText(statePath))!;
			Assert.Equal(StandIns.SampleIds.Order(), state.Keys.Order());
			Assert.All(state.Values, token => Assert.True(token >= started));
			var before = new List<TimeSeriesValueResultItem>();
			foreach (var api in new[] { apiA, apiB })
			{
				// Each API holds its own copy of 96 hourly points per series. The loop also keeps,
				// in before, each API's latest row of the first series.
				foreach (var id in StandIns.SampleIds) Assert.Equal(96, (await ApiRows(api, id)).DistinctBy(r => r.TimeStamp).Count());
				before.Add((await ApiRows(api, StandIns.SampleIds[0])).Last());
			}

			var data = JArray.Parse(File.ReadAllText(dataFile));
			data[0]["Points"]![0]![1] = 99.5;
			File.WriteAllText(dataFile, data.ToString());
			await host.Scheduler.TriggerJob(ChangesJobKey);
			await host.Jobs.Ran();

			foreach (var (api, row) in new[] { apiA, apiB }.Zip(before))
			{
				var rows = await ApiRows(api, StandIns.SampleIds[0]);
				// Still 96 rows, and the latest keeps its id and timestamp, so the change went in
				// as an update, not a second insert.
				Assert.Equal(96, rows.Count);
				Assert.Equal((row.Id, row.TimeStamp, 99.5), (rows.Last().Id, rows.Last().TimeStamp, rows.Last().Value));
			}
		}

		[Fact]
		public async Task ChangesJob_resets_an_expired_token_to_the_next_token()
		{
			await using var aquarius = await StandIns.Aquarius(StandIns.SampleData);
			await using var api = await StandIns.ReportingApi();
			var expiredId = StandIns.SampleIds[0];
			File.WriteAllText(statePath, JsonConvert.SerializeObject(new Dictionary<Guid, DateTime> { [expiredId] = DateTime.UtcNow.AddDays(-30) }));
			var started = DateTime.UtcNow;

			using var host = await StartHost(aquarius, [api]);
			await host.Jobs.Ran();

			var state = JsonConvert.DeserializeObject<Dictionary<Guid, DateTime>>(File.ReadAllText(statePath))!;
			Assert.True(state[expiredId] >= started);
			// The expired series skips the changes pass; only the 72-hour pass copies it.
			Assert.InRange((await ApiRows(api, expiredId)).Count, 72, 73);
			// The series with no saved token still gets all 96 points.
			Assert.Equal(96, (await ApiRows(api, StandIns.SampleIds[1])).Count);
		}

		[Fact]
		public async Task HourlyJob_inserts_missing_points_and_updates_a_changed_one()
		{
			// Runs twice, west of UTC, with a NaN point, and counts Aquarius sign-ins less sign-outs.
			using var zone = new LocalZone("Etc/GMT+7");
			var dataFile = Path.GetTempFileName();
			var data = JArray.Parse(File.ReadAllText(StandIns.SampleData));
			// Makes the third file point of the second series NaN. GetTimeSeriesValue gives null
			// for it, so it must not reach the API.
			data[1]["Points"]![2]![1] = double.NaN;
			File.WriteAllText(dataFile, data.ToString());
			var sessions = 0;
			await using var aquarius = await StandIns.Aquarius(dataFile, app => app.Use(async (context, next) =>
			{
				await next();
				// Counted after next() so the status is known. A successful POST is a sign-in and
				// a successful DELETE a sign-out, so a net 0 shows every Aquarius client was
				// disposed.
				if (context.Request.Path == "/session" && context.Response.StatusCode == 200) sessions += context.Request.Method == "POST" ? 1 : -1;
			}));
			await using var api = await StandIns.ReportingApi();
			var id = StandIns.SampleIds[1];
			var client = new RenleLioClient(StandIns.Connection(api));
			// Local time in the zone set above; Etc/GMT+7 is seven hours behind UTC.
			var now = DateTime.Now;
			List<TimeSeriesValue> aqData;
			using (var aquariusClient = AquariusClient.CreateConnectedClient(aquarius.Urls.Single(), "aquser", "aqpass"))
			{
				// The expected rows: Aquarius points of the last 24 hours, converted. The NaN
				// point gives null, and OfType drops it.
				aqData = aquariusClient.GetData(id, now.AddHours(-24), now).Select(p => p.GetTimeSeriesValue(id)).OfType<TimeSeriesValue>().ToList();
			}
			// A row at the sixth value's hour with a value 1 higher, stored before the host
			// starts, so the job finds that hour present but different.
			var stale = new TimeSeriesValue { TimeSeriesDescriptionId = id, TimeStamp = aqData[5].TimeStamp, Period = aqData[5].Period, Value = aqData[5].Value + 1 };
			await client.Insert(new TimeSeriesValueInsert(stale));
			var staleId = (await ApiRows(api, id)).Single().Id;

			// The changes job is paused, so only the hourly job writes.
			using var host = await StartHost(aquarius, [api], pauseChangesJob: true);
			// The rows below can equal the expected list only if the first run left no gap and the
			// second added no duplicate.
			for (var run = 0; run < 2; run++)
			{
				await host.Scheduler.TriggerJob(HourlyJobKey);
				await host.Jobs.Ran();
			}

			var rows = await ApiRows(api, id);
			Assert.Equal(aqData.Select(v => (v.TimeStamp, v.Value)), rows.Select(r => (r.TimeStamp, r.Value)));
			// The stale row keeps its id, so it was updated, not replaced.
			Assert.Equal(staleId, rows[5].Id);
			Assert.Equal(0, sessions);
		}

		[Fact]
		public void ChangesSince_reads_back_saved_tokens_and_starts_unknown_series_24_hours_back()
		{
			// The host and credentials are never used; only the state path matters.
			var options = Options.Create(new AquariusConfiguration { HostName = "", UserName = "", Password = "", ChangesSinceStatePath = statePath });
			var id = Guid.NewGuid();
			var token = new DateTime(2026, 12, 1, 6, 30, 0, DateTimeKind.Utc);
			new ChangesSince(options).UpdateNextChangesSince(id, token);

			// A fresh instance must read the token back from the state file.
			var reloaded = new ChangesSince(options);
			Assert.Equal(token, reloaded.GetChangesSince(id));
			// An unknown series starts 24 hours back; the range allows a minute between the call
			// and this check.
			Assert.InRange(reloaded.GetChangesSince(Guid.NewGuid()), DateTime.UtcNow.AddHours(-24).AddMinutes(-1), DateTime.UtcNow.AddHours(-24));
		}

		[Theory]
		[InlineData(HttpStatusCode.InternalServerError, 3)]
		[InlineData(HttpStatusCode.OK, 1)]
		public async Task RetryHandler_tries_a_failing_answer_three_times(HttpStatusCode status, int expectedTries)
		{
			var answer = new CountingHandler(status);
			using var client = new HttpClient(new RetryHandler(answer));

			var response = await client.GetAsync("http://127.0.0.1/");

			// A 500 answer is tried three times in all, a success once. CountingHandler answers in
			// place of a network, so the address is never contacted.
			Assert.Equal((status, expectedTries), (response.StatusCode, answer.Tries));
		}

		// The API rows of a series over the last 100 hours, in time order.
		static async Task<List<TimeSeriesValueResultItem>> ApiRows(WebApplication api, Guid id)
		{
			// The window runs from 100 hours back to one hour ahead, which holds all 96 hourly
			// points the tests count.
			return (await new RenleLioClient(StandIns.Connection(api)).GetData(id, DateTime.UtcNow.AddHours(-100), DateTime.UtcNow.AddHours(1)))!;
		}

		// Builds the host as Program does, from a settings file pointing at the stand-ins, and starts it.
		async Task<RunningHost> StartHost(WebApplication aquarius, WebApplication[] apis, bool pauseChangesJob = false)
		{
			var settingsPath = Path.GetTempFileName();
			File.WriteAllText(settingsPath, JsonConvert.SerializeObject(new
			{
				AquariusConfiguration = new { HostName = aquarius.Urls.Single(), UserName = "aquser", Password = "aqpass", ChangesSinceStatePath = statePath, PollInterval = 60, TimeSeries = StandIns.SampleIds },
				APIConfiguration = apis.Select((api, i) => new { Name = $"API {i}", Environment = "Testing", Connection = StandIns.Connection(api) })
			}));

			var host = Program.CreateHostBuilder([settingsPath]).Build();
			// Quartz keeps its log provider in a static; point it away from an earlier test's disposed host.
			LogContext.SetCurrentLogProvider(host.Services.GetRequiredService<ILoggerFactory>());
			var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
			var jobs = new JobListener();
			// Listening on every group catches both jobs.
			scheduler.ListenerManager.AddJobListener(jobs, GroupMatcher<JobKey>.AnyGroup());
			// Paused before StartAsync, so the changes job cannot fire as the scheduler starts.
			if (pauseChangesJob) await scheduler.PauseJob(ChangesJobKey);
			await host.StartAsync();

			return new RunningHost(host, scheduler, jobs);
		}

		record RunningHost(IHost Host, IScheduler Scheduler, JobListener Jobs) : IDisposable
		{
			public void Dispose()
			{
				// Stopped and then disposed synchronously, because the tests hold the host in a
				// using declaration.
				Host.StopAsync().GetAwaiter().GetResult();
				Host.Dispose();
			}
		}

		class JobListener : IJobListener
		{
			/// <summary>
			/// Counts finished runs, and each Ran takes one, so a run that ends before the test
			/// awaits it is not missed.
			/// </summary>
			readonly SemaphoreSlim done = new SemaphoreSlim(0);
			/// <summary>
			/// Set by every finished run, so Ran checks the exception of the latest run.
			/// </summary>
			JobExecutionException? error;

			public string Name => "tests";

			public async Task Ran()
			{
				Assert.True(await done.WaitAsync(TimeSpan.FromMinutes(1)), "no job finished within a minute");
				Assert.Null(error);
			}

			public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

			public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;

			public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
			{
				error = jobException;
				done.Release();
				return Task.CompletedTask;
			}
		}

		// Sets the machine's local time zone for a test, and back when disposed.
		sealed class LocalZone : IDisposable
		{
			/// <summary>
			/// The TZ value before the test, null if unset; restoring null removes the variable.
			/// </summary>
			readonly string? before = System.Environment.GetEnvironmentVariable("TZ");

			public LocalZone(string zone)
			{
				System.Environment.SetEnvironmentVariable("TZ", zone);
				// .NET on Unix takes the local zone from TZ. Clearing the cache makes
				// TimeZoneInfo.Local and DateTime.Now follow the new zone.
				TimeZoneInfo.ClearCachedData();
			}

			public void Dispose()
			{
				System.Environment.SetEnvironmentVariable("TZ", before);
				TimeZoneInfo.ClearCachedData();
			}
		}

		class CountingHandler(HttpStatusCode status) : HttpMessageHandler
		{
			public int Tries { get; private set; }

			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				// Every call counts as a try and gets a new response with the fixed status.
				Tries++;
				return Task.FromResult(new HttpResponseMessage(status));
			}
		}
	}
}
