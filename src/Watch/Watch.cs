using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Bellero.Watch
{
    /// <summary>
    /// One entry per host and character, holding what was last seen of them and their totals across
    /// sessions.
    /// </summary>
    public class PlayerRecord
    {
        public string Host;
        public string Character;
        public long PlayerId;
        public DateTime LastSeen;
        public bool UsedCheats;
        public Snapshot Last;

        /// <summary>When this character's current session began.</summary>
        public DateTime? OnlineSince;
        /// <summary>
        /// Total time online across finished sessions.
        /// </summary>
        public double SecondsOnServer;
        public int Sessions;

        /// <summary>When this character first logged on to this world.</summary>
        public DateTime? FirstSeen;

        /// <summary>Worlds this character has logged in to.</summary>
        public List<string> KnownWorlds = new List<string>();

        /// <summary>Console commands this character has used.</summary>
        public List<string> KnownCommands = new List<string>();

        /// <summary>Values from the last sighting of this character.</summary>
        public Dictionary<string, float> Stats = new Dictionary<string, float>();
    }

    /// <summary>
    /// One line of the Watch log; Records.Backfill reads these from events.json and files them by
    /// Kind.
    /// </summary>
    public class WatchEvent
    {
        public DateTime When;
        public string Character;
        /// <summary>
        /// "catch" and "warden" are the kinds Records files; others are skipped.
        /// </summary>
        public string Kind;
        public string Text;
    }

    public class Incident
    {
        public DateTime When;
        public string Character;
        public string Host;
        public List<string> Charges = new List<string>();
    }
}
