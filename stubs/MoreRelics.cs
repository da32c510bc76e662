/*
 * Stand-in for the optional MoreRelics plug-in (ownly.morerelics): its Registry of relic entries,
 * each with a definition (id, bossOnly) and an Available flag that the host may change.
 */
using System.Collections.Generic;
using BepInEx;

namespace MoreRelics
{
    [BepInPlugin("ownly.morerelics", "More Relics", "1.0.0")]
    public sealed class MoreRelicsPlugin : BaseUnityPlugin { }

    public sealed class RelicDef
    {
        public string id;
        public bool bossOnly;
    }

    public sealed class Entry
    {
        public RelicDef Def { get; set; }
        public bool Available { get; set; } = true;
    }

    public static class Registry
    {
        public static List<Entry> Entries = new List<Entry>();

        public static Entry Add(string id, bool bossOnly = false, bool available = true)
        {
            var entry = new Entry { Def = new RelicDef { id = id, bossOnly = bossOnly }, Available = available };
            Entries.Add(entry);
            return entry;
        }
    }
}
