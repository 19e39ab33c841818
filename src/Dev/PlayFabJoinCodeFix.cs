using System;
using HarmonyLib;
using Newtonsoft.Json;

namespace Bellero.Dev
{
    // Friends-only sometimes finds the next player's lobby in its search, asks PlayFab for the
    // lobby's join code, and falls over when PlayFab has not got one yet ("JoinCode does not
    // exist"). Afterwards Valheim is stuck: the lobby's data did not include a join code, and
    // RegenerateLobbyJoinCode does nothing because it believes it is already done.
    //
    // Two things go wrong. The exception escapes out of the plugin's own callback, which
    // kills the search the game is running: the player sees "Failed to find LAN or friends
    // game", and then that the search timed out waiting for a PlayFab server - which is
    // PlayFab waiting for a join code that Valheim has given up asking for.
    //
    // So: record what PlayFab says, and catch an exception that would otherwise end things,
    // and ask for another code - which reopens the lobby and gives the search a fresh
    // invitation to consider.
    [HarmonyPatch(typeof(ZPlayFabMatchmaking), "OnCheckJoinCodeSuccess")]
    internal static class PlayFabJoinCodeFix
    {
        /// <summary>
        /// Counts regenerations for the whole process and is never reset, so at most five new codes
        /// are requested however many times the check fails.
        /// </summary>
        private static int _regenerations;

        /// <summary>
        /// Runs before the game's handler and only logs. The serializer exceptions are caught here
        /// so that describing the result can never stop the handler from running.
        /// </summary>
        private static void Prefix(object result)
        {
            try
            {
                Plugin.Log.LogInfo("PlayFab join code check returned: " +
                    JsonConvert.SerializeObject(result, new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        MaxDepth = 6
                    }));
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo("PlayFab join code check: could not describe the result (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Harmony passes whatever the original method threw, or null, and returning null stops it
        /// from being rethrown into the search.
        /// </summary>
        private static Exception Finalizer(Exception __exception, ZPlayFabMatchmaking __instance)
        {
            if (__exception == null)
            {
                return null;
            }

            Plugin.Log.LogWarning("PlayFab join code check threw " + __exception.GetType().Name + ": " +
                __exception.Message + "\n" + __exception.StackTrace);

            // Post-increment: attempts 1 to 5 regenerate, and the sixth and later failures are
            // only logged.
            if (_regenerations++ < 5)
            {
                Plugin.Log.LogWarning("Asking Valheim for a new join code (attempt " + _regenerations + ").");
                try
                {
                    // The method is looked up by name on every call, so a rename in the game
                    // surfaces here as a logged error rather than a load failure.
                    AccessTools.Method(typeof(ZPlayFabMatchmaking), "RegenerateLobbyJoinCode").Invoke(__instance, null);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Could not regenerate the join code: " + e);
                }
            }

            // Swallow it: the search carries on, and Valheim's own machinery can finish what it
            // started if PlayFab eventually answers.
            return null;
        }
    }
}
