/*
 * Two bib upgrade modes: None, which is the zero default, and Always.
 */
namespace CyvaRa.Wow
{
	public enum BibUpgradeModes
	{
		None,
		Always
	}
}
