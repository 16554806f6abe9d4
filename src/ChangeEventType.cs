/*
 * Numbers the two kinds of change, data and attribute, with fixed values.
 */
namespace RenleLio.Aquarius.DataSync
{
	public enum ChangeEventType
	{
		Data = 0,
		Attribute = 1
	}
}
