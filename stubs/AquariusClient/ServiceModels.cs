/*
 * Stand-in for the Aquarius client SDK: the Publish requests and responses that the sync reads,
 * with only the members it sets or reads.
 */
using ServiceStack;

namespace Aquarius.TimeSeries.Client.ServiceModels.Publish
{
	public class TimeSeriesDescription
	{
		public Guid UniqueId { get; set; }
		public string? LocationIdentifier { get; set; }
		public string? Parameter { get; set; }
		public bool Publish { get; set; }
	}

	public class TimeSeriesPoint
	{
		public PointTimestamp Timestamp { get; set; } = new PointTimestamp();
		public PointValue Value { get; set; } = new PointValue();
	}

	public class PointTimestamp
	{
		public DateTimeOffset DateTimeOffset { get; set; }
	}

	public class PointValue
	{
		public double? Numeric { get; set; }
	}

	public class TimeSeriesDataCorrectedServiceRequest : IReturn<TimeSeriesDataCorrectedServiceResponse>
	{
		public Guid TimeSeriesUniqueId { get; set; }
		public DateTimeOffset? QueryFrom { get; set; }
		public DateTimeOffset? QueryTo { get; set; }
		public string? GetParts { get; set; }
	}

	public class TimeSeriesDataCorrectedServiceResponse
	{
		public List<TimeSeriesPoint> Points { get; set; } = [];
	}

	public class TimeSeriesDescriptionListByUniqueIdServiceRequest : IReturn<TimeSeriesDescriptionListByUniqueIdServiceResponse>
	{
		public List<Guid>? TimeSeriesUniqueIds { get; set; }
	}

	public class TimeSeriesDescriptionListByUniqueIdServiceResponse
	{
		public List<TimeSeriesDescription>? TimeSeriesDescriptions { get; set; }
	}

	public class TimeSeriesUniqueIdListServiceRequest : IReturn<TimeSeriesUniqueIdListServiceResponse>
	{
		public DateTime? ChangesSinceToken { get; set; }
		public string? ChangeEventType { get; set; }
		public string? LocationIdentifier { get; set; }
		public string? Parameter { get; set; }
		public bool? Publish { get; set; }
	}

	public class TimeSeriesUniqueIdListServiceResponse
	{
		public DateTime? NextToken { get; set; }
		public bool? TokenExpired { get; set; }
		public List<TimeSeriesUniqueIdChange> TimeSeriesUniqueIds { get; set; } = [];
	}

	public class TimeSeriesUniqueIdChange
	{
		public Guid UniqueId { get; set; }
		public DateTimeOffset? FirstPointChanged { get; set; }
	}
}
