using System;
using Mafi;
using Mafi.Core.Prototypes;
using Mafi.Core.World;
using UnityEngine;

namespace WorldGenPP.WorldGen {

    /// <summary>
    /// Per-save fuel scaling derived from the loaded save's OWN map.
    /// If the home location sits at the vanilla home position, the vanilla
    /// fuel values are restored. Otherwise the straight-line distance from
    /// the home location to its nearest neighbor (or, if it has none, to the
    /// nearest other location) is divided by the vanilla nearest-neighbor
    /// distance (195 km), clamped to [0.5, 1.4648], and applied as the scale.
    /// </summary>
    public static class LoadedMapFuelSync {
        /// <summary>Re-derive the scale from the loaded map and apply it.</summary>
        public static void Reapply(DependencyResolver resolver, ProtosDb protosDb) {
            if (resolver == null || protosDb == null) {
                return;
            }
            try {
                WorldMapManager manager = resolver.Resolve<WorldMapManager>();
                if (manager == null) {
                    return;
                }
                WorldMap map = manager.Map;
                if (map == null) {
                    return;
                }
                WorldMapLocation home = map.HomeLocation;
                if (home == null) {
                    return;
                }
                Vector2i start = home.Position;
                Vector2i vanillaHome = VanillaWorldMapTemplate.Positions[VanillaWorldMapTemplate.HomeIndex];
                // Matches the home of the vanilla template, so an unmodified map restores
                // vanilla fuel instead of scaling by 195/195.
                if (start.X == vanillaHome.X && start.Y == vanillaHome.Y) {
                    // Vanilla home position: keep vanilla fuel values.
                    ShipFuelScalingPatch.Restore(protosDb);
                    return;
                }
                double nearestKm = double.MaxValue;
                // The km > 0 check skips a neighbor at the home's own coordinates, which would
                // otherwise give a zero scale.
                foreach (WorldMapLocation neighbor in map.NeighborsOf(home)) {
                    double km = ReachabilityValidator.StraightLineKm(start, neighbor.Position);
                    if (km > 0d && km < nearestKm) {
                        nearestKm = km;
                    }
                }
                // Still MaxValue means no neighbor at a nonzero distance, which covers both an
                // empty neighbor list and neighbors all at the home position.
                if (nearestKm == double.MaxValue) {
                    // No neighbors: fall back to the nearest other location on the map.
                    foreach (WorldMapLocation location in map.Locations) {
                        if (location != home) {
                            double km = ReachabilityValidator.StraightLineKm(start, location.Position);
                            if (km > 0d && km < nearestKm) {
                                nearestKm = km;
                            }
                        }
                    }
                }
                // With no other location at a nonzero distance there is nothing to scale from, so
                // current fuel values are left untouched.
                if (nearestKm == double.MaxValue || nearestKm <= 0d) {
                    return;
                }
                // Example: a nearest neighbor 293 km away gives 293 / 195 = 1.5026, clamped to
                // 1.4648; 60 km gives 0.3077, clamped to 0.5.
                double scale = nearestKm / VanillaWorldMapTemplate.VanillaKmMin;
                if (scale < VanillaFuelBaseline.MinScale) {
                    scale = VanillaFuelBaseline.MinScale;
                }
                if (scale > VanillaFuelBaseline.MaxScale) {
                    scale = VanillaFuelBaseline.MaxScale;
                }
                ShipFuelScalingPatch.ApplyScale(protosDb, (float)scale);
            } catch (Exception ex) {
                // Only the message is logged; any failure leaves fuel as it was before this call.
                Debug.Log($"[WG++] LoadedMapFuelSync.Reapply EXCEPTION: {ex.Message}");
            }
        }
    }
}
