using System;
using Mafi;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Core;
using Mafi.Unity;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Runtime singleton that anchors a campaign for the lifetime of a
    /// host. Constructed after the resolver is finalized. Subscribes to
    /// SaveManager.OnSaveStart to push the current state into the
    /// manifest, and to OnSaveDone to pre-read the other home's save.
    /// </summary>
    public sealed class CampaignManager
    {
        private const int ModeNone = 0;
        private const int ModeNewCampaign = 1;
        private const int ModeJoinCampaign = 2;

        public static CampaignManager Current { get; private set; }

        public ISaveManager SaveManager { get; }
        public IFileSystemHelper FileSystem { get; }
        public IMain Main { get; }
        public ResearchManager Research { get; }
        public UpointsManager Upoints { get; }
        public Calendar Calendar { get; }
        public ProductsManager Products { get; }
        public IEntitiesManager Entities { get; }
        public ProtosDb ProtosDb { get; }

        public string GameName => SaveManager?.GameName ?? "";

        // The campaign this host is currently a part of, if any. Null
        // means this save is a non-campaign save and the mod stays out
        // of the way entirely.
        public CampaignManifest ActiveCampaign { get; private set; }

        public bool IsInCampaign => ActiveCampaign != null;
        public string OtherHomeName
            => ActiveCampaign?.OtherHome(GameName) ?? "";
        public bool HasOtherHome => !string.IsNullOrEmpty(OtherHomeName);

        public CampaignManager(DependencyResolver resolver)
        {
            // Each dependency resolves on its own and may be null; the code below and other users
            // have to tolerate a missing service.
            SaveManager = TryResolve<ISaveManager>(resolver);
            FileSystem  = TryResolve<IFileSystemHelper>(resolver);
            Research    = TryResolve<ResearchManager>(resolver);
            Upoints     = TryResolve<UpointsManager>(resolver);
            Calendar    = TryResolve<Calendar>(resolver);
            Products    = TryResolve<ProductsManager>(resolver);
            Entities    = TryResolve<IEntitiesManager>(resolver);
            ProtosDb    = TryResolve<ProtosDb>(resolver);
            Main        = TryResolveMain(resolver);

            try
            {
                if (Entities != null)
                {
                    TradeGhostDepotManager.Initialize(Entities);
                }
                else
                {
                    UnityEngine.Debug.Log("[WG++] TradePlayerShip: Entities null, ship visual disabled");
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] TradePlayerShip init EXCEPTION: " + ex.Message);
            }

            // Order matters: the campaign must be known before bridging and subscribing, and
            // bridging reads the other home's state before any save of ours can overwrite the
            // manifest.
            DiscoverActiveCampaign();
            ApplyBridgeOnLoad();
            SubscribeSaveStart();

            try
            {
                // Runs after DiscoverActiveCampaign because it returns early when there is no
                // campaign.
                UnlockCampaignProtos(resolver);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] UnlockCampaignProtos EXCEPTION: " + e.Message);
            }

            try
            {
                CampaignTrade.OnHomeLoaded(this);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] CampaignTrade.OnHomeLoaded EXCEPTION: " + e.Message);
            }
        }

        // Unlock the home shipyard trade proto so the game lists it.
        private void UnlockCampaignProtos(DependencyResolver resolver)
        {
            if (!IsInCampaign) return;

            UnlockedProtosDb unlockedDb = null;
            try
            {
                unlockedDb = resolver.Resolve<UnlockedProtosDb>();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] Resolve<UnlockedProtosDb> failed: " + e.Message);
                return;
            }
            if (unlockedDb == null) return;

            ProtosDb protosDb = null;
            try
            {
                protosDb = resolver.Resolve<ProtosDb>();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] Resolve<ProtosDb> failed: " + e.Message);
                return;
            }
            if (protosDb == null) return;

            // Populate the shared cache if nothing has filled it yet.
            if (SaveBufferCache.CachedProtosDb == null)
                SaveBufferCache.CachedProtosDb = protosDb;

            try
            {
                Proto homeShipyardTradeProto;
                // Unlocks only when the proto exists; a missing proto is logged and the game goes
                // on without it.
                if (protosDb.TryGetProto(
                    HomeShipyardTradeData.HomeShipyardTradeId,
                    out homeShipyardTradeProto)
                    && homeShipyardTradeProto != null)
                {
                    unlockedDb.Unlock(homeShipyardTradeProto);
                }
                else
                {
                    UnityEngine.Debug.Log("[WG++] Home Shipyard Trade proto NOT FOUND in protosDb");
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] Unlock Home Shipyard Trade EXCEPTION: " + e.Message);
            }
        }

        // Singleton creation hook called from SetupGame Postfix.
        public static void Initialize(DependencyResolver resolver)
        {
            try
            {
                // Fire any pending switch-completion BEFORE clearing the
                // switch flag.
                CampaignSwitchOrchestrator.NotifyLoadCompleted();
                Current = new CampaignManager(resolver);
            }
            catch (Exception e)
            {
                Debug.Log("[WG++] CampaignManager.Initialize EXCEPTION: " + e.Message);
                // On a failed construction the game carries on as a non-campaign save, so nothing
                // campaign-related runs.
                Current = null;
            }
            finally
            {
                // Clear the switch flag now that SetupGame is done.
                try { SwitchPerformancePatches.ClearSwitchFlag(); }
                catch { /* swallow */ }
            }
        }

        // Drop the singleton and reset the trade state.
        public static void Reset()
        {
            // Cleared first so anything checking Current sees no campaign while trade state is
            // reset.
            Current = null;
            try { TradeBufferManager.Reset(); }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] TradeBufferManager.Reset EXCEPTION: " + e.Message);
            }
            try { TradeShipSpawner.Reset(); }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] TradeShipSpawner.Reset EXCEPTION: " + e.Message);
            }
        }

        private static T TryResolve<T>(DependencyResolver resolver) where T : class
        {
            try { return resolver.Resolve<T>(); }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] Resolve<" + typeof(T).Name + "> failed: " + e.Message);
                return null;
            }
        }

        // Primary path: ask the resolver. If that fails we fall back to
        // finding the Unity MonoBehaviour singleton via FindObjectOfType.
        private static IMain TryResolveMain(DependencyResolver resolver)
        {
            try
            {
                var m = resolver.Resolve<IMain>();
                if (m != null) return m;
            }
            catch { /* swallow — try fallback */ }
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Found by type name across all loaded assemblies, so no compile-time
                    // reference to the Unity Main type is needed.
                    var mainType = asm.GetType("Mafi.Unity.Main");
                    if (mainType == null) continue;
                    var inst = UnityEngine.Object.FindObjectOfType(mainType);
                    if (inst is IMain mainInst) return mainInst;
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] FindObjectOfType<Main> failed: " + e.Message);
            }
            return null;
        }

        // Determine whether the currently active save belongs to a
        // campaign in the registry, creating or joining one if the
        // player picked that before starting the game.
        private void DiscoverActiveCampaign()
        {
            string name = GameName;
            // A game without a name cannot be matched to a manifest, so it stays a non-campaign
            // save.
            if (string.IsNullOrEmpty(name)) return;

            int mode = WorldGenSettings.CampaignMode;
            string joinTarget = WorldGenSettings.CampaignIdToJoin;
            string displayName = WorldGenSettings.CampaignDisplayName;

            if (mode == ModeNewCampaign && !string.IsNullOrEmpty(displayName))
            {
                // Reuses an existing campaign if this save is already registered, so a repeated
                // new-campaign request does not create a duplicate manifest.
                var existing = CampaignRegistry.FindByGameName(name);
                if (existing == null)
                {
                    string cid = CampaignRegistry.GenerateUniqueCampaignId(displayName);
                    var m = new CampaignManifest
                    {
                        CampaignId = cid,
                        DisplayName = displayName,
                        Home1Name = name,
                        Home1RegisteredUtc = DateTime.UtcNow.Ticks,
                    };
                    // The campaign is adopted only if it reached disk; otherwise this host stays
                    // out of a campaign the other home could never see.
                    if (m.Save()) ActiveCampaign = m;
                }
                else
                {
                    ActiveCampaign = existing;
                }
                // Pending choices are cleared even on failure, so they are not applied again to
                // the next game loaded.
                ResetPendingFlags();
                return;
            }

            if (mode == ModeJoinCampaign && !string.IsNullOrEmpty(joinTarget))
            {
                var existing = CampaignManifest.Load(joinTarget);
                // Joins only a campaign with a free second slot, and never as the same save as
                // Home1.
                if (existing != null
                    && !existing.HasHome2
                    && existing.Home1Name != name)
                {
                    existing.Home2Name = name;
                    existing.Home2RegisteredUtc = DateTime.UtcNow.Ticks;
                    // Load and Save are not locked, so two hosts joining at once could both fill
                    // Home2; the last save wins.
                    if (existing.Save()) ActiveCampaign = existing;
                }
                ResetPendingFlags();
                return;
            }

            // No pending host choice — this is a campaign save reloading.
            // Find its campaign through the save -> manifest reverse lookup.
            ActiveCampaign = CampaignRegistry.FindByGameName(name);
        }

        private void ResetPendingFlags()
        {
            WorldGenSettings.CampaignMode = ModeNone;
            WorldGenSettings.CampaignIdToJoin = "";
            WorldGenSettings.CampaignDisplayName = "";
        }

        // On a campaign save load, the campaign tree must be updated to
        // match whatever the OTHER node has done since our last write.
        // The last-writer field tells us who held the pen; if it's us,
        // the campaign tree is already correct; if it's the other node
        // we need to read their changes in.
        private void ApplyBridgeOnLoad()
        {
            if (ActiveCampaign == null) return;
            // Last_Writer could be empty for a freshly-created campaign
            // that hasn't seen a save yet. Treat that as us-first-write.
            if (string.IsNullOrEmpty(ActiveCampaign.LastWriterName)) return;
            // We were last to write, so the manifest already matches our state and applying it
            // would be redundant.
            if (ActiveCampaign.LastWriterName == GameName) return;
            CampaignSync.ApplyFromManifest(ActiveCampaign,
                Research, Upoints, Calendar);
        }

        private bool m_subscribedSaveStart = false;
        private void SubscribeSaveStart()
        {
            if (m_subscribedSaveStart) return;
            // Needs the concrete SaveManager type for its events; any other ISaveManager leaves
            // the manifest unsynced on save.
            var sm = SaveManager as Mafi.Core.SaveGame.SaveManager;
            if (sm != null)
            {
                try
                {
                    sm.OnSaveStart += OnSaveStart;
                    sm.OnSaveDone  += OnSaveDoneWarmCache;
                    // Set only once both subscriptions succeed, so a partial failure may be
                    // retried on a later call.
                    m_subscribedSaveStart = true;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.Log("[WG++] SubscribeSaveStart EXCEPTION: " + e.Message);
                }
            }
        }

        // After a successful save, pre-read the other home's first
        // non-recovery save in the background.
        private void OnSaveDoneWarmCache(Mafi.Core.SaveGame.SaveResult result)
        {
            try
            {
                // Only successful saves warm the cache.
                if (result.Error.HasValue || result.Exception.HasValue) return;
                if (!HasOtherHome || FileSystem == null) return;
                var groups = FileSystem.GetAllSavesGroupedAndSorted();
                foreach (var grp in groups)
                {
                    if (grp.GameName != OtherHomeName) continue;
                    foreach (var info in grp.Saves)
                    {
                        // Recovery saves are skipped; the first remaining save in the group's
                        // sorted order is the one warmed.
                        if (info.IsRecoverySave) continue;
                        string path = FileSystem.GetSaveFilePath(
                            info.NameNoExtension, info.GameName, isAutoSave: false);
                        // Either way only one save is warmed per call.
                        if (string.IsNullOrEmpty(path)) return;
                        SaveBufferCache.WarmInBackground(path);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] OnSaveDoneWarmCache EXCEPTION: " + e.Message);
            }
        }

        // Before each save, export the current state into the manifest
        // and mark this home as the last writer.
        private void OnSaveStart()
        {
            if (ActiveCampaign == null) return;
            try
            {
                // Export runs before the writer fields are set, so the manifest is marked with our
                // name only once it holds our state.
                CampaignSync.ExportToManifest(ActiveCampaign, GameName,
                    Research, Upoints, Calendar, Products);
                ActiveCampaign.LastWriterName = GameName;
                ActiveCampaign.LastWriterUtcTicks = DateTime.UtcNow.Ticks;
                ActiveCampaign.LastWriterReason = "save";
                // The return value is ignored; if the write fails the save still proceeds with a
                // stale manifest on disk.
                ActiveCampaign.Save();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[WG++] OnSaveStart EXCEPTION: " + e.Message);
            }
        }
    }
}
