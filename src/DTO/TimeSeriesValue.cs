/*
 * Defines the JSON shapes exchanged with the reporting API: a base time-series point, an insert
 * copy of it, an update that adds the row Id, and a paged result whose items carry audit fields.
 * The insert and update constructors copy timestamp, value and period from a source point, so
 * points read from Aquarius can be sent as they are.
 */
using Newtonsoft.Json;

namespace RenleLio.Aquarius.DataSync.DTO
{
    public class TimeSeriesValue
	{
		[JsonProperty("timeSeriesDescriptionId")]
		public Guid TimeSeriesDescriptionId { get; set; }

		[JsonProperty("time")]
		public DateTime TimeStamp { get; set; }

		[JsonProperty("period")]
		public int Period { get; set; }

		[JsonProperty("value")]
		public double Value { get; set; }
	}

	public class TimeSeriesValueInsert : TimeSeriesValue
	{
		public TimeSeriesValueInsert(TimeSeriesValue tsv)
		{
			this.TimeSeriesDescriptionId = tsv.TimeSeriesDescriptionId;
			this.TimeStamp = tsv.TimeStamp;
			this.Value = tsv.Value;
			this.Period = tsv.Period;
		}
	}

	public class TimeSeriesValueResult
	{
		public TimeSeriesValueResult()
		{
			// Starts empty, so a response without an items key still yields an empty list rather
			// than null.
			Items = [];
		}

		[JsonProperty("items")]
		public List<TimeSeriesValueResultItem> Items { get; set; }
		[JsonProperty("totalCount")]
		public int TotalCount { get; set; }
	}

	public class TimeSeriesValueResultItem : TimeSeriesValue
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("creationTime")]
		public DateTime CreationTime { get; set; }

		[JsonProperty("creatorId")]
		public Guid CreatorId { get; set; }

		[JsonProperty("lastModificationTime")]
		public DateTime? LastModificationTime { get; set; }

		[JsonProperty("lastModifierId")]
		public Guid? LastModifierId { get; set; }

		[JsonProperty("isDeleted")]
		public bool IsDeleted { get; set; }

		[JsonProperty("deleterId")]
		public Guid? DeleterId { get; set; }

		[JsonProperty("deletionTime")]
		public DateTime? DeletionTime { get; set; }
	}

	public class TimeSeriesValueUpdate : TimeSeriesValue
	{
		public TimeSeriesValueUpdate(Guid id, TimeSeriesValue tsv) {

			this.Id = id;
			this.TimeSeriesDescriptionId = tsv.TimeSeriesDescriptionId;
			this.TimeStamp = tsv.TimeStamp;
			this.Value = tsv.Value;
			this.Period = tsv.Period;
		
		}

		/// <summary>
		/// Takes the series id separately, so the update can carry the id from the API row while
		/// the timestamp, value and period come from tsv.
		/// </summary>
		public TimeSeriesValueUpdate(Guid id, Guid tsId, TimeSeriesValue tsv)
		{

			this.Id = id;
			this.TimeSeriesDescriptionId = tsId;
			this.TimeStamp = tsv.TimeStamp;
			this.Value = tsv.Value;
			this.Period = tsv.Period;

		}

		[JsonProperty("id")]
		public Guid Id { get; set; }
	}

}
