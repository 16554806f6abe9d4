/*
 * Stand-in for the Aquarius client SDK: signs in to an Aquarius server with a user name and
 * password and hands out the Publish service client, which sends the session token with every
 * request. Disposing the client ends its session.
 */
using ServiceStack;

namespace Aquarius.TimeSeries.Client
{
	public interface IAquariusClient : IDisposable
	{
		JsonServiceClient Publish { get; }

		JsonServiceClient CloneAuthenticatedClientWithOverrideMethod(JsonServiceClient serviceClient, string method);
	}

	public class AquariusClient : IAquariusClient
	{
		private readonly string url;
		private readonly string sessionToken;

		public JsonServiceClient Publish { get; }

		private AquariusClient(string url, string sessionToken)
		{
			this.url = url;
			this.sessionToken = sessionToken;
			Publish = new JsonServiceClient(url.TrimEnd('/') + "/Publish", sessionToken);
		}

		public static IAquariusClient CreateConnectedClient(string url, string username, string password)
		{
			using var sessionClient = new JsonServiceClient(url);
			var sessionToken = sessionClient.Send<string>(HttpMethod.Post.Method, "session", new { Username = username, Password = password });

			return new AquariusClient(url, sessionToken);
		}

		public JsonServiceClient CloneAuthenticatedClientWithOverrideMethod(JsonServiceClient serviceClient, string method)
		{
			return new JsonServiceClient(serviceClient.BaseUrl, sessionToken, method);
		}

		public void Dispose()
		{
			using var sessionClient = new JsonServiceClient(url, sessionToken);
			sessionClient.Send<string>(HttpMethod.Delete.Method, "session", null);
			Publish.Dispose();
		}
	}
}
