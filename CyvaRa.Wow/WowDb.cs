namespace CyvaRa.Wow
{
    /// <summary>
    /// The database that holds the game data, strategies and guides.
    /// </summary>
    public interface IWowDatabase : INoSqlDatabase { }

    /// <summary>
    /// Blob names in the game data database.
    /// </summary>
    public static class WowDb
    {
        /// <summary>
        /// Each data set is stored once per data version, e.g. "rawitemdata-42".
        /// </summary>
        public static string BlobIdRawItemData(int version) => $"rawitemdata-{version}";

        public static string BlobIdItemData(int version) => $"items-{version}";

        public static string BlobIdSpellData(int version) => $"spells-{version}";

        public static string BlobIdTalentData(int version) => $"talents-{version}";

        /// <summary>
        /// One blob per compared log, e.g. "logcompare/DruidBalance_Single/abc123".
        /// </summary>
        public static string BlobIdGuideLogCompare(SubSpecs subspec, bool aoe, string reportId) => $"logcompare/{subspec}_{(aoe ? "AoE" : "Single")}/{reportId}";

        /// <summary>
        /// One blob per rotation pair, e.g. "rotations/DruidBalance_AoE/base_test".
        /// </summary>
        public static string BlobIdGuideRotations(SubSpecs subspec, bool aoe, string baseRotation, string rotation) => $"rotations/{subspec}_{(aoe ? "AoE" : "Single")}/{baseRotation}_{rotation}";
    }
}
