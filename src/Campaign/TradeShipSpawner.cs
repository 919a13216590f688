/*
 * Hooks the Unity cargo depot setup through Harmony and routes trade ship requests to
 * TradeGhostDepotManager.Current. Apply finds the depot's Initialize by reflection and attaches
 * CargoDepotMbInitializePostfix, which hides the depot's GameObject when the manager reports its
 * entity as a ghost. The Spawn methods forward to the manager when one exists and otherwise invoke
 * their callbacks at once, so callers never wait on a ship.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.Shipyard;
using HarmonyLib;
using UnityEngine;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Helper class for trade ship spawning.
    /// </summary>
    public static class TradeShipSpawner
    {
        private static bool s_applied = false;

        public static void Apply(HarmonyLib.Harmony harmony, string modRootPath)
        {
            if (s_applied) return;
            // The flag is set before patching is tried, so a failed lookup or exception is not
            // retried on a later call.
            s_applied = true;
            try
            {
                Type depotType = AccessTools.TypeByName("Mafi.Unity.Buildings.CargoDepotMb");
                if (depotType == null)
                {
                    UnityEngine.Debug.Log("[WG++] TradeShipSpawner: CargoDepotMb type not found");
                    return;
                }
                MethodInfo init = null;
                // Walks up the base types because Initialize may be declared on an ancestor;
                // DeclaredOnly limits each step to that type's own methods, so the nearest
                // declaration wins.
                for (Type t = depotType; t != null && init == null; t = t.BaseType)
                    init = t.GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (init == null)
                {
                    UnityEngine.Debug.Log("[WG++] TradeShipSpawner: CargoDepotMb.Initialize not found");
                    return;
                }
                harmony.Patch(init, postfix: new HarmonyMethod(typeof(TradeShipSpawner), nameof(CargoDepotMbInitializePostfix)));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] TradeShipSpawner.Apply EXCEPTION: " + ex.Message);
            }
        }

        public static void CargoDepotMbInitializePostfix(object __instance)
        {
            try
            {
                if (__instance == null) return;
                // Entity and gameObject are read by reflection, with public and non-public flags;
                // a missing property gives null through ?. and the postfix returns quietly.
                var entity = __instance.GetType().GetProperty("Entity",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.GetValue(__instance) as Mafi.Core.Entities.IEntity;
                if (entity == null) return;
                if (!TradeGhostDepotManager.IsGhost(entity)) return;
                var mb = __instance.GetType().GetProperty("gameObject",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.GetValue(__instance) as GameObject;
                // Only the Unity object is deactivated here; the entity is left untouched.
                if (mb != null) mb.SetActive(false);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.Log("[WG++] CargoDepotMbInitializePostfix EXCEPTION: " + ex.Message);
            }
        }

        public static void SetAssetsDb(Mafi.Unity.AssetsDb db) { }

        public static void SpawnDeparture(Shipyard sy)
        {
            // RequestDeparture asks for a trade visit with no callbacks that ends with the ship
            // leaving to the world; with no manager nothing happens.
            TradeGhostDepotManager.Current?.RequestDeparture(sy);
        }

        public static void SpawnDeparture(Shipyard sy, Action onArrived, Action onLeftDock)
        {
            TradeGhostDepotManager m = TradeGhostDepotManager.Current;
            if (m != null)
            {
                // This overload makes the ship leave to the world after the trade dock stop and
                // head home once its world time is over.
                m.RequestArrival(sy, onArrived, onLeftDock);
                return;
            }
            // With no manager both callbacks fire at once, arrival first, so the caller's flow
            // still completes.
            if (onArrived != null) onArrived();
            if (onLeftDock != null) onLeftDock();
        }

        public static void SpawnArrival(Shipyard sy, Action onArrived)
        {
            TradeGhostDepotManager m = TradeGhostDepotManager.Current;
            if (m != null)
            {
                // Without onLeftDock the manager sends the ship straight back to its original dock
                // after the short trade dock wait.
                m.RequestArrival(sy, onArrived);
                return;
            }
            if (onArrived != null) onArrived();
        }

        public static void Reset()
        {
            // Clearing Current makes later Spawn calls take the immediate-callback path until the
            // manager is initialized again.
            try { TradeGhostDepotManager.Reset(); }
            catch (Exception ex) { UnityEngine.Debug.Log("[WG++] TradeGhostDepotManager.Reset EXCEPTION: " + ex.Message); }
        }
    }
}
