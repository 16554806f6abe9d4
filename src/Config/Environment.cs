/*
 * Lists the deployment stages an API configuration can be tagged with.
 */
namespace RenleLio.Aquarius.DataSync.Config
{
	public enum Environment
	{
		Development,
		Testing,
		Staging,
		Production
	}
}
