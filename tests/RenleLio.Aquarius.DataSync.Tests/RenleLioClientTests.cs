using RenleLio.Aquarius.DataSync.DTO;

namespace RenleLio.Aquarius.DataSync.Tests
{
	public class RenleLioClientTests
	{
		[Fact]
		public async Task Inserted_and_updated_rows_read_back_once_each_with_new_values()
		{
			await using var api = await StandIns.ReportingApi();
			var client = new RenleLioClient(StandIns.Connection(api));
			var id = Guid.NewGuid();
			var start = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
			TimeSeriesValue Value(int hour, double value) => new TimeSeriesValue { TimeSeriesDescriptionId = id, TimeStamp = start.AddHours(hour), Period = hour + 1, Value = value };

			// Four rows for hours 0 to 3: three in one batch and one alone.
			await client.InsertBatch([new(Value(0, 1.0)), new(Value(1, 2.0)), new(Value(2, 3.0))]);
			await client.Insert(new(Value(3, 4.0)));
			// Both ends of the window count, so all four rows come back in time order.
			var inserted = (await client.GetData(id, start, start.AddHours(3)))!;

			await client.UpdateBatch([new(inserted[0].Id, Value(0, 10.0)), new(inserted[1].Id, Value(1, 20.0))]);
			await client.Update(new(inserted[3].Id, Value(3, 40.0)));
			var read = (await client.GetData(id, start, start.AddHours(3)))!;

			Assert.Equal(inserted.Select(r => r.Id), read.Select(r => r.Id));
			// Hour 2 was left alone and keeps 3.0. The ids match, so the updates rewrote rows
			// rather than adding them.
			Assert.Equal([10.0, 20.0, 3.0, 40.0], read.Select(r => r.Value));
		}

		[Fact]
		public async Task Refused_sign_in_and_API_errors()
		{
			await using var api = await StandIns.ReportingApi();

			// The client signs in as it is built, so a wrong password throws from the constructor.
			var refused = Assert.Throws<Exception>(() => new RenleLioClient(StandIns.Connection(api, password: "wrong")));
			Assert.Equal("Error obtaining access token", refused.Message);

			var client = new RenleLioClient(StandIns.Connection(api, maxResultCount: 0));
			Assert.Null(await client.GetData(Guid.NewGuid(), DateTime.UtcNow.AddHours(-1), DateTime.UtcNow));
		}
	}
}
