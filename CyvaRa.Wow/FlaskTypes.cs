/*
 * Flask kinds: None (the zero default), PrimaryStat and Stamina.
 */
namespace CyvaRa.Wow
{
	public enum FlaskTypes
	{
		None,
		PrimaryStat,
		Stamina
	}
}
