/*
 * Holds the vanilla world map as fixed reference data: 70 nodes, each with its name, coordinates
 * and distance from Home, plus the edges between them. The arrays are parallel and share node ids
 * as indices. The fuel code reads the home position to spot an unmodified map, uses the 195 km
 * nearest-neighbor distance as the fuel-scale divisor, and reads the home-neighbor list to judge
 * starter-tank reach. The edges that touch node 0 link it to nodes 1 through 5, the same ids that
 * HomeNeighborIndices lists.
 */
using Mafi;

namespace WorldGenPP.WorldGen {
    /// <summary>
    /// Every member is a constant or a static readonly array. Callers index the arrays directly, so
    /// changing one array's length or order means changing the parallel arrays too.
    /// </summary>
    public static class VanillaWorldMapTemplate {
        /// <summary>
        /// LoadedMapFuelSync takes Positions[HomeIndex], which is (1860, 2717). A loaded home at
        /// exactly those coordinates restores vanilla fuel instead of scaling.
        /// </summary>
        public const int HomeIndex = 0;
        /// <summary>
        /// Names and Positions each hold 70 entries, with node ids 0 to 69.
        /// </summary>
        public const int NodeCount = 70;
        /// <summary>
        /// Divisor of the per-save fuel scale. The straight-line distance from (1860, 2717) to node
        /// 1 at (1688, 2626) is sqrt(172² + 91²) ≈ 194.6, and StraightLineKm rounds it up to 195,
        /// so a vanilla layout would scale by 1.0. A loaded map whose nearest neighbor is 293 km
        /// gives 293/195 ≈ 1.50, which is clamped to 1.4648. At 97 km the ratio is ≈ 0.497, which
        /// is clamped to 0.5.
        /// </summary>
        public const int VanillaKmMin = 195;
        /// <summary>
        /// Equals the last and largest entry of KmVanilla, which is the farthest vanilla node from
        /// Home.
        /// </summary>
        public const int VanillaKmMax = 1863;

        // Vanilla zone band boundaries (km from the Home island).
        public const int BandNum = 765;
        /// <summary>
        /// Several band boundaries match KmVanilla entries exactly: 448 is node 13, 973 is node 37,
        /// and 1460 is node 58.
        /// </summary>
        public const int BandNum2 = 1245;
        public const int BandNum3 = 448;
        public const int BandNum4 = 973;
        public const int BandNum5 = 1460;
        /// <summary>
        /// At 2125 km, this value lies beyond VanillaKmMax, so every vanilla node sits within it.
        /// </summary>
        public const int BandKmEnd = 2125;

        // Enemy inner band starts at 408 km from the Home island.
        public const int EnemyInnerStartKm = 408;

        // Vanilla base names (index == node id).
        public static readonly string[] Names = new string[] {
            "Home island", "Location 2", "Island", "Location 59", "Location 3", "Location 50", "Location 64", "Location 52", "Location 53",
            "Location 60", "Location 63", "Location 61", "Location 51", "Location 4", "Location 49", "Location 12", "Location 49", "Location 58",
            "Location 56", "Location 62", "Location 66", "Location 47", "Location 27", "Location 57", "Location 48", "Location 65", "Location 13",
            "Location 39", "Location 7", "Location 69", "Location 51", "Location 28", "Location 9", "Location 68", "Location 54", "Location 67",
            "Location 25", "Location 40", "Location 14", "Location 8", "Location 26", "Location 6", "Location 23", "Location 24", "Location 52",
            "Location 15", "Location 50", "Location 53", "Location 55", "Location 31", "Location 16", "Location 21", "Location 30", "Location 43",
            "Location 41", "Location 35", "Location 22", "Location 17", "Location 29", "Location 46", "Location 18", "Location 42", "Location 20",
            "Location 37", "Location 44", "Location 32", "Location 47", "Location 33", "Location 38", "Location 34"
        };

        // Per-node straight-line distance from the Home island (km, vanilla data).
        public static readonly int[] KmVanilla = new int[] {
            0, 195, 196, 202, 225, 241, 350, 377, 402, 403, 408, 444, 447, 448, 515, 533, 559, 577, 583, 615, 628, 638, 645, 647, 650, 654, 665,
            739, 796, 800, 846, 860, 863, 870, 873, 906, 911, 973, 977, 994, 1027, 1051, 1084, 1093, 1093, 1157, 1168, 1190, 1210, 1249, 1307,
            1310, 1370, 1376, 1384, 1412, 1435, 1447, 1460, 1505, 1508, 1517, 1636, 1647, 1697, 1707, 1720, 1805, 1835, 1863
        };

