using Aquarius.TimeSeries.Client.ServiceModels.Publish;
using RenleLio.Aquarius.DataSync.DTO;

namespace RenleLio.Aquarius.DataSync
{
    static public class TimeSeriesPointExtensions
    {
        public static TimeSeriesValue? GetTimeSeriesValue(this TimeSeriesPoint dataPoint, Guid tsId)
        {
            var timeStamp = dataPoint.Timestamp.DateTimeOffset.AddHours(-1); //subtract 1 hour to go from HE format 1-24 to 0-23 format. Aquarius stores timestamps in the 1-24 HE format where hour ending at 1 is the first 1 hour period of the day. It belongs to the previous day.
            var value = (double)dataPoint.Value.Numeric!;

            if (double.IsNaN(value)) return null;

            return new TimeSeriesValue()
            {
                TimeSeriesDescriptionId = tsId,
                TimeStamp = timeStamp.UtcDateTime,
                Period = timeStamp.Hour + 1,
                Value = value
            };
        }
    }
}
