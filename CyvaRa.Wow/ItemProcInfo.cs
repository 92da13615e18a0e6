namespace CyvaRa.Wow
{
    /// <summary>
    /// How a trinket's stat proc or on-use works: one of Chance, Rppm or Use applies.
    /// </summary>
    public class ItemProcInfo
    {
        /// <summary>
        /// Stat amount, scaled with the item level unless IsStatic.
        /// </summary>
        public double ScaleAmount { get; set; }
        public bool IsStatic { get; set; }
        public WowStats Stat { get; set; }
        public int DurationMs { get; set; }
        public int CooldownMs { get; set; }
        /// <summary>
        /// Chance per triggering event, from 0 to 1.
        /// </summary>
        public double Chance { get; set; }
        /// <summary>
        /// Real procs per minute.
        /// </summary>
        public double Rppm { get; set; }
        /// <summary>
        /// True for an on-use effect.
        /// </summary>
        public bool Use { get; set; }
        public TrinketProcEventCategories TriggeringEvents { get; set; }
    }
}
