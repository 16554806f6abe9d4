/*
 * Data holder for one detected change: series id, event type, identifier, and two optional UTC
 * times.
 */
namespace RenleLio.Aquarius.DataSync
{
    public class DetectedChange
    {
        public Guid TimeSeriesUniqueId { get; set; }

        public DetectedEventType EventType { get; set; }

        public string? TimeSeriesIdentifier { get; set; }

        public DateTimeOffset? FirstPointChangedUtc { get; set; }

        public DateTimeOffset? LastMatchedTimeUtc { get; set; }
    }
}
