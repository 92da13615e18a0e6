using System.Collections.Generic;

namespace CyvaRa.Wow.Raw
{
    public class RawScaleData
    {
        /// <summary>
        /// Every table here starts null, since no constructor fills them, so callers must check
        /// before indexing.
        /// </summary>
        public Dictionary<int, int[]> Budget { get; set; }

        /// <summary>
        /// Budget for item effects (procs and use effects), much smaller than the stat budgets.
        /// </summary>
        public int EffectBudget { get; set; }


        /// <summary>
        /// Shield armor value
        /// </summary>
        public double[] ShieldArmor { get; set; }


        public double[] Armor { get; set; }



        public double[] OneHandDps { get; set; }

        public double[] OneHandCasterDps { get; set; }

        public double[] TwoHandDps { get; set; }

        public double[] TwoHandCasterDps { get; set; }

        public double[] RangedDps { get; set; }

        public double[] WandDps { get; set; }
    }
}
