using UnityEngine;

namespace UltimateQOL
{
    // Spawn star rolling. Columns 1..10 hold the percent chance of that many stars. For ordinary
    // creatures the columns are scaled by bosses defeated and days lived; bosses are not scaled.
    // A table summing over 100 is scaled down to 100, and whatever remains is the chance of no star.
    internal static class StarTable
    {
        /// <summary>
        /// Shared buffers avoid an allocation per roll; index 0 is never used, so columns line up
        /// with star counts.
        /// </summary>
        private static readonly float[] Buffer = new float[11];
        private static readonly int[] Values = new int[11];

        internal static bool On
        {
            get { return Difficulty.On && Cfg.DfStarTable != null && Cfg.DfStarTable.Value; }
        }

        private static int Of(IntSetting s)
        {
            return s != null ? Mathf.Clamp(s.Value, 0, 100) : 0;
        }

        internal static float Factor(int day, int bosses)
        {
            // Bosses add their percentage linearly: at 20 percent and 3 bosses the factor is 1.6.
            float f = 1f + Of(Cfg.DfScaleBossPct) * Mathf.Max(0, bosses) / 100f;
            int pct = Of(Cfg.DfScaleDayPct);
            int every = Cfg.DfScaleDays != null ? Mathf.Max(0, Cfg.DfScaleDays.Value) : 0;
            // Integer division counts whole periods only: day 25 with a 10 day period and 5
            // percent adds 0.10.
            if (pct > 0 && every > 0 && day > 0) f += pct * (day / every) / 100f;
            return f;
        }

        internal static int BossesDefeated()
        {
            int beaten = 0;
            for (int i = 0; i < BossRules.Bosses.Count; i++)
                if (BossRules.WorldDefeated(BossRules.Bosses[i])) beaten++;
            return beaten;
        }

        // Scales columns 1..10 by the factor and caps their total at 100.
        // The return value is the remainder (>= 0).
        internal static float Compute(int[] table, float factor, float[] chances)
        {
            float sum = 0f;
            for (int c = 1; c <= 10; c++)
            {
                // Negative table entries count as zero, so the sum and the remainder stay within
                // 0..100.
                chances[c] = Mathf.Max(0, table[c]) * factor;
                sum += chances[c];
            }
            if (sum > 100f)
            {
                // Columns keep their ratios when scaled down: 60 and 90 become 40 and 60, leaving
                // no chance of no star.
                float scale = 100f / sum;
                for (int c = 1; c <= 10; c++) chances[c] *= scale;
                sum = 100f;
            }
            return 100f - sum;
        }

        internal static int[] Read(bool boss)
        {
            IntSetting[] settings = boss ? Cfg.DfBossStars : Cfg.DfCreatureStars;
            // The returned array is shared and overwritten by the next call.
            for (int i = 1; i <= 10; i++) Values[i] = Of(settings[i]);
            return Values;
        }

        internal static int Roll(bool boss)
        {
            float factor = boss ? 1f : Factor(BossRules.CurrentDay(), BossesDefeated());
            Compute(Read(boss), factor, Buffer);
            // Random.value can reach 1, giving a roll of 100 that no cumulative total passes, so
            // it lands on no star.
            float roll = Random.value * 100f;
            float acc = 0f;
            for (int s = 1; s <= 10; s++)
            {
                acc += Buffer[s];
                if (roll < acc) return s;
            }
            // Rolls beyond the summed columns are the remainder and mean no star.
            return 0;
        }
    }
}
