using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Game;
using Mafi.Unity;
using Mafi.Core.SaveGame;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Switch-campaign-performance patches. Applied before the campaign UI is opened.
    /// </summary>
    public static class SwitchPerformancePatches
    {
        // Set while a save switch is loading.
        public static bool s_inSwitchLoad;
        // Number of switches since the last cleanup.
        public static int s_switchesSinceCleanup;
        private const int CLEANUP_EVERY_N_SWITCHES = 5;

        private static bool s_applied;
        private static HarmonyLib.Harmony s_persistentHarmony;

        public static void Apply(HarmonyLib.Harmony parent)
        {
            if (s_applied) return;
            // Separate Harmony instance that is kept for the lifetime of the process.
            s_persistentHarmony = new HarmonyLib.Harmony("com.worldgen-plus-plus.perf-persistent");
            var harmony = s_persistentHarmony;
            try
            {
                {
                    // Picked by exact signature; the ref parameters need MakeByRefType to match.
                    var m = AccessTools.Method(typeof(Mafi.Core.SaveGame.SaveLoadFileUtils), "ValidateChecksum",
                        new[] { typeof(string), typeof(Mafi.Core.SaveGame.SaveHeader).MakeByRefType(), typeof(Mafi.Option<Exception>).MakeByRefType(), typeof(bool) });
                    if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(SwitchPerformancePatches), nameof(ValidateChecksumPrefix)));
                    else Debug.Log("[WG++] SwitchPerf: ValidateChecksum method not found");
                }
                {
                    // Mafi.Unity assembly → internal class Main, private method cleanupRootScene.
                    var t = AccessTools.TypeByName("Mafi.Unity.Main");
                    var m = AccessTools.Method(t, "cleanupRootScene");
                    if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(SwitchPerformancePatches), nameof(CleanupRootScenePrefix)));
                    else Debug.Log("[WG++] SwitchPerf: cleanupRootScene method not found");
                }
                {
                    var t = AccessTools.TypeByName("Mafi.Unity.AssetsDb");
                    var m = AccessTools.Method(t, "LoadAllRegisteredAssets");
                    if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(SwitchPerformancePatches), nameof(LoadAllRegisteredAssetsPrefix)));
                    else Debug.Log("[WG++] SwitchPerf: LoadAllRegisteredAssets method not found");
                }
                {
                    // BuildLoadedGameTimeSliced — in a switch, read the save from the prewarmed in-memory buffer.
                    var t = AccessTools.TypeByName("Mafi.Core.Game.GameBuilder");
                    var m = t != null ? AccessTools.Method(t, "BuildLoadedGameTimeSliced") : null;
                    if (m != null) harmony.Patch(m, prefix: new HarmonyMethod(typeof(SwitchPerformancePatches), nameof(BuildLoadedGameTimeSlicedPrefix)));
                    else Debug.Log("[WG++] SwitchPerf: BuildLoadedGameTimeSliced method not found");
                }
                // Set even when some target methods were not found, so those are not retried. Only
                // an exception leaves this false for another attempt.
                s_applied = true;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] SwitchPerformancePatches.Apply EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// During a save switch the checksum validation is skipped and reported as passed.
        /// </summary>
        public static bool ValidateChecksumPrefix(string filePath, ref SaveHeader headers,
            ref Mafi.Option<Exception> exception, bool alsoValidateNonCompressedChecksum,
            ref SaveChecksumValidationResults __result)
        {
            try
            {
                // Outside a switch load the original validation runs unchanged.
                if (!s_inSwitchLoad) return true;
                headers = default(SaveHeader);
                exception = Mafi.Option<Exception>.None;
                // The original is skipped and a fixed result is returned. The ref outputs are
                // reset so callers see an empty header and no exception.
                __result = (SaveChecksumValidationResults)6;
                return false;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] ValidateChecksumPrefix EXCEPTION: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Pass-through: the original always runs.
        /// </summary>
        public static bool CleanupRootScenePrefix()
        {
            return true;
        }

        /// <summary>
        /// LoadAllRegisteredAssets — the original always runs.
        /// </summary>
        public static bool LoadAllRegisteredAssetsPrefix()
        {
            return true;  // always run (initial + after campaign confirm)
        }


        /// <summary>Resets s_inSwitchLoad.</summary>
        public static void ClearSwitchFlag() { s_inSwitchLoad = false; }

        /// <summary>
        /// During a save switch, replaces the <c>FileStream</c> of the load args
        /// with a <c>MemoryStream</c> over the prewarmed byte[] from
        /// <see cref="SaveBufferCache"/>, when one is available. The original
        /// body always runs afterwards.
        /// </summary>
        public static bool BuildLoadedGameTimeSlicedPrefix(LoadGameArgs loadArgs,
            ref Mafi.Core.Prototypes.ProtosDb reuseProtosDb)
        {
            try
            {
                if (!s_inSwitchLoad) return true;  // LoadLastSave / other scenarios
                // Substitute the FileStream with a MemoryStream over the warmed
                // byte[] when a prewarm completed.
                if (loadArgs != null && loadArgs.Stream is System.IO.FileStream fs)
                {
                    string fsPath = null;
                    // Name can throw; any failure here just leaves the file stream in place.
                    try { fsPath = fs.Name; } catch { fsPath = null; }
                    if (!string.IsNullOrEmpty(fsPath))
                    {
                        // The key is the stream's path string, so it must match the string that
                        // was passed to WarmInBackground.
                        byte[] bytes = SaveBufferCache.TryGet(fsPath);
                        if (bytes != null)
                        {
                            try
                            {
                                long origPos = 0;
                                try { origPos = fs.Position; } catch { origPos = 0; }

                                // Read-only and not publicly visible, so the loader can neither
                                // write into nor take the cached array, which later switches
                                // reuse.
                                var ms = new System.IO.MemoryStream(bytes, 0, bytes.Length, writable: false, publiclyVisible: false);
                                // Carries the file stream's read offset over. An offset of 0, or
                                // at or past the end, leaves the memory stream at 0.
                                if (origPos > 0 && origPos < ms.Length) ms.Position = origPos;

                                // Works only while Stream is a public field; if it is not found,
                                // the disk stream stays in use.
                                var loadArgsField = typeof(LoadGameArgs).GetField(
                                    "Stream",
                                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if (loadArgsField != null)
                                {
                                    loadArgsField.SetValue(loadArgs, ms);
                                    // Closed only once the swap went through, so a failed swap
                                    // still leaves the loader a readable file.
                                    fs.Dispose();
                                }
                                else Debug.Log("[WG++] Switch: LoadGameArgs.Stream field not found, fallback to disk");
                            }
                            catch (Exception e2)
                            {
                                Debug.Log("[WG++] Switch: stream swap EXCEPTION: " + e2.Message);
                            }
                        }
                    }
                }
                // The original reads whichever stream the args hold now, swapped or not.
                return true;  // proceed with original body (reads from LoadGameArgs.Stream)
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] BuildLoadedGameTimeSlicedPrefix EXCEPTION: " + ex.Message);
                return true;
            }
        }
    }
}
