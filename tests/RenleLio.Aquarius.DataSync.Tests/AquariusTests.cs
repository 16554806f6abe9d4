using Aquarius.TimeSeries.Client;
using Aquarius.TimeSeries.Client.ServiceModels.Publish;

namespace RenleLio.Aquarius.DataSync.Tests
{
	public class AquariusTests
	{
		[Fact]
		public async Task FetchAllSeriesDescriptions_keeps_every_batch_of_400_and_GetData_reads_a_window()
		{
			await using var aquarius = await StandIns.Aquarius(StandIns.SampleData);
			var client = AquariusClient.CreateConnectedClient(aquarius.Urls.Single(), "aquser", "aqpass");

			// The sample ids sit at 0, 450 and 899, one in each block of 400 (0–399, 400–799,
			// 800–899). A dropped batch would therefore drop a key. The random ids match no
			// series, so the keys must be exactly the sample ids.
			var ids = Enumerable.Range(0, 900).Select(_ => Guid.NewGuid()).ToList();
			ids[0] = StandIns.SampleIds[0];
			ids[450] = StandIns.SampleIds[1];
			ids[899] = StandIns.SampleIds[2];
			var descriptions = client.FetchAllSeriesDescriptions(ids);

			Assert.Equal(StandIns.SampleIds.Order(), descriptions.Keys.Order());
			Assert.Equal("RIVER-01", descriptions[StandIns.SampleIds[0]].LocationIdentifier);

			var hour = new DateTimeOffset(DateTime.UtcNow.Ticks / TimeSpan.TicksPerHour * TimeSpan.TicksPerHour, TimeSpan.Zero);
			var points = client.GetData(StandIns.SampleIds[0], hour.AddHours(-10), hour.AddHours(-5));

			// Both ends of the window count: hours 10 down to 5 back give six points, reversed
			// into ascending time.
			Assert.Equal(Enumerable.Range(5, 6).Select(h => hour.AddHours(-h)).Reverse(), points.Select(p => p.Timestamp.DateTimeOffset));
		}

		[Fact]
		public void GetTimeSeriesValue_shifts_hour_ending_to_hour_beginning_and_drops_NaN()
		{
			var id = Guid.NewGuid();
			TimeSeriesPoint Point(int hour, double value) => new TimeSeriesPoint { Timestamp = { DateTimeOffset = new DateTimeOffset(2026, 12, 18, hour, 0, 0, TimeSpan.Zero) }, Value = { Numeric = value } };

			var first = Point(1, 4.5).GetTimeSeriesValue(id)!;
			// 01:00 UTC, the hour ending at 1, becomes the hour beginning 00:00 with period 1.
			Assert.Equal((new DateTime(2026, 12, 18, 0, 0, 0), 1, 4.5, id), (first.TimeStamp, first.Period, first.Value, first.TimeSeriesDescriptionId));

			var last = Point(0, 2.0).GetTimeSeriesValue(id)!;
			// Midnight ends the previous day's 24th hour.
			Assert.Equal((new DateTime(2026, 12, 17, 23, 0, 0), 24), (last.TimeStamp, last.Period));

			// 03:00 at +02:00 is 01:00 UTC. The timestamp is again the UTC hour beginning, 00:00,
			// while the period, 3, follows the hour on the point's own clock.
			var east = new TimeSeriesPoint { Timestamp = { DateTimeOffset = new DateTimeOffset(2026, 12, 18, 3, 0, 0, TimeSpan.FromHours(2)) }, Value = { Numeric = 1.0 } }.GetTimeSeriesValue(id)!;
			Assert.Equal((new DateTime(2026, 12, 18, 0, 0, 0), 3), (east.TimeStamp, east.Period));

			Assert.Null(Point(3, double.NaN).GetTimeSeriesValue(id));
		}
	}
}
