/*
 * Names the events a sync can detect, from full sync to deletion.
 */
namespace RenleLio.Aquarius.DataSync
{
	public enum DetectedEventType
	{
		FullSync,
		AttributeChanged,
		DataChanged,
		Deleted
	}
}
