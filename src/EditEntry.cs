using System.Collections.Generic;

namespace UltimateQOL
{
    /// <summary>
    /// One recipe or build-cost edit as RecipeEdits reads and writes it. Every field starts
    /// unset: -1 for the numbers, null for the station and the requirement list, so a new
    /// entry with only a key changes nothing.
    /// </summary>
    internal sealed class EditEntry
    {
        internal string Key;
        // -1 leave as is, 0 off, 1 on.
        internal int Enabled = -1;
        // null leave as is, "-" no station.
        internal string Station;
        internal int Level = -1;
        internal int Amount = -1;
        // null leaves the requirements as they are.
        internal List<EditReq> Reqs;

        internal bool Empty
        {
            get { return Enabled < 0 && Station == null && Level < 0 && Amount < 0 && Reqs == null; }
        }

        internal EditEntry Clone()
        {
            EditEntry e = (EditEntry)MemberwiseClone();
            if (Reqs != null)
            {
                e.Reqs = new List<EditReq>(Reqs.Count);
                for (int i = 0; i < Reqs.Count; i++) e.Reqs.Add(Reqs[i].Clone());
            }
            return e;
        }
    }

    /// <summary>One requirement of an edit: item prefab name, amount, extra per level, refunded on deconstruct.</summary>
    internal sealed class EditReq
    {
        internal string Item;
        internal int Amount = 1;
        internal int PerLevel;
        internal bool Recover = true;

        internal EditReq Clone()
        {
            return (EditReq)MemberwiseClone();
        }
    }
}
