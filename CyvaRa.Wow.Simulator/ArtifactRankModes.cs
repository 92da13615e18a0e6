/*
 * Lists five artifact rank modes, with None as the default zero value.
 */
namespace CyvaRa.Wow.Simulator
{
    public enum ArtifactRankModes
    {
        None,
        Next,
        Minor,
        Relic,
        Path,
    }
}
