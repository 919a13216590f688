using System;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.SaveGame;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Drives the save+load transition between the two Worlds in a campaign.
    ///
    /// Sequence:
    ///
    /// 1. Check the campaign state and required services. Bail if missing.
    /// 2. Subscribe to OnSaveDone once - the handler fires on the next
    ///    Save completion, then unsubscribes and continues.
    /// 3. RequestGameSave(auto-name). Save completes -> the other home's
    ///    latest manual save is loaded via Main.LoadGame.
    /// </summary>
    public static class CampaignSwitchOrchestrator
    {
        /// <summary>
        /// Set once the switch is committed and cleared on any failure, or by NotifyLoadCompleted
        /// after the load.
        /// </summary>
        private static bool s_inProgress;
        public static bool InProgress => s_inProgress;

        public static void RequestSwitchToOtherHome(Action<string> onError = null)
        {
            try
            {
                // Only one switch may run at a time; a second request is rejected through onError
                // without touching the first.
                if (s_inProgress) { onError?.Invoke("Switch already in progress"); return; }

                var mgr = CampaignManager.Current;
                if (mgr == null || !mgr.IsInCampaign)
                {
                    onError?.Invoke("No active campaign");
                    return;
                }

                if (!mgr.HasOtherHome)
                {
                    onError?.Invoke("Other home not registered yet");
                    return;
                }
                if (mgr.SaveManager == null || mgr.FileSystem == null || mgr.Main == null)
                {
                    onError?.Invoke("Required services not available");
                    return;
                }

                var otherSaveName = mgr.OtherHomeName;
                // The other home is resolved before anything is saved, so a home with no save
                // fails with no side effects.
                var otherSave = ResolveLatestSave(mgr.FileSystem, otherSaveName);
                if (otherSave == null)
                {
                    onError?.Invoke("Other home '" + otherSaveName + "' has no save files");
                    return;
                }

                // This is set before the concrete-type check, so that failure path has to clear it
                // again.
                s_inProgress = true;

                var saveMgrConcrete = mgr.SaveManager as SaveManager;
                if (saveMgrConcrete == null)
                {
                    s_inProgress = false;
                    onError?.Invoke("SaveManager type unexpected");
                    return;
                }

                // Declared first and assigned afterwards so the lambda can refer to itself when it
                // unsubscribes.
                Action<SaveResult> onDone = null;
                onDone = result =>
                {
                    try
                    {
                        // Unsubscribes before anything else so the handler runs for only one save
                        // completion, even if later steps throw.
                        saveMgrConcrete.OnSaveDone -= onDone;
                        if (result.Error != null || result.Exception != null)
                        {
                            s_inProgress = false;
                            var why = result.Exception != null
                                ? result.Exception.Value.Message
                                : "save error";
                            onError?.Invoke("Save failed: " + why);
                            return;
                        }
                        // otherSave was resolved before the save started, so the save just written
                        // is never picked as the load target.
                        BeginLoadOtherHome(mgr, otherSave.Value, onError);
                    }
                    catch (Exception e)
                    {
                        s_inProgress = false;
                        Debug.Log("[WG++] OnSaveDone EXCEPTION: " + e.Message);
                        onError?.Invoke("Save callback failed");
                    }
                };
                // Subscribe before requesting the save so the completion event cannot be missed.
                saveMgrConcrete.OnSaveDone += onDone;

                // Auto-name derived from the current game name.
                var bakName = GenerateAutoSaveName(mgr.GameName);
                saveMgrConcrete.RequestGameSave(bakName);
            }
            catch (Exception e)
            {
                s_inProgress = false;
                Debug.Log("[WG++] RequestSwitchToOtherHome EXCEPTION: " + e.Message);
                onError?.Invoke("Switch failed at start");
            }
        }

        private static string GenerateAutoSaveName(string gameName)
        {
            // Every switch save of a game uses the same name, for example "Foo-switch" for game
            // "Foo".
            return gameName + "-switch";
        }

        /// <summary>
        /// Resolve the first manual save (NOT recovery) for a specific game name.
        /// Walks GetAllSavesGroupedAndSorted and returns the first non-recovery
        /// save in the matching group.
        /// </summary>
        private static SaveFileInfo? ResolveLatestSave(IFileSystemHelper fs, string gameName)
        {
            try
            {
                var groups = fs.GetAllSavesGroupedAndSorted();
                foreach (var g in groups)
                {
                    if (g.GameName != gameName) continue;
                    foreach (var s in g.Saves)
                    {
                        // Recovery saves are skipped; the first manual save in the matching group
                        // is returned, relying on the grouped list's sort order.
                        if (s.IsRecoverySave) continue;
                        return s;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] ResolveLatestSave EXCEPTION: " + e.Message);
            }
            // A missing group, a group of only recovery saves, and a listing exception all give
            // null.
            return null;
        }

        private static void BeginLoadOtherHome(CampaignManager mgr, SaveFileInfo target, Action<string> onError)
        {
            try
            {
                // Tell SwitchPerformancePatches that the upcoming load is a
                // campaign switch.
                SwitchPerformancePatches.s_inSwitchLoad = true;
                // LoadGame with the default airgap override and configs.
                mgr.Main.LoadGame(target);
                // s_inSwitchLoad is left set on success; the load itself
                // completes asynchronously.
            }
            catch (Exception e)
            {
                // A synchronous LoadGame failure is the only point here where the in-progress flag
                // is cleared on the load path.
                s_inProgress = false;
                Debug.Log("[WG++] LoadGame EXCEPTION: " + e.Message);
                onError?.Invoke("Load failed");
            }
        }
        /// <summary>
        /// Must be called once the load finishes, or every later switch request is refused as
        /// already in progress.
        /// </summary>
        public static void NotifyLoadCompleted()
        {
            s_inProgress = false;
        }
    }
}
