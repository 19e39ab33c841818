/*
 * Counts frames, sums Time.deltaTime and keeps the longest frame on each Tick, which must be
 * called once per frame. Once sixty seconds have built up, it logs the average rate and the
 * slowest frame, then clears all three for the next minute.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Bellero.Dev
{
    /// <summary>Logs the frame rate once a minute while PerfLog is on, for lag hunting.</summary>
    internal static class Perf
    {
        public static ConfigEntry<bool> PerfLog;
        private static int _frames;
        private static float _seconds;
        private static float _slowest;

        public static void Bind(ConfigFile cfg)
        {
            PerfLog = cfg.Bind("Dev", "PerfLog", false,
                "Log the frame rate once a minute: average frames per second and the slowest frame (for lag hunting).");
        }

        public static void Tick()
        {
            // Turning PerfLog off leaves the counters as they are, so the next window also
            // includes the frames counted before.
            if (PerfLog == null || !PerfLog.Value) return;
            _frames++;
            _seconds += Time.deltaTime;
            if (Time.deltaTime > _slowest) _slowest = Time.deltaTime;
            if (_seconds < 60f) return;
            Plugin.Log.LogInfo($"Perf: {_frames / _seconds:0.0} fps average over {_seconds:0} s, slowest frame {_slowest * 1000f:0} ms.");
            _frames = 0;
            _seconds = 0f;
            _slowest = 0f;
        }
    }
}
