using AquariusServer;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using RenleLio.Aquarius.DataSync.Config;
using ReportingApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenleLio.Aquarius.DataSync.Tests
{
	// Starts the stand-ins of stubs/ in this process on free loopback ports.
	static class StandIns
	{
		public static readonly string SampleData = Path.Combine(AppContext.BaseDirectory, "sample-data.json");

		/// <summary>
		/// Ids in file order, read once when the class is first used.
		/// </summary>
		public static readonly List<Guid> SampleIds = JArray.Parse(File.ReadAllText(SampleData)).Select(s => (Guid)s["UniqueId"]!).ToList();

		public static Task<WebApplication> Aquarius(string dataFile, Action<WebApplication>? setUp = null)
		{
			var app = AquariusServerApp.Build(["--DataFile", dataFile, "--UserName", "aquser", "--Password", "aqpass", .. Loopback]);
			// setUp runs before StartAsync, so middleware it adds is in place for the first
			// request.
			setUp?.Invoke(app);
			return Start(app);
		}

		public static Task<WebApplication> ReportingApi()
		{
			return Start(ReportingApiApp.Build(["--ClientId", "datasync", "--ClientSecret", "secret", "--UserName", "apiuser", "--Password", "apipass", .. Loopback]));
		}

		public static APIConnection Connection(WebApplication api, string password = "apipass", int maxResultCount = 1000)
		{
			return new APIConnection { ApiEndpoint = api.Urls.Single() + "/", ClientId = "datasync", ClientSecret = "secret", UserName = "apiuser", Password = password, MaxResultCount = maxResultCount };
		}

		/// <summary>
		/// Port 0 lets the system pick a free port, and Urls reports the real one once started.
		/// </summary>
		static readonly string[] Loopback = ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning"];

		static async Task<WebApplication> Start(WebApplication app)
		{
			await app.StartAsync();
			return app;
		}
	}
}
