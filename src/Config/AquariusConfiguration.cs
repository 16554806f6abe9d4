/*
 * Holds the Aquarius host and login, a state path, and the series ids whose descriptions the
 * hourly job loads; the id list defaults to empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime;

namespace RenleLio.Aquarius.DataSync.Config
{
	public class AquariusConfiguration
	{
		public required string UserName { get; set; }
		public required string Password { get; set; }
		public required string HostName { get; set; }
		public required string ChangesSinceStatePath { get; set; }
		public List<Guid> TimeSeries { get; set; } = [];
	}

	public class DataMappingConfiguration : Dictionary<string, string>
	{
	}
}
