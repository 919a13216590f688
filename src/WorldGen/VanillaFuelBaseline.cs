namespace WorldGenPP.WorldGen {
    public static class VanillaFuelBaseline {
        /// <summary>Vanilla world size used as the fuel baseline (4096).</summary>
        public const float BaselineWorldSize = 4096f;
        public const float MinScale = 0.5f;
        /// <summary>
        /// The clamp range is shared by ComputeScale and LoadedMapFuelSync, so changing it moves
        /// both config and per-save scaling.
        /// </summary>
        public const float MaxScale = 1.4648f;

        // Vanilla reference values.
        public const double VanillaEngineT1DistancePerFuel = 26.0;
        /// <summary>
        /// A neighbor counts as reachable only if its full roundtrip cost fits this tank.
        /// </summary>
        public const double VanillaStarterFuelCapacity = 80.0;
        /// <summary>
        /// Charged as extra km, so its fuel cost also shrinks or grows with the scale.
        /// </summary>
        public const double ExplorationSurchargeKm = 550.0;

        /// <summary>
        /// Computes the fuel scale for a given world size: worldSize/4096, clamped to
        /// [0.5, 1.4648]. 4096 is vanilla -> 1.0; 2048 -> 0.5; 3072 -> 0.75; etc.
        /// </summary>
        public static float ComputeScale(int worldSize) {
            // Float division; example: 6000 / 4096 = 1.4648 (rounded), which equals MaxScale.
            float scale = worldSize / BaselineWorldSize;
            if (scale < MinScale) {
                scale = MinScale;
            }

            if (scale > MaxScale) {
                scale = MaxScale;
            }

            return scale;
        }

        /// <summary>
        /// CONFIG value (worldSize/4096, clamped). Per-save derivation is done by
        /// <c>LoadedMapFuelSync.Reapply</c> using
        /// <see cref="ReachabilityValidator"/> because the true signal is the
        /// save's map, not the chosen world size.
        /// </summary>
        public static float ComputeScale() {
            return ComputeScale(WorldGenSettings.WorldSize);
        }
    }
}
