using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WorldGenPP {

    /// <summary>
    /// Lets players zoom world map further OUT than the vanilla 0.5 cap. Vanilla splits
    /// the zoom band into 0.5 (min) .. 1.5 (max), default 1.0, so you can zoom IN to
    /// 1.5x but never out below 0.5x. A bigger generated map can need zooming out to
    /// see everything; lowering only the floor leaves the 1.5 zoom-in untouched.
    /// Patches the 5-arg base ctor so every caller gets the wider lower bound.
    /// </summary>
    public static class WorldMapZoomPatch {
        /// <summary>
        /// Patch failures are caught and logged so a game update that renames or reshapes
        /// PanAndZoom only loses the zoom-out and never breaks mod loading.
        /// </summary>
        public static void Apply(Harmony harmony) {
            try {
                Type type = WorldGenReflection.GetTypeOrWarn(
                    "Mafi.Unity.Ui.Library.PanAndZoom, Mafi.Unity",
                    "WorldGen++ world map zoom-out");
                if (type == null) {
                    return;
                }
                ConstructorInfo target = null;
                foreach (ConstructorInfo constructor in
                         type.GetConstructors(BindingFlags.Instance | BindingFlags.Public)) {
                    // The constructor is picked by arity alone; the first public 5-parameter
                    // overload wins, and the prefix's parameter names must match that overload's
                    // for Harmony to bind them.
                    if (constructor.GetParameters().Length == 5) {
                        target = constructor;
                        break;
                    }
                }
                if (target == null) {
                    Debug.Log(
                        "[WG++] WorldMapZoomPatch: PanAndZoom constructor not found");
                    return;
                }
                harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(typeof(WorldMapZoomPatch).GetMethod(
                        nameof(CtorPrefix), BindingFlags.Public | BindingFlags.Static)));
            } catch (Exception ex) {
                Debug.Log($"[WG++] WorldMapZoomPatch.Apply EXCEPTION: {ex}");
            }
        }

        /// <summary>Only a vanilla-shaped call (0.5 / 1.5 / 1.0) gets the wider floor.</summary>
        public static void CtorPrefix(ref float minZoom, float maxZoom, float defaultZoom) {
            // Exact float equality is intended: only callers passing the vanilla triple are
            // widened, so screens with custom zoom ranges keep theirs.
            if (minZoom == 0.5f && maxZoom == 1.5f && defaultZoom == 1.0f) {
                // Lowers the floor only; maxZoom stays 1.5, so zooming in behaves as before.
                minZoom = 0.1f;
            }
        }
    }
}
