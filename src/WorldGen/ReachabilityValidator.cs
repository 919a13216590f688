using System;
using Mafi;

namespace WorldGenPP.WorldGen {
    public static class ReachabilityValidator {
        /// <summary>
        /// Effective engine distance-per-fuel for ships/platforms at a given scale
        /// (lower = scarcer engine fuel). With vanilla DistancePerFuel 26: 0.5x
        /// -> 13 km; 1.0x -> 26 km.
        /// </summary>
        public static double EffectiveDistancePerFuel(float scale) {
            // Linear in scale; a scale of 0 or below gives 0 or a negative value, which
            // RoundtripFuelCost guards against.
            return VanillaFuelBaseline.VanillaEngineT1DistancePerFuel * scale;
        }

        /// <summary>Straight-line km between two map locations (rounded up).</summary>
        public static double StraightLineKm(Vector2i a, Vector2i b) {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            // Rounded up to whole km, so the result is never below the true distance; example:
            // (0,0) to (3,4) is 5, and to (1,1) is 2.
            return Math.Ceiling(Math.Sqrt(dx * dx + dy * dy));
        }

        /// <summary>
        /// Fuel cost of a full roundtrip (out + back) to an adjacent location, accounting
        /// for the +550km discovery-FUEL surcharge if the target is still unexplored.
        /// </summary>
        public static double RoundtripFuelCost(double roundtripKm, float scale, bool targetUnexplored) {
            double perFuel = EffectiveDistancePerFuel(scale);
            // Keeps the division finite when the scale is 0 or negative, treating it as 1 km per
            // fuel.
            if (perFuel <= 0) {
                perFuel = 1;
            }

            // Travel and surcharge are each rounded up separately, so the total can exceed
            // rounding once.
            double cost = Math.Ceiling(roundtripKm / perFuel);
            if (targetUnexplored) {
                // Example at scale 1.0: a 390 km roundtrip costs ceil(390/26)=15, plus
                // ceil(550/26)=22, totalling 37.
                cost += Math.Ceiling(VanillaFuelBaseline.ExplorationSurchargeKm / perFuel);
            }

            return cost;
        }

        /// <summary>
        /// True if a home neighbor is reachable from home on ONE starter tank: the
        /// standard roundtrip cost fits within the 80-fuel starter tank.
        /// </summary>
        public static bool IsHomeNeighborReachable(Vector2i home, Vector2i neighbor, float scale) {
            double straightLine = StraightLineKm(home, neighbor);
            double standardRoundtripKm = straightLine * 2.0;
            // Assume the neighbor is unexplored (worst case — adds the discovery surcharge).
            double cost = RoundtripFuelCost(standardRoundtripKm, scale, targetUnexplored: true);
            // At scale 0.5 (13 km/fuel) the surcharge alone costs 43, leaving 37 fuel, or 481
            // roundtrip km, so only neighbors within about 240 km pass.
            return cost <= VanillaFuelBaseline.VanillaStarterFuelCapacity;
        }

        /// <summary>Nearest home neighbor by straight-line distance; -1 if none exist in the layout.</summary>
        public static int NearestHomeNeighbor(Vector2i[] positions) {
            int best = -1;
            double bestDist = double.MaxValue;
            // positions must be non-empty with home at index 0, or this throws.
            Vector2i home = positions[0];
            foreach (int n in VanillaWorldMapTemplate.HomeNeighborIndices) {
                // Indices outside the given layout are skipped, so a shorter array simply has
                // fewer candidate neighbors.
                if (n < 0 || n >= positions.Length) {
                    continue;
                }

                double d = StraightLineKm(home, positions[n]);
                // Strict less-than keeps the earliest index in HomeNeighborIndices on ties.
                if (d < bestDist) {
                    bestDist = d;
                    best = n;
                }
            }

            return best;
        }

        /// <summary>Counts reachable home neighbors.</summary>
        public static int CountReachableHomeNeighbors(Vector2i[] positions, float scale) {
            int count = 0;
            // Same precondition as NearestHomeNeighbor: home is positions[0] and the array must
            // not be empty.
            Vector2i home = positions[0];
            foreach (int n in VanillaWorldMapTemplate.HomeNeighborIndices) {
                if (n < 0 || n >= positions.Length) {
                    continue;
                }

                if (IsHomeNeighborReachable(home, positions[n], scale)) {
                    count++;
                }
            }

            return count;
        }
    }
}
