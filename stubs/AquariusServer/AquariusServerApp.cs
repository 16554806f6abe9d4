/*
 * Stand-in for the Aquarius time-series server. It signs users in from its UserName and Password
 * settings, signs them out again, and answers the Publish requests of the client SDK stand-in
 * (series descriptions, corrected points, changed series) from the JSON file named by its
 * DataFile setting.
 */
using Aquarius.TimeSeries.Client.ServiceModels.Publish;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AquariusServer
{
	public static class AquariusServerApp
	{
		public static void Main(string[] args)
		{
			Build(args).Run();
		}

		public static WebApplication Build(string[] args)
		{
			var app = WebApplication.CreateBuilder(args).Build();
			var settings = app.Configuration;
			var data = new SeriesData(settings["DataFile"]!, TimeSpan.FromDays(settings.GetValue("HistoryDays", 7)));
			var sessions = new HashSet<string>();

			app.UseHttpMethodOverride();
			app.Use(async (context, next) =>
			{
				bool signedIn;
				lock (sessions) signedIn = context.Request.Path == "/session" || sessions.Contains(context.Request.Headers["X-Authentication-Token"].ToString());
				if (signedIn) await next(); else context.Response.StatusCode = 401;
			});
			app.UseRouting();

			app.MapPost("/session", async (HttpRequest request) =>
			{
				var credentials = await Read<JObject>(request);
				if ((string?)credentials["Username"] != settings["UserName"] || (string?)credentials["Password"] != settings["Password"])
				{
					return Results.Text("Invalid user name or password", statusCode: 401);
				}

				var token = Guid.NewGuid().ToString("N");
				lock (sessions) sessions.Add(token);
				return Json(token);
			});

			app.MapDelete("/session", (HttpRequest request) =>
			{
				lock (sessions) return sessions.Remove(request.Headers["X-Authentication-Token"].ToString()) ? Results.Ok() : Results.StatusCode(401);
			});

			app.MapGet("/Publish/TimeSeriesDescriptionListByUniqueId", async (HttpRequest request) =>
			{
				var ids = (await Read<TimeSeriesDescriptionListByUniqueIdServiceRequest>(request)).TimeSeriesUniqueIds ?? [];
				return Json(new TimeSeriesDescriptionListByUniqueIdServiceResponse
				{
					TimeSeriesDescriptions = data.Series().Where(s => ids.Contains(s.UniqueId)).Select(s => s.Description()).ToList()
				});
			});

			app.MapGet("/Publish/TimeSeriesDataCorrected", async (HttpRequest request) =>
			{
				// GetParts is never read, so the reply always carries points alone, whereas the
				// real server also returns the series metadata unless PointsOnly is asked for.
				var query = await Read<TimeSeriesDataCorrectedServiceRequest>(request);
				var series = data.Series().SingleOrDefault(s => s.UniqueId == query.TimeSeriesUniqueId);
				if (series == null) return Results.Text($"Unknown time series {query.TimeSeriesUniqueId}", statusCode: 404);

				return Json(new TimeSeriesDataCorrectedServiceResponse
				{
					Points = series.Points.Values
						.Where(p => (query.QueryFrom == null || p.Time >= query.QueryFrom) && (query.QueryTo == null || p.Time <= query.QueryTo))
						.OrderBy(p => p.Time)
						.Select(p => new TimeSeriesPoint { Timestamp = { DateTimeOffset = p.Time }, Value = { Numeric = p.Value } })
						.ToList()
				});
			});

			app.MapGet("/Publish/TimeSeriesUniqueIdList", async (HttpRequest request) =>
			{
				// ChangeEventType is never read, so a series is listed only when a point value
				// changed, whatever type is asked for; the real server can also report attribute
				// changes and filter by event type.
				var query = await Read<TimeSeriesUniqueIdListServiceRequest>(request);
				var now = DateTime.UtcNow;
				if (query.ChangesSinceToken < now - data.History) return Json(new TimeSeriesUniqueIdListServiceResponse { NextToken = now, TokenExpired = true });

				return Json(new TimeSeriesUniqueIdListServiceResponse
				{
					NextToken = now,
					TimeSeriesUniqueIds = data.Series()
						.Where(s => (query.LocationIdentifier == null || s.LocationIdentifier == query.LocationIdentifier)
							&& (query.Parameter == null || s.Parameter == query.Parameter)
							&& (query.Publish == null || s.Publish == query.Publish))
						.Select(s => new TimeSeriesUniqueIdChange
						{
							UniqueId = s.UniqueId,
							FirstPointChanged = s.Points.Values.Where(p => p.Changed > (query.ChangesSinceToken ?? DateTime.MinValue)).Min(p => (DateTimeOffset?)p.Time)
						})
						.Where(c => c.FirstPointChanged != null)
						.ToList()
				});
			});

			return app;
		}

		// A request's values come in its JSON body, or else in its query string.
		static async Task<T> Read<T>(HttpRequest request)
		{
			var body = await new StreamReader(request.Body).ReadToEndAsync();
			if (body.Length > 0) return JsonConvert.DeserializeObject<T>(body)!;

			return new JObject(request.Query.Select(q => new JProperty(q.Key, q.Value.ToString()))).ToObject<T>()!;
		}

		static IResult Json(object value)
		{
			return Results.Text(JsonConvert.SerializeObject(value), "application/json");
		}
	}

	public class Series : TimeSeriesDescription
	{
		// Each point is [hours before the stand-in's start hour, value].
		[JsonProperty("Points")]
		public List<double[]> FilePoints { get; set; } = [];

		[JsonIgnore]
		public Dictionary<DateTimeOffset, StoredPoint> Points { get; } = [];

		public TimeSeriesDescription Description()
		{
			return new TimeSeriesDescription { UniqueId = UniqueId, LocationIdentifier = LocationIdentifier, Parameter = Parameter, Publish = Publish };
		}
	}

	public record StoredPoint(DateTimeOffset Time, double Value, DateTime Changed);

	// Holds the data file's series and when each point was last seen to change; reads the file
	// again whenever its write time changes.
	public class SeriesData(string path, TimeSpan history)
	{
		private readonly DateTimeOffset startHour = new DateTimeOffset(DateTime.UtcNow.Ticks / TimeSpan.TicksPerHour * TimeSpan.TicksPerHour, TimeSpan.Zero);
		private DateTime readWriteTime;
		private List<Series> series = [];

		public TimeSpan History { get; } = history;

		public List<Series> Series()
		{
			lock (this)
			{
				var writeTime = File.GetLastWriteTimeUtc(path);
				if (writeTime == readWriteTime) return series;

				var now = DateTime.UtcNow;
				var read = JsonConvert.DeserializeObject<List<Series>>(File.ReadAllText(path))!;
				readWriteTime = writeTime;
				foreach (var s in read)
				{
					var before = series.SingleOrDefault(b => b.UniqueId == s.UniqueId)?.Points ?? [];
					foreach (var point in s.FilePoints)
					{
						var time = startHour.AddHours(-point[0]);
						var seen = before.GetValueOrDefault(time);
						s.Points[time] = seen?.Value == point[1] ? seen : new StoredPoint(time, point[1], now);
					}
				}

				return series = read;
			}
		}
	}
}