        // 70 XY map coordinates of the vanilla world (index == node id).
        public static readonly Vector2i[] Positions = new Vector2i[] {
            new Vector2i(1860, 2717), new Vector2i(1688, 2626), new Vector2i(1846, 2912), new Vector2i(2031, 2611), new Vector2i(1911, 2498),
            new Vector2i(2095, 2766), new Vector2i(1748, 2483), new Vector2i(1667, 2942), new Vector2i(2189, 2635), new Vector2i(1866, 2326),
            new Vector2i(1930, 3107), new Vector2i(1589, 2854), new Vector2i(2193, 2948), new Vector2i(1474, 2492), new Vector2i(1651, 2370),
            new Vector2i(2095, 2252), new Vector2i(2301, 2524), new Vector2i(2126, 2471), new Vector2i(2345, 2728), new Vector2i(2352, 2895),
            new Vector2i(1681, 2261), new Vector2i(2093, 3110), new Vector2i(2361, 3052), new Vector2i(1276, 2514), new Vector2i(1334, 2346),
            new Vector2i(1455, 3016), new Vector2i(1334, 2658), new Vector2i(2447, 2420), new Vector2i(1849, 2158), new Vector2i(2361, 2223),
            new Vector2i(1442, 2803), new Vector2i(2515, 3202), new Vector2i(1416, 2113), new Vector2i(1129, 2645), new Vector2i(2588, 3030),
            new Vector2i(2590, 2333), new Vector2i(2306, 3312), new Vector2i(2679, 2454), new Vector2i(1063, 2814), new Vector2i(1896, 1966),
            new Vector2i(2465, 3362), new Vector2i(1587, 2037), new Vector2i(2137, 3273), new Vector2i(2209, 3466), new Vector2i(2749, 3180),
            new Vector2i(1134, 2979), new Vector2i(2639, 2645), new Vector2i(868, 2730), new Vector2i(2912, 2495), new Vector2i(2087, 3564),
            new Vector2i(1107, 3126), new Vector2i(1911, 3280), new Vector2i(2692, 3618), new Vector2i(2954, 2748), new Vector2i(3042, 2262),
            new Vector2i(648, 2942), new Vector2i(1820, 3195), new Vector2i(983, 3192), new Vector2i(2673, 3706), new Vector2i(3141, 2193),
            new Vector2i(1441, 3149), new Vector2i(3003, 2135), new Vector2i(1627, 3139), new Vector2i(430, 2854), new Vector2i(3263, 2660),
            new Vector2i(1677, 3767), new Vector2i(3215, 2973), new Vector2i(1582, 3792), new Vector2i(409, 2667), new Vector2i(892, 3598)
        };

        // Vanilla map edges as pairs of node ids.
        public static readonly int[,] Edges = new int[,] {
            {2, 0}, {1, 0}, {13, 1}, {0, 4}, {28, 15}, {4, 15}, {28, 39}, {41, 28}, {32, 41}, {32, 14},
            {26, 13}, {38, 26}, {38, 45}, {50, 45}, {57, 50}, {45, 60}, {60, 62}, {62, 56}, {56, 51}, {51, 42},
            {40, 31}, {42, 36}, {36, 40}, {22, 31}, {36, 22}, {43, 36}, {42, 43}, {40, 52}, {58, 52}, {49, 43},
            {65, 49}, {67, 65}, {69, 57}, {55, 38}, {63, 55}, {68, 63}, {15, 27}, {27, 37}, {37, 53}, {53, 64},
            {37, 54}, {61, 54}, {54, 59}, {53, 66}, {14, 4}, {13, 14}, {0, 5}, {5, 12}, {12, 22}, {7, 2},
            {5, 8}, {21, 12}, {24, 13}, {24, 32}, {8, 16}, {16, 27}, {46, 37}, {26, 30}, {22, 34}, {34, 44},
            {37, 48}, {38, 47}, {8, 18}, {13, 23}, {8, 17}, {0, 3}, {4, 9}, {1, 11}, {12, 19}, {2, 10},
            {1, 6}, {11, 25}, {14, 20}, {27, 35}, {26, 33}, {15, 29}, {29, 35}
        };

        // Indices of the vanilla home-island neighbors.
        public static readonly int[] HomeNeighborIndices = new int[] { 1, 2, 3, 4, 5 };
    }
}
