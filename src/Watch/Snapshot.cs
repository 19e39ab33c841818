/*
 * Holds one reading of a player: their character, cheat flag, known worlds and commands, stats and
 * each inventory item. ToPackage and FromPackage write and read the fields in one fixed order
 * behind a leading format number, so both must change together. Null strings are written as empty
 * ones, so a round trip turns null into "". Totals folds separate stacks into one count per item
 * name for comparing two readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellero.Watch
{
    // What a player is carrying, their character and whether they played with cheats on,
    // packed into one ZPackage.
    public class ItemEntry
    {
        public string Name;
        /// <summary>
        /// Size of one stack; Totals adds stacks that share a name, so Wood 50 and Wood 30 give
        /// Wood 80.
        /// </summary>
        public int Stack;
        public int Quality;
        public bool Cheated;
        public string Crafter;
    }

    public class Snapshot
    {
        /// <summary>
        /// First int in every package; a package that starts with any other value is rejected
        /// whole.
        /// </summary>
        public const int Format = 1;

        public string Kind;
        public long PlayerId;
        public string Character;
        public bool UsedCheats;
        public List<string> KnownWorlds = new List<string>();
        public List<string> KnownCommands = new List<string>();
        public Dictionary<string, float> Stats = new Dictionary<string, float>();
        public List<ItemEntry> Items = new List<ItemEntry>();

        // Name -> total stack (whole inventory), for comparing one pull with another.
        public Dictionary<string, int> Totals() =>
            Items.GroupBy(i => i.Name).ToDictionary(g => g.Key, g => g.Sum(i => i.Stack));

        public ZPackage ToPackage()
        {
            ZPackage p = new ZPackage();
            p.Write(Format);
            // Strings are written in the same order FromPackage reads them; inserting a field here
            // without matching it there misaligns every later read.
            p.Write(Kind ?? "");
            p.Write(PlayerId);
            p.Write(Character ?? "");
            p.Write(UsedCheats);
            WriteList(p, KnownWorlds);
            WriteList(p, KnownCommands);
            p.Write(Stats.Count);
            foreach (var kv in Stats)
            {
                p.Write(kv.Key);
                p.Write(kv.Value);
            }
            p.Write(Items.Count);
            foreach (ItemEntry i in Items)
            {
                p.Write(i.Name ?? "");
                p.Write(i.Stack);
                p.Write(i.Quality);
                p.Write(i.Cheated);
                p.Write(i.Crafter ?? "");
            }
            return p;
        }

        public static Snapshot FromPackage(ZPackage p)
        {
            // A format mismatch returns null rather than throwing, so callers must check for null.
            if (p.ReadInt() != Format) return null;
            Snapshot s = new Snapshot();
            s.Kind = p.ReadString();
            s.PlayerId = p.ReadLong();
            s.Character = p.ReadString();
            s.UsedCheats = p.ReadBool();
            s.KnownWorlds = ReadList(p);
            s.KnownCommands = ReadList(p);
            int n = p.ReadInt();
            // Stats are read as key and float pairs, matching the Write(float) calls in ToPackage.
            for (int i = 0; i < n; i++) s.Stats[p.ReadString()] = p.ReadSingle();
            n = p.ReadInt();
            for (int i = 0; i < n; i++)
            {
                s.Items.Add(new ItemEntry
                {
                    Name = p.ReadString(),
                    Stack = p.ReadInt(),
                    Quality = p.ReadInt(),
                    Cheated = p.ReadBool(),
                    Crafter = p.ReadString()
                });
            }
            return s;
        }

        private static void WriteList(ZPackage p, List<string> list)
        {
            p.Write(list.Count);
            foreach (string s in list) p.Write(s ?? "");
        }

        private static List<string> ReadList(ZPackage p)
        {
            var list = new List<string>();
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) list.Add(p.ReadString());
            return list;
        }
    }
}
