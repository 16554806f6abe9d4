/*
 * Holds the settings for one reporting API target: a name, its environment, and the endpoint,
 * credentials and MaxResultCount passed to its client.
 */
using System.Diagnostics.CodeAnalysis;

namespace RenleLio.Aquarius.DataSync.Config
{
    public class APIConfiguration
	{
		public required string Name { get; set; }
		public required Environment Environment { get; set; }

		public required APIConnection Connection { get; set; }
	}

	public class APIConnection
	{
		public required string ApiEndpoint { get; set; }
		public required string ClientId { get; set; }
		public required string ClientSecret { get; set; }
		public required string UserName { get; set; }
		public required string Password { get; set; }
		public required int MaxResultCount { get; set; }
	}
}
