using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Bellero.Warden;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Bellero.Watch
{
    /// <summary>
    /// Each character's criminal record. Catches, Realm Warden searches and
    /// seizures, billy club marks and hand-booked lines are filed against the
    /// name in records.json. Admins read it back in chat (record <name>), add
    /// lines by hand (book <name> <offence>), withdraw them (unbook) and strike
    /// lines off (expunge).
    ///
    /// When there is no ledger yet, it is started from the Watch's events.json.
    /// </summary>
    internal static class Records
    {
        private static readonly JsonSerializerSettings Json =
            new JsonSerializerSettings { Formatting = Formatting.Indented };
        private static readonly Regex Searched =
            new Regex(@"^(.+) was searched by the Realm Warden$");
        private static readonly Regex Seized =
            new Regex(@"^The Realm Warden seized (\d+) (\S+) from (.+)$");

        private static List<Offence> _all;
        private static string FilePath =>
            Path.Combine(ServerWatch.DataDir, "records.json");

        // --- commands ---

        public static void RegisterCommands()
        {
            CommandManager.Instance.AddConsoleCommand(new RecordCommand());
            CommandManager.Instance.AddConsoleCommand(new BookCommand());
            CommandManager.Instance.AddConsoleCommand(new UnbookCommand());
            CommandManager.Instance.AddConsoleCommand(new ExpungeCommand());
        }

        public static void Load() => All();

        /// <summary>Picks the ledger up once this instance is running as the server.</summary>
        public static void Tick()
        {
            if (_all == null && ZNet.instance && ZNet.instance.IsServer()) Load();
        }

        // --- the ledger ---

        private static List<Offence> All()
        {
            if (_all != null) return _all;
            bool unreadable = false;
            try
            {
                _all = File.Exists(FilePath)
                    ? JsonConvert.DeserializeObject<List<Offence>>(File.ReadAllText(FilePath))
                    : null;
            }
            catch (Exception ex)
            {
                // An unreadable ledger is kept aside as records.json.bad for repair, not written over.
                Plugin.Log.LogWarning("Records: records.json is unreadable (" + ex.Message + "); starting an empty ledger, the old one kept as records.json.bad.");
                try { File.Copy(FilePath, FilePath + ".bad", true); }
                catch (Exception copy) { Plugin.Log.LogWarning("Records: could not keep records.json aside: " + copy.Message); }
                _all = null;
                unreadable = true;
            }

            // A missing file or a file holding "null" start a fresh ledger from events.json; an
            // unreadable one starts empty, as events.json would bring back expunged lines.
            if (_all == null)
            {
                // The empty list is set before Backfill so that FromEvent and Add inside it see a
                // ledger and do not call back into this loader.
                _all = new List<Offence>();
                if (!unreadable) Backfill();
                Save();
            }
            return _all;
        }

        private static void Save()
        {
            try { File.WriteAllText(FilePath, JsonConvert.SerializeObject(_all, Json)); }
            catch (Exception ex) { Plugin.Log.LogWarning("Records: could not save: " + ex.Message); }
        }

        /// <summary>
        /// Starting a fresh ledger: catches, searches and seizures already in
        /// events.json become offences, so the record has a past and not just a future.
        /// </summary>
        private static void Backfill()
        {
            try
            {
                var file = Path.Combine(ServerWatch.DataDir, "events.json");
                if (!File.Exists(file)) return;
                var events = JsonConvert.DeserializeObject<List<WatchEvent>>(File.ReadAllText(file))
                             ?? new List<WatchEvent>();
                foreach (var e in events)
                    FromEvent(e.When, e.Character, e.Kind, e.Text, save: false);
                Plugin.Log.LogInfo("Records: started with " + _all.Count + " past offences from the Watch log.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Records: backfill failed: " + ex.Message);
            }
        }

        /// <summary>Files a line of the Watch log against the right record.</summary>
        public static void FromEvent(DateTime when, string character, string kind, string text, bool save = true)
        {
            if (kind == "catch")
            {
                // A catch's text is a ';'-separated list of charges; empty pieces and the "also
                // gained while away" notes are dropped, and a catch with nothing left is not filed
                // at all.
                var charges = (text ?? "").Split(';').Select(t => t.Trim())
                    .Where(t => t.Length > 0 && !t.StartsWith("also gained while away")).ToList();
                if (charges.Count > 0)
                    Add(when, character, "caught", string.Join("; ", charges), null, save);
            }
            else if (kind == "warden")
            {
                Match m;
                if ((m = Searched.Match(text ?? "")).Success)
                {
                    // The character comes from the text, not the event's Character field, so the
                    // line is filed under whoever the message names.
                    Add(when, m.Groups[1].Value, "searched", "searched by the Realm Warden", null, save);
                }
                else if ((m = Seized.Match(text ?? "")).Success)
                {
                    var who = m.Groups[3].Value;
                    var thing = m.Groups[1].Value + " " + m.Groups[2].Value;
                    // Consecutive seizures from the same character within two minutes are merged
                    // into one "seized" line, e.g. "seized: 3 Wood, 2 Stone", rather than one line
                    // per item.
                    var last = All().LastOrDefault(o => o.Kind == "seized" && o.Character == who
                        && (when - o.When).TotalMinutes < 2);
                    if (last != null)
                    {
                        last.Text += ", " + thing;
                        if (save) Save();
                    }
                    else Add(when, who, "seized", "seized: " + thing, null, save);
                }
            }
        }

        public static void Add(DateTime when, string character, string kind, string text, string by, bool save = true)
        {
            // A blank name is never filed, so every name in the ledger is non-empty.
            if (string.IsNullOrEmpty(character)) return;
            All().Add(new Offence { When = when, Character = character, Kind = kind, Text = text, By = by });
            if (save) Save();
        }

        /// <summary>A billy club mark, filed at most once a minute per character.</summary>
        public static void Marked(string character, string word)
        {
            if (string.IsNullOrEmpty(character)) return;
            // Uses local time both here and in the stored When, so the one-minute window compares
            // like with like.
            if (All().Any(o => o.Kind == "marked" && o.Character == character && (DateTime.Now - o.When).TotalMinutes < 1)) return;
            Add(DateTime.Now, character, "marked", "marked " + word + " with the billy club", null);
        }

        // --- reading it back ---

        private static List<string> Names() =>
            All().Select(o => o.Character).Distinct().ToList();

        /// <summary>Exact name wins, then the name starts with the text, then it contains it.</summary>
        private static string Find(string query)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0) return null;
            var names = Names();
            // Lookups are case-insensitive; among several partial matches, the first name in
            // ledger order wins, so "ha" may pick a different person than intended.
            return names.FirstOrDefault(n => n.Equals(q, StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(n => n.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(n => n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>record: everyone with marks, or one name's full sheet.</summary>
        public static string Report(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                var rows = All().GroupBy(o => o.Character)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                    .Select(g => string.Format("  {0}: {1} on record, last {2:MMM d}",
                        g.Key, g.Count(), g.Max(o => o.When)))
                    .ToList();
                return rows.Count == 0
                    ? "Criminal records: nobody has a record. A law-abiding realm."
                    : "Criminal records (record <name> for the full sheet):\n" + string.Join("\n", rows);
            }

            var who = Find(query);
            // A name that has never been filed reads as no record, even if that character is
            // online.
            if (who == null)
                return "No criminal record for '" + query.Trim() + "'. Clean as a whistle (or never caught).";

            var offences = All().Where(o => o.Character == who).OrderBy(o => o.When).ToList();
            var lines = new List<string>
            {
                string.Format("<color=#ff4040>CRIMINAL RECORD</color>: {0} ({1} on record)", who, offences.Count),
            };
            // The numbering here is oldest first and is the same numbering Expunge uses, so the
            // sheet's numbers can be passed straight to expunge.
            for (int i = 0; i < offences.Count; i++)
            {
                var o = offences[i];
                lines.Add(string.Format("  {0}. {1:MMM d HH:mm}  {2}  {3}{4}",
                    i + 1, o.When, o.Kind.ToUpperInvariant(), o.Text,
                    o.By != null ? " (booked by " + o.By + ")" : ""));
            }
            lines.Add("  (expunge " + who + " <number> strikes a line)");
            return string.Join("\n", lines);
        }

        /// <summary>book: add a line to someone's record by hand.</summary>
        public static string Book(string args, string by)
        {
            // Only the first space splits, so the name must be one word and the rest of the line
            // is the offence.
            var parts = (args ?? "").Trim().Split(new[] { ' ' }, 2);
            if (parts.Length < 2 || parts[1].Trim().Length == 0)
                return "Usage: book <name> <offence>   e.g. book hakon stole the community carrots";

            // A name already on record is preferred, then a player online now, and otherwise the
            // text is taken as typed so anyone can be booked.
            var who = Find(parts[0]) ?? Online(parts[0]) ?? parts[0];
            Add(DateTime.Now, who, "booked", parts[1].Trim(), by);
            return "Booked " + who + ": " + parts[1].Trim();
        }

        /// <summary>unbook: withdraw the last hand-booked line from a record.</summary>
        public static string Unbook(string query)
        {
            var who = Find(query);
            // Only lines with Kind "booked" can be withdrawn; filed catches, searches, seizures
            // and marks are left alone.
            var last = who == null ? null
                : All().LastOrDefault(o => o.Character == who && o.Kind == "booked");
            if (last == null) return "Nothing hand-booked for '" + query + "' to remove.";
            _all.Remove(last);
            Save();
            return "Removed from " + who + "'s record: " + last.Text;
        }

        /// <summary>
        /// expunge: strike a line off a record, and leave that in the Watch log
        /// so anyone browsing the evidence can see what was removed.
        /// </summary>
        public static string Expunge(string args, string by)
        {
            var parts = (args ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "Usage: expunge <name> [number]   (numbers are on the record sheet; no number = the latest line)";

            int index = 0;
            // A trailing number is read as the line number only when there is more than one word,
            // so a name that is just digits still works as a name.
            var namePart = parts.Length > 1 && int.TryParse(parts[parts.Length - 1], out index)
                ? parts.Take(parts.Length - 1) : parts;
            var who = Find(string.Join(" ", namePart));
            if (who == null) return "No criminal record for '" + string.Join(" ", namePart) + "'.";

            var offences = All().Where(o => o.Character == who).OrderBy(o => o.When).ToList();
            // No number or 0 both mean the latest line, e.g. with 5 lines, index becomes 5.
            if (index == 0) index = offences.Count;              // bare "expunge <name>" takes the latest
            // Negative numbers and numbers past the end are refused with the valid range rather
            // than removing anything.
            if (index < 1 || index > offences.Count)
                return string.Format("{0} has {1} line(s) on record; pick 1 to {2}.", who, offences.Count, offences.Count);

            var o = offences[index - 1];
            // The ledger is saved before the log is written, so a failed log write still leaves
            // the line struck off.
            _all.Remove(o);
            Save();
            try
            {
                File.AppendAllText(Path.Combine(ServerWatch.DataDir, "watch.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1} expunged from {2}'s record: {3} {4:MMM d HH:mm} {5}{6}",
                        DateTime.Now, by, who, o.Kind, o.When, o.Text, Environment.NewLine));
            }
            catch { /* a full disk cannot be allowed to undo the expunging */ }
            return string.Format("Expunged from {0}'s record: {1:MMM d HH:mm} {2} {3}", who, o.When, o.Kind, o.Text);
        }

        /// <summary>A name online right now, so someone not yet on record can be booked.</summary>
        private static string Online(string query)
        {
            var znet = ZNet.instance;
            if (znet is null) return null;
            return znet.GetPeers().Select(p => p.m_playerName)
                .FirstOrDefault(n => n != null && n.StartsWith(query, StringComparison.OrdinalIgnoreCase));
        }

        private class RecordCommand : ConsoleCommand
        {
            public override string Name => "record";
            public override string Help => "Admins: someone's criminal record (record <name>), or everyone with one (record).";
            /// <summary>
            /// The command only forwards its words to the server; the ledger is read and changed
            /// there, never on the asking client.
            /// </summary>
            public override void Run(string[] args) => WardenNet.AskServer("record:" + string.Join(" ", args));
        }
        private class BookCommand : ConsoleCommand
        {
            public override string Name => "book";
            public override string Help => "Admins: add to someone's criminal record. book <name> <offence>";
            public override void Run(string[] args) => WardenNet.AskServer("book:" + string.Join(" ", args));
        }
        private class UnbookCommand : ConsoleCommand
        {
            public override string Name => "unbook";
            public override string Help => "Admins: remove the last hand-booked line from someone's record. unbook <name>";
            public override void Run(string[] args) => WardenNet.AskServer("unbook:" + string.Join(" ", args));
        }
        private class ExpungeCommand : ConsoleCommand
        {
            public override string Name => "expunge";
            public override string Help => "Admins: strike a line off someone's criminal record. expunge <name> [number] (no number = the latest)";
            public override void Run(string[] args) => WardenNet.AskServer("expunge:" + string.Join(" ", args));
        }
    }
}
