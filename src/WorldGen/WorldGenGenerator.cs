/*
 * Builds a game world map from a fixed template graph of positions and edges. ComputeLayout turns
 * the template into a Layout: positions are scaled, rotated and jittered, extra nodes are added,
 * the canvas is sized, each node gets a km distance from home, and edges are added. BuildRealMap
 * turns that Layout into WorldMap locations and connections, then uses reflection to drive the
 * game's own generator object, band by band. Each band is written in template km, and Band and
 * Remap convert it to the layout's km span. BuildPreviewLayout runs the same layout with a seeded
 * System.Random and tags node kinds only roughly, for drawing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Fleet;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using Mafi.Base;
using UnityEngine;

namespace WorldGenPP.WorldGen {

// Builds the world map: the vanilla graph is scaled, rotated and jittered,
// extra nodes are added by rejection sampling, and the game's own generator
// methods (looked up by reflection) populate the nodes in distance bands.
public static class WorldGenGenerator {
    /// <summary>
    /// Binding flags for reflection lookups that must reach private as well as public instance
    /// members of game types.
    /// </summary>
    const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Straight-line distance between two integer points. It is used both for km from home and for
    /// ranking neighbours.
    /// </summary>
    static double Dist(Vector2i a, Vector2i b) {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Indices below this count are template nodes, in template order. Index 0 is always home.
    /// </summary>
    const int VanillaCount = VanillaWorldMapTemplate.NodeCount;

    // Node count requested by the settings, never below the vanilla count.
    public static int EffectiveNodeCount() {
        int n = WorldGenSettings.MaxNodes;
        if (n < VanillaCount) n = VanillaCount;
        return n;
    }

    /// <summary>
    /// Reads rng in a fixed order: one draw for the rotation, two per non-home template node for
    /// jitter, then 36 per added node. The same rng stream therefore always gives the same layout,
    /// which the preview relies on. The returned positions are in canvas space and rounded to
    /// integers.
    /// </summary>
    public static Layout ComputeLayout(IRng rng) {
        int total = EffectiveNodeCount();
        // Zero when MaxNodes does not exceed the template count. In that case the sampling and the
        // added-node edge loops do nothing.
        int added = total - VanillaCount;
        // One factor multiplies every template offset from home. It is also passed to the
        // reachability check below.
        float scale = VanillaFuelBaseline.ComputeScale();

        // --- vanilla positions, scaled and rotated around home ---
        Vector2i vhome = VanillaWorldMapTemplate.Positions[0];
        // Positions stay in doubles until the canvas shift, so jitter and sampling work without
        // integer rounding.
        double[] rx = new double[total];
        double[] ry = new double[total];
        // Home keeps its template coordinates and is the pivot for scaling and rotation.
        rx[0] = vhome.X;
        ry[0] = vhome.Y;
        // Per-seed rotation (-8..8 deg) so every seed looks different
        // even while the graph relations stay identical.
        double angle = (rng.NextDouble() * 16.0 - 8.0) * Math.PI / 180.0;
        // Standard 2D rotation. With an angle of 0, ca is 1 and sa is 0, so an offset is only
        // scaled.
        double ca = Math.Cos(angle), sa = Math.Sin(angle);
        for (int i = 1; i < VanillaCount; i++) {
            Vector2i v = VanillaWorldMapTemplate.Positions[i];
            // Example: a node 100 units right of home with scale 1.5 gives sx 150 and sy 0. At
            // angle 0 it lands 150 right of home.
            double sx = (v.X - vhome.X) * scale;
            double sy = (v.Y - vhome.Y) * scale;
            double rotX = sx * ca - sy * sa;
            double rotY = sx * sa + sy * ca;
            rx[i] = vhome.X + rotX;
            ry[i] = vhome.Y + rotY;
        }

        // --- shortest vanilla edge, floored at 80*scale ---
        double adjMin = double.MaxValue;
        // Edges is a two-column array, and row e holds the endpoint indices of edge e.
        int evLen = VanillaWorldMapTemplate.Edges.GetLength(0);
        // Edges are measured after scaling and rotation, so adjMin is in the same units as rx and
        // ry.
        for (int e = 0; e < evLen; e++) {
            int a = VanillaWorldMapTemplate.Edges[e, 0];
            int b = VanillaWorldMapTemplate.Edges[e, 1];
            double dx = rx[a] - rx[b];
            double dy = ry[a] - ry[b];
            double dd = Math.Sqrt(dx * dx + dy * dy);
            if (dd < adjMin) adjMin = dd;
        }
        // A shortest edge of 1 unit or less, or NaN, falls back to 80*scale. For example, scale
        // 1.5 gives 120.
        if (adjMin <= 1.0 || double.IsNaN(adjMin)) {
            adjMin = 80.0 * scale;
        }

        // --- jitter: move each vanilla node in a random direction by at
        // most 30% of its nearest-neighbour distance and 30% of the
        // shortest edge ---
        for (int i = 1; i < VanillaCount; i++) {
            // The loop updates positions in place. Nodes with a lower index have already been
            // jittered when node i measures its nearest neighbour.
            double minD = double.MaxValue;
            for (int j = 0; j < VanillaCount; j++) {
                if (j == i) continue;
                double dx = rx[i] - rx[j];
                double dy = ry[i] - ry[j];
                double dd = Math.Sqrt(dx * dx + dy * dy);
                if (dd < minD) minD = dd;
            }
            // Example: nearest neighbour 200 away and adjMin 120 gives maxMove = min(60, 36) = 36.
            double maxMove = Math.Min(0.3 * minD, 0.3 * adjMin);
            double randAngle = rng.NextDouble() * Math.PI * 2.0;
            // The radius is drawn uniformly in [0, maxMove), and the direction is drawn uniformly
            // over a full turn.
            double randM = rng.NextDouble() * maxMove;
            rx[i] += Math.Cos(randAngle) * randM;
            ry[i] += Math.Sin(randAngle) * randM;
        }

        // --- bounding box of the vanilla nodes ---
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < VanillaCount; i++) {
            if (rx[i] < minX) minX = rx[i];
            if (rx[i] > maxX) maxX = rx[i];
            if (ry[i] < minY) minY = ry[i];
            if (ry[i] > maxY) maxY = ry[i];
        }
        double bw = maxX - minX;
        double bh = maxY - minY;
        // Width and height are floored at 1 so a degenerate box still gives a sampling area.
        if (bw < 1.0) bw = 1.0;
        if (bh < 1.0) bh = 1.0;

        // --- added-node rejection sampling: 18 candidates each, keep the
        // one with the largest MIN distance to everything existing ---
        for (int i = 0; i < added; i++) {
            int idx = VanillaCount + i;
            // bestMinD starts at -1 and squared distances are never negative, so the first
            // candidate always replaces this centre default.
            double bx = minX + bw * 0.5;
            double by = minY + bh * 0.5;
            double bestMinD = -1.0;
            for (int c = 0; c < 18; c++) {
                double cx = minX + rng.NextDouble() * bw;
                double cy = minY + rng.NextDouble() * bh;
                double mind = double.MaxValue;
                for (int j = 0; j < idx; j++) {
                    double ex = cx - rx[j];
                    double ey = cy - ry[j];
                    // Squared distances keep the same order as true distances, so no square root
                    // is needed to pick the farthest candidate.
                    double dd = ex * ex + ey * ey;
                    if (dd < mind) mind = dd;
                }
                if (mind > bestMinD) {
                    bestMinD = mind;
                    bx = cx;
                    by = cy;
                }
            }
            rx[idx] = bx;
            ry[idx] = by;
        }

        // --- shift into canvas space ---
        double shiftX = double.MaxValue, shiftY = double.MaxValue;
        for (int i = 0; i < total; i++) {
            if (rx[i] < shiftX) shiftX = rx[i];
            if (ry[i] < shiftY) shiftY = ry[i];
        }
        // Example: if the smallest x is -40, offX is 290 and that node lands at x 250.
        double offX = 250.0 - shiftX;
        double offY = 250.0 - shiftY;
        Vector2i[] pos = new Vector2i[total];
        for (int i = 0; i < total; i++) {
            // Km and every later distance use these rounded integer positions, not the double
            // values above.
            pos[i] = new Vector2i(
                (int)Math.Round(rx[i] + offX),
                (int)Math.Round(ry[i] + offY));
        }

        // --- km from home + canvas size ---
        int[] km = new int[total];
        km[0] = 0;
        int maxCoord = 0;
        for (int i = 0; i < total; i++) {
            // Km is the ceiling of the canvas distance from home. An offset of (300,400) gives
            // 500, and an offset of (1,1) gives 2.
            if (i > 0) km[i] = (int)Math.Ceiling(Dist(pos[0], pos[i]));
            if (pos[i].X > maxCoord) maxCoord = pos[i].X;
            if (pos[i].Y > maxCoord) maxCoord = pos[i].Y;
        }
        // The canvas is square: the largest coordinate plus a 250 margin, but at least 4096. A
        // largest coordinate of 3000 gives 3250, which is raised to 4096.
        int size = maxCoord + 250;
        if (size < 4096) size = 4096;

        // --- vanilla edges + added-node connections + short cross edges ---
        List<int[]> edges = new List<int[]>();
        // Holds one key per undirected edge so no pair is added twice.
        HashSet<long> seen = new HashSet<long>();
        // Drops self-loops and out-of-range indices, and orders each pair smaller index first. The
        // key x*1000000+y is unique while indices stay below 1000000. Example: (7,3) becomes (3,7)
        // with key 3000007.
        void addEdge(int a, int b) {
            if (a == b || a < 0 || b < 0 || a >= total || b >= total) return;
            int x = a, y = b;
            if (x > y) { int t = x; x = y; y = t; }
            long k = x * 1000000L + y;
            if (seen.Add(k)) edges.Add(new int[] { x, y });
        }
        for (int e = 0; e < evLen; e++) {
            addEdge(VanillaWorldMapTemplate.Edges[e, 0], VanillaWorldMapTemplate.Edges[e, 1]);
        }
        // Each added node joins its k nearest nodes (connection-density
        // stat, at least 1).
        int density = WorldGenSettings.GetConnectionDensity();
        // Each added node is ranked only against lower indices, meaning template nodes and earlier
        // added nodes. Because kc is at least 1, every added node gets at least one edge to a node
        // placed before it.
        for (int i = 0; i < added; i++) {
            int idx = VanillaCount + i;
            List<KeyValuePair<int, double>> near = new List<KeyValuePair<int, double>>();
            for (int j = 0; j < idx; j++) {
                near.Add(new KeyValuePair<int, double>(j, Dist(pos[idx], pos[j])));
            }
            near.Sort((p, q) => p.Value.CompareTo(q.Value));
            // A density of zero or less still gives each added node one edge.
            int kc = Math.Max(1, density);
            for (int c = 0; c < kc && c < near.Count; c++) {
                addEdge(idx, near[c].Key);
            }
        }
        // Short cross edges: each node links up to (density - 1) new nearest
        // nodes within (1.5 + 0.5 * density) times the shortest edge.
        double crossMax = (1.5 + 0.5 * density) * adjMin;
        int cross = Math.Max(0, density - 1);
        for (int i = 0; i < total; i++) {
            List<KeyValuePair<int, double>> near = new List<KeyValuePair<int, double>>();
            for (int j = 0; j < total; j++) {
                if (j == i) continue;
                double dd = Dist(pos[i], pos[j]);
                if (dd <= crossMax) near.Add(new KeyValuePair<int, double>(j, dd));
            }
            near.Sort((p, q) => p.Value.CompareTo(q.Value));
            int n = 0;
            for (int c = 0; c < near.Count && n < cross; c++) {
                int a = Math.Min(i, near[c].Key), b = Math.Max(i, near[c].Key);
                // Existing edges are skipped without counting toward n. Each node's loop adds at
                // most `cross` new edges, but a node can also gain edges from other nodes' loops.
                if (seen.Contains(a * 1000000L + b)) continue;
                addEdge(i, near[c].Key);
                n++;
            }
        }

        // --- km span of the non-home nodes ---
        int bootMin = int.MaxValue, bootMax = 0;
        for (int i = 1; i < total; i++) {
            if (km[i] < bootMin) bootMin = km[i];
            if (km[i] > bootMax) bootMax = km[i];
        }
        // With home alone, bootMin stays at MaxValue and falls back to 1. The next line keeps the
        // span at least 1 km wide, so Remap has a range to map onto.
        if (bootMin == int.MaxValue) bootMin = 1;
        if (bootMax <= bootMin) bootMax = bootMin + 1;

        // --- if home has no reachable neighbour, put the nearest one back
        // at its scaled vanilla position (without rotation or jitter) ---
        if (ReachabilityValidator.CountReachableHomeNeighbors(pos, scale) == 0) {
            int nearest = ReachabilityValidator.NearestHomeNeighbor(pos);
            if (nearest > 0) {
                Vector2i vNear = VanillaWorldMapTemplate.Positions[nearest];
                double dx = (vNear.X - vhome.X) * scale;
                double dy = (vNear.Y - vhome.Y) * scale;
                pos[nearest] = new Vector2i(
                    (int)Math.Round(vhome.X + dx + offX),
                    (int)Math.Round(vhome.Y + dy + offY));
                // Only this node's km is recomputed. bootMin, bootMax, edges and the canvas size
                // keep the values computed above.
                km[nearest] = (int)Math.Ceiling(Dist(pos[0], pos[nearest]));
            }
        }

        return new Layout() {
            Pos = pos, Km = km, Edges = edges,
            Count = total, Scale = scale, CanvasSize = size,
            MinKmFinal = bootMin, MaxKmFinal = bootMax
        };
    }

    // Map a VANILLA km (195..1863) onto the layout's [MinKmFinal..
    // MaxKmFinal] span.
    static int Remap(Layout L, int vanillaKm) {
        // Linear map: VanillaKmMin maps to MinKmFinal and VanillaKmMax maps to MaxKmFinal.
        // Example: for a layout span of 300..2700, a template km exactly halfway maps to 1500.
        // Inputs outside the template range extrapolate, and negative results become 0.
        double t = (vanillaKm - VanillaWorldMapTemplate.VanillaKmMin)
            / (double)(VanillaWorldMapTemplate.VanillaKmMax - VanillaWorldMapTemplate.VanillaKmMin);
        int r = (int)Math.Round(L.MinKmFinal + t * (L.MaxKmFinal - L.MinKmFinal));
        return r < 0 ? 0 : r;
    }

    // [start,end) km band from vanilla km bounds. vStart 0 = start at 0.
    static void Band(Layout L, int vStart, int vEnd, out int s, out int e) {
        // A start of 0 is kept as 0 instead of being remapped, so the band also covers nodes
        // nearer than MinKmFinal.
        s = vStart <= 0 ? 0 : Remap(L, vStart);
        e = Remap(L, vEnd);
        // Example: s = e = 500 becomes s 500, e 501.
        if (s >= e) e = s + 1; // guarantee non-empty range
    }

    /// <summary>
    /// Rewraps the numeric id, because the generator methods are invoked with a plain Proto.ID.
    /// </summary>
    static Proto.ID ToProtoId(EntityProto.ID id) {
        return new Proto.ID(id.Value);
    }

    /// <summary>
    /// The same game rng object feeds both ComputeLayout, through MafiRng, and the generator
    /// constructor, so drawing the layout advances the stream the generator uses afterwards.
    /// Placement order matters: entities, settlements, POIs, wrecks, unlocks, backstops, loot, then
    /// pirates.
    /// </summary>
    public static WorldMap BuildRealMap(ProtosDb db, Type generatorType, object mafiRngObj) {
        MafiRng rng = new MafiRng(mafiRngObj);
        Layout L = ComputeLayout(rng);
        WorldMap map = new WorldMap();
        // GetField with default flags finds only a public field. When none exists, the map keeps
        // its default size.
        FieldInfo sizeField = typeof(WorldMap).GetField("Size");
        if (sizeField != null) {
            sizeField.SetValue(map, new Vector2i(L.CanvasSize, L.CanvasSize));
        }

        WorldMapLocation[] locs = new WorldMapLocation[L.Count];
        for (int i = 0; i < L.Count; i++) {
            // Nodes beyond the template's names get a 1-based label, so index 40 becomes "Location
            // 41".
            string name = i < VanillaWorldMapTemplate.Names.Length
                ? VanillaWorldMapTemplate.Names[i]
                : "Location " + (i + 1).ToString();
            locs[i] = new WorldMapLocation(name, L.Pos[i]);
            map.AddLocation(locs[i], false);
        }
        // Every pair here passed addEdge's range check, so both indices are valid in locs.
        foreach (int[] edge in L.Edges) {
            map.AddConnection(locs[edge[0]], locs[edge[1]]);
        }
        map.SetHomeLocation(locs[0]);
        // Failure to set the home graphics is logged and generation goes on.
        try {
            WorldMapLocationGfxProto homeGfx = db.GetOrThrow<WorldMapLocationGfxProto>(Ids.Islands.HomeIsland);
            MethodInfo setGraphics = typeof(WorldMapLocation).GetMethod("SetGraphics", AnyInstance);
            if (setGraphics != null) {
                setGraphics.Invoke(locs[0], new object[] { homeGfx });
            }
        } catch (Exception ex) {
            Debug.Log("[WG++] SetGraphics EXCEPTION: " + ex.Message);
        }

        // Handed to the generator constructor with the map, so the generator sees the layout's km
        // values rather than template ones.
        Dict<WorldMapLocation, int> distances = new Dict<WorldMapLocation, int>();
        for (int i = 0; i < L.Count; i++) {
            distances.Add(locs[i], L.Km[i]);
        }

        // Takes the first constructor and passes arguments in the order db, rng, map, distances.
        // This call is not in a try, so a mismatch propagates to the caller.
        ConstructorInfo ctor = generatorType.GetConstructors(AnyInstance)[0];
        object gen = ctor.Invoke(new object[] { db, mafiRngObj, map, distances });
        // GetMethod returns null for a missing name. Every later Invoke of these sits inside a
        // try, so a missing method shows up as a logged exception at each call.
        MethodInfo mGenEntity = generatorType.GetMethod("generateEntity", AnyInstance);
        MethodInfo mGenEntityNextTo = generatorType.GetMethod("generateEntityNextTo", AnyInstance);
        MethodInfo mGenEnemies = generatorType.GetMethod("generateEnemies", AnyInstance);
        MethodInfo mGenLoot = generatorType.GetMethod("generateLootForEmptyLocations", AnyInstance);
        MethodInfo mGenTreasure = generatorType.GetMethod("upliftEmptyLocationToTreasure", AnyInstance);
        MethodInfo mGenUnlock = generatorType.GetMethod("generateProtoUnlock", AnyInstance);

        // Returns null on any failure. SafeTech ignores null, so a failed placement simply gets no
        // unlock.
        WorldMapLocation GenEntityNextTo(EntityProto.ID id, WorldMapLocation near) {
            try {
                return (WorldMapLocation)mGenEntityNextTo.Invoke(gen, new object[] { ToProtoId(id), near });
            } catch (Exception ex) {
                // Reflection wraps a thrown exception in an outer one, so the inner message is
                // logged when there is one.
                Debug.Log("[WG++] genEntityNextTo(" + id.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
                return null;
            }
        }

        // Takes template km bounds and converts them to a layout band through Band before calling
        // the generator.
        WorldMapLocation GenEntity(EntityProto.ID id, int vS, int vE) {
            Band(L, vS, vE, out int s, out int e);
            try {
                return (WorldMapLocation)mGenEntity.Invoke(gen, new object[] { ToProtoId(id), s, e });
            } catch (Exception ex) {
                Debug.Log("[WG++] genEntity(" + id.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
                return null;
            }
        }

        // Same as GenEntity, but the id is already a plain Proto.ID.
        WorldMapLocation GenPoi(Proto.ID id, int vS, int vE) {
            Band(L, vS, vE, out int s, out int e);
            try {
                return (WorldMapLocation)mGenEntity.Invoke(gen, new object[] { id, s, e });
            } catch (Exception ex) {
                Debug.Log("[WG++] genEntity(" + id.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
                return null;
            }
        }

        void GenUnlock(int vS, int vE, Proto.ID tech) {
            Band(L, vS, vE, out int s, out int e);
            try {
                mGenUnlock.Invoke(gen, new object[] { s, e, tech });
            } catch (Exception ex) {
                Debug.Log("[WG++] genUnlock(" + tech.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // Adds a technology unlock unless the location already unlocks something.
        void SafeTech(WorldMapLocation loc, Proto.ID tech) {
            if (loc == null) return;
            try {
                // A location keeps the first unlock it received. For example, a wreck that already
                // unlocks something gets no CargoShip unlock.
                if (loc.Loot.HasValue && !loc.Loot.Value.ProtosToUnlock.IsEmpty) return;
                Mafi.Base.Prototypes.World.LocationExtensions.AddTechnology(loc, db, tech);
            } catch (Exception ex) {
                Debug.Log("[WG++] SafeTech(" + tech.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // These three are placed next to home before any band-based placement.
        WorldMapLocation oilRig = GenEntityNextTo(Ids.World.OilRigCost1, locs[0]);
        SafeTech(oilRig, Ids.Technology.OilDrilling);
        GenEntityNextTo(Ids.World.Settlement1, locs[0]);
        WorldMapLocation firstWreck = GenEntityNextTo(Ids.World.CargoShipWreckCost1, locs[0]);
        SafeTech(firstWreck, Ids.Technology.CargoShip);
        // The band 403..559 is in template km and is remapped inside GenEntity.
        WorldMapLocation secondRig = GenEntity(Ids.World.OilRigCost2, 403, 559);
        SafeTech(secondRig, Ids.Technology.OilDrilling);
        GenEntity(Ids.World.WaterWell, 765, 973);

        // The local functions are passed as delegates, so the helpers share this generator
        // instance and layout.
        PlaceSettlements(GenEntity, SafeTech);
        PlacePois(GenPoi, L);
        PlaceWrecks(GenEntity, SafeTech);

        // All generated unlocks run before the backstops, so EnsureTechPresent only acts when
        // generation left a technology unplaced.
        GenUnlock(444, 615, Ids.Technology.ShipRadar);
        GenUnlock(654, 873, Ids.Technology.ShipRadarT2);
        GenUnlock(350, 447, Ids.Technology.WheatSeeds);
        GenUnlock(377, 533, Ids.Technology.CornSeeds);
        GenUnlock(533, 638, Ids.Technology.SoybeansSeeds);
        GenUnlock(765, 973, Ids.Technology.Microchip);
        GenUnlock(765, 873, Ids.Technology.CanolaSeeds);
        GenUnlock(765, 911, Ids.Technology.SugarCaneSeeds);
        GenUnlock(765, 973, Ids.Technology.FruitSeeds);
        GenUnlock(973, 1245, Ids.Technology.PoppySeeds);

        EnsureTechPresent(map, locs, L, db, Ids.Technology.ShipRadar);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.ShipRadarT2);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.WheatSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.CornSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.SoybeansSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.Microchip);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.CanolaSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.SugarCaneSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.FruitSeeds);
        EnsureTechPresent(map, locs, L, db, Ids.Technology.PoppySeeds);

        // Must follow PlaceLoot, because PlacePirates counts treasure locations that loot
        // placement creates.
        PlaceLoot(mGenLoot, mGenTreasure, gen, db, L);
        PlacePirates(mGenEnemies, gen, db, locs, L);
        return map;
    }

    // --------------------------------------------------------------------
    // Place settlements / POIs / wrecks / techs / loot / pirates
    // --------------------------------------------------------------------

    static void PlaceSettlements(Func<EntityProto.ID, int, int, WorldMapLocation> entity,
            Action<WorldMapLocation, Proto.ID> safeTech) {
        (EntityProto.ID, int, int, bool)[] villages = {
            (Ids.World.Settlement2, 377, 444, false),
            (Ids.World.SettlementForFuel, 615, 765, false),
            (Ids.World.SettlementForShips, 444, 765, true),
            (Ids.World.Settlement3, 765, 973, false),
            (Ids.World.Settlement4, 973, 1245, false),
            (Ids.World.Settlement5, 1245, 1460, false),
            (Ids.World.SettlementForUranium, 1245, 1460, false),
        };
        // Example: MaxVillages 10 places 9 settlements. The seven table rows are used once, then
        // Settlement2 and SettlementForFuel again. Only SettlementForShips rows also get the
        // CargoShip unlock.
        int vs = Math.Max(1, WorldGenSettings.MaxVillages - 1);
        for (int idx = 0; idx < vs; idx++) {
            var t = villages[idx % villages.Length];
            var location = entity(t.Item1, t.Item2, t.Item3);
            if (t.Item4) {
                safeTech(location, Ids.Technology.CargoShip);
            }
        }
    }

    // Points of interest: a quarter in the near band, a third in the middle
    // band and the rest in the far band.
    static void PlacePois(Func<Proto.ID, int, int, WorldMapLocation> entity, Layout L) {
        // Both lookups wrap around by modulo. With three selections, index 4 reads selection 1,
        // and that value picks a type id modulo the id count.
        Proto.ID PoiId(int index) {
            int selection = WorldGenSettings.POISelections[index % WorldGenSettings.POISelections.Length];
            return new Proto.ID(WorldGenSettings.POITypeIds[selection % WorldGenSettings.POITypeIds.Length]);
        }
        WorldGenSettings.ResizePOISelections();
        int count = WorldGenSettings.MaxPOI;
        if (count <= 0) return;
        // Example: count 10 gives near 2, mid 3 and far 5. Count 2 gives near 1, mid 1 and far 0.
        int nearCount = Math.Max(1, count / 4);
        int midCount = Math.Max(1, count / 3);
        int farCount = count - nearCount - midCount;
        if (farCount < 0) farCount = 0;
        // The next counter runs across all three bands, so each POI takes the next selection in
        // turn.
        int next = 0;
        for (int i = 0; i < nearCount; i++, next++) {
            entity(PoiId(next), 408, 765);
        }
        for (int i = 0; i < midCount; i++, next++) {
            entity(PoiId(next), 765, 1245);
        }
        for (int i = 0; i < farCount; i++, next++) {
            entity(PoiId(next), 1245, 2125);
        }
    }

    // Cargo ship wrecks: the first half cheap and near, the rest farther out.
    static void PlaceWrecks(Func<EntityProto.ID, int, int, WorldMapLocation> entity,
            Action<WorldMapLocation, Proto.ID> safeTech) {
        int count = WorldGenSettings.CargoShipWrecks;
        for (int i = 0; i < count; i++) {
            // Example: count 5 gives 2 early wrecks (i = 0, 1) and 3 late ones. Count 1 gives no
            // early wreck.
            bool early = i < count / 2;
            EntityProto.ID id = early ? Ids.World.CargoShipWreckCost1 : Ids.World.CargoShipWreckCost2;
            int vS = early ? 402 : 765;
            int vE = early ? 765 : 2125;
            WorldMapLocation loc = entity(id, vS, vE);
            safeTech(loc, Ids.Technology.CargoShip);
        }
    }

    // Backstop: if no location unlocks the technology, put it on the
    // nearest location without an entity or unlocks.
    static void EnsureTechPresent(WorldMap map, WorldMapLocation[] locs, Layout L, ProtosDb db, Proto.ID tech) {
        try {
            // The first pass checks every location, home included, and returns as soon as one
            // already unlocks the technology.
            for (int i = 0; i < locs.Length; i++) {
                WorldMapLocation loc = locs[i];
                if (loc.Loot.HasValue) {
                    ImmutableArray<TechnologyProto> unlocks = loc.Loot.Value.ProtosToUnlock;
                    if (!unlocks.IsEmpty) {
                        foreach (TechnologyProto unlock in unlocks) {
                            // Technologies are matched by their numeric id value.
                            if (unlock != null && unlock.Id.Value == tech.Value) {
                                return;
                            }
                        }
                    }
                }
            }
            int best = -1;
            int bestKm = int.MaxValue;
            // Home is skipped. A tie in km keeps the lower index, because the comparison is
            // strict.
            for (int i = 1; i < locs.Length; i++) {
                WorldMapLocation loc = locs[i];
                if (!loc.EntityProto.HasValue) {
                    if (!loc.Loot.HasValue || loc.Loot.Value.ProtosToUnlock.IsEmpty) {
                        if (L.Km[i] < bestKm) {
                            bestKm = L.Km[i];
                            best = i;
                        }
                    }
                }
            }
            if (best >= 0) {
                Mafi.Base.Prototypes.World.LocationExtensions.AddTechnology(locs[best], db, tech);
                Debug.Log(string.Format("[WG++] backstop placed tech {0} at node {1} km={2}", tech.Value, best, bestKm));
            } else {
                Debug.Log("[WG++] backstop FAILED to place tech " + tech.Value + " (no free node)");
            }
        } catch (Exception ex) {
            Debug.Log("[WG++] EnsureTechPresent(" + tech.Value + ") EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
        }
    }

    static void PlaceLoot(MethodInfo mGenLoot, MethodInfo mGenTreasure, object gen, ProtosDb db, Layout L) {
        float mult = WorldGenSettings.GetLootMultiplierFloat();
        // Scales and truncates an amount, with a floor of 1. With mult 0.5, 100 becomes 50 and 1
        // becomes 0, which is raised to 1. With mult 0.33, 40 gives 13.2, truncated to 13.
        int Q(int amount) {
            int scaled = (int)(amount * mult);
            return scaled >= 1 ? scaled : 1;
        }
        // Each band gets an array holding one bundle of products.
        void Loot(int vS, int vE, AssetValue[] set) {
            Band(L, vS, vE, out int s, out int e);
            try {
                mGenLoot.Invoke(gen, new object[] { s, e, set });
            } catch (Exception ex) {
                Debug.Log("[WG++] genLoot EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }
        void Treasure(int vS, int vE, int count) {
            if (count <= 0) return;
            Band(L, vS, vE, out int s, out int e);
            try {
                mGenTreasure.Invoke(gen, new object[] { s, e, count });
            } catch (Exception ex) {
                Debug.Log("[WG++] genTreasure EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        ProductProto ironScrap = db.GetOrThrow<ProductProto>(Ids.Products.IronScrap);
        ProductProto copperScrap = db.GetOrThrow<ProductProto>(Ids.Products.CopperScrap);
        ProductProto rubber = db.GetOrThrow<ProductProto>(Ids.Products.Rubber);
        ProductProto copper = db.GetOrThrow<ProductProto>(Ids.Products.Copper);
        ProductProto vehicleParts = db.GetOrThrow<ProductProto>(Ids.Products.VehicleParts);
        ProductProto electronics2 = db.GetOrThrow<ProductProto>(Ids.Products.Electronics2);
        ProductProto electronics3 = db.GetOrThrow<ProductProto>(Ids.Products.Electronics3);

        // The five loot bands meet end to end: 0..448, 448..765, 765..973, 973..1245 and
        // 1245..2125.
        Loot(0, 448, new AssetValue[] {
            new AssetValue(ironScrap.WithQuantity(Q(100)), rubber.WithQuantity(Q(40)),
                copper.WithQuantity(Q(60)), vehicleParts.WithQuantity(Q(12)))
        });
        Loot(448, 765, new AssetValue[] {
            new AssetValue(ironScrap.WithQuantity(Q(40)), copperScrap.WithQuantity(Q(80)),
                rubber.WithQuantity(Q(20)), copper.WithQuantity(Q(40)))
        });
        Loot(765, 973, new AssetValue[] {
            new AssetValue(electronics2.WithQuantity(Q(60)), electronics3.WithQuantity(Q(30)))
        });
        Loot(973, 1245, new AssetValue[] {
            new AssetValue(electronics2.WithQuantity(Q(80)), electronics3.WithQuantity(Q(40)))
        });
        Loot(1245, 2125, new AssetValue[] {
            new AssetValue(electronics2.WithQuantity(Q(80)), electronics3.WithQuantity(Q(60)))
        });

        int treasures = WorldGenSettings.TreasureNodes;
        // Example: 12 treasures gives 2 in each of the first four bands and 4 in the last. 3
        // treasures gives 0, 0, 0, 0 and 3, and the zero-count bands return early inside Treasure.
        int perBand = Math.Max(0, treasures / 5);
        int lastBand = treasures - perBand * 4;
        Treasure(0, 448, perBand);
        Treasure(448, 765, perBand);
        Treasure(765, 973, perBand);
        Treasure(973, 1245, perBand);
        Treasure(1245, 2125, lastBand);
    }

    // --------------------------------------------------------------------
    // Pirates
    // --------------------------------------------------------------------

    // Pirate probabilities are scaled so the expected pirate count on free
    // nodes beyond the first band fits what MaxPirates leaves after mines
    // and treasures (which the generator guards) are counted.
    static void PlacePirates(MethodInfo mGenEnemies, object gen, ProtosDb db,
            WorldMapLocation[] locs, Layout L) {
        if (WorldGenSettings.MaxPirates <= 0) return;
        int occupied = 0;
        int free = 0;
        // Only nodes at or beyond the remapped inner enemy distance are counted. Villages are left
        // out of both counts.
        int minKm = Remap(L, VanillaWorldMapTemplate.EnemyInnerStartKm);
        for (int n = 0; n < locs.Length; n++) {
            if (L.Km[n] >= minKm) {
                WorldMapLocation loc = locs[n];
                bool isMine = loc.EntityProto.HasValue && loc.EntityProto.Value is WorldMapMineProto;
                bool isTreasure = loc.Loot.HasValue && loc.Loot.Value.IsTreasure;
                bool isVillage = loc.EntityProto.HasValue && loc.EntityProto.Value is WorldMapVillageProto;
                if (!isVillage) {
                    if (isMine || isTreasure) {
                        occupied++;
                    } else {
                        free++;
                    }
                }
            }
        }
        double scale = 1.0;
        // Example: MaxPirates 10 with 2 occupied and 20 free gives expected 17 and scale 8/17,
        // about 0.47, so a 0.75 band becomes about 0.35. With no free nodes the scale stays 1.0.
        // With nothing remaining it is 0 and every Enemies call returns early.
        int remaining = WorldGenSettings.MaxPirates - occupied;
        if (remaining <= 0) {
            scale = 0.0;
        } else if (free > 0) {
            double expected = free * 0.85;
            scale = remaining / Math.Max(1.0, expected);
            if (scale > 1.0) scale = 1.0;
            if (scale < 0.0) scale = 0.0;
        }

        // The fleet is passed to the generator as a factory, not as a built fleet. The probability
        // is the band value times the scale, capped at 1.
        void Enemies(int vS, int vE, float prob, Func<BattleFleet> fleet) {
            Band(L, vS, vE, out int s, out int e);
            float p = (float)(prob * scale);
            if (p <= 0f) return;
            if (p > 1f) p = 1f;
            try {
                mGenEnemies.Invoke(gen, new object[] { s, e, p, fleet });
            } catch (Exception ex) {
                Debug.Log("[WG++] genEnemies EXCEPTION: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // Loadout order is gun0, gun1, gun2, gun3, armorT1, armorT2. For example, the Cruiser with
        // 0,3,0,0,1,0 carries three Gun1 and one ArmorT1.
        Enemies(408, 447, 0.75f, () => NewPirates(db, Ids.Fleet.Hulls.Scout, 1, 0, 0, 0, 0, 0));
        Enemies(448, 533, 0.75f, () => NewPirates(db, Ids.Fleet.Hulls.Patrol, 0, 1, 0, 0, 0, 0));
        Enemies(559, 765, 0.75f, () => NewPiratesMulti(db,
            new FleetEntityHullProto.ID[] { Ids.Fleet.Hulls.Scout, Ids.Fleet.Hulls.Scout },
            new int[][] { new int[] { 0, 1, 0, 0, 0, 0 }, new int[] { 0, 0, 1, 0, 0, 0 } }));
        Enemies(796, 860, 0.85f, () => NewPiratesMulti(db,
            new FleetEntityHullProto.ID[] { Ids.Fleet.Hulls.Patrol, Ids.Fleet.Hulls.Patrol },
            new int[][] { new int[] { 0, 1, 0, 0, 0, 0 }, new int[] { 0, 0, 1, 0, 0, 0 } }));
        Enemies(863, 870, 0.85f, () => NewPirates(db, Ids.Fleet.Hulls.Cruiser, 0, 3, 0, 0, 1, 0));
        Enemies(873, 911, 0.85f, () => NewPiratesMulti(db,
            new FleetEntityHullProto.ID[] { Ids.Fleet.Hulls.Cruiser, Ids.Fleet.Hulls.Patrol },
            new int[][] { new int[] { 0, 3, 0, 0, 1, 0 }, new int[] { 0, 2, 0, 0, 1, 0 } }));
        Enemies(973, 994, 0.85f, () => NewPirates(db, Ids.Fleet.Hulls.Cruiser, 0, 2, 1, 0, 1, 0));
        Enemies(1027, 1245, 0.85f, () => NewPirates(db, Ids.Fleet.Hulls.Cruiser, 0, 1, 2, 0, 0, 0));
        Enemies(1249, 1460, 1f, () => NewPirates(db, Ids.Fleet.Hulls.Cruiser, 0, 0, 3, 0, 2, 0));
        Enemies(1460, 2125, 1f, () => NewPiratesMulti(db,
            new FleetEntityHullProto.ID[] { Ids.Fleet.Hulls.Cruiser, Ids.Fleet.Hulls.Patrol },
            new int[][] { new int[] { 0, 0, 3, 0, 2, 0 }, new int[] { 0, 0, 2, 0, 1, 0 } }));
    }

    /// <summary>
    /// Builds a one-ship fleet from a single hull and loadout.
    /// </summary>
    static BattleFleet NewPirates(ProtosDb db, FleetEntityHullProto.ID hullId,
            int g0, int g1, int g2, int g3, int a1, int a2) {
        BattleFleet fleet = new BattleFleet("Pirates", false);
        fleet.AddEntity(MakeShip(db, hullId, g0, g1, g2, g3, a1, a2));
        return fleet;
    }

    // loadouts[i] = { gun0, gun1, gun2, gun3, armorT1, armorT2 } for hulls[i].
    static BattleFleet NewPiratesMulti(ProtosDb db, FleetEntityHullProto.ID[] hulls, int[][] loadouts) {
        BattleFleet fleet = new BattleFleet("Pirates", false);
        // loadouts needs at least hulls.Length rows of six counts, or indexing throws.
        for (int i = 0; i < hulls.Length; i++) {
            fleet.AddEntity(MakeShip(db, hulls[i], loadouts[i][0], loadouts[i][1], loadouts[i][2],
                loadouts[i][3], loadouts[i][4], loadouts[i][5]));
        }
        return fleet;
    }

    static FleetEntity MakeShip(ProtosDb db, FleetEntityHullProto.ID hullId,
            int g0, int g1, int g2, int g3, int a1, int a2) {
        // Each id is looked up with GetOrThrow, so an unknown hull, weapon or armor id throws.
        // Engine and bridge parts are passed as null.
        FleetEntityHullProto hull = db.GetOrThrow<FleetEntityHullProto>(hullId);
        Lyst<FleetWeaponProto> weapons = new Lyst<FleetWeaponProto>();
        weapons.AddRepeated(db.GetOrThrow<FleetWeaponProto>(Ids.Fleet.Weapons.Gun0), g0);
        weapons.AddRepeated(db.GetOrThrow<FleetWeaponProto>(Ids.Fleet.Weapons.Gun1), g1);
        weapons.AddRepeated(db.GetOrThrow<FleetWeaponProto>(Ids.Fleet.Weapons.Gun2), g2);
        weapons.AddRepeated(db.GetOrThrow<FleetWeaponProto>(Ids.Fleet.Weapons.Gun3), g3);
        Lyst<FleetEntityPartProto> armor = new Lyst<FleetEntityPartProto>();
        armor.AddRepeated(db.GetOrThrow<FleetEntityPartProto>(Ids.Fleet.Armor.ArmorT1), a1);
        armor.AddRepeated(db.GetOrThrow<FleetEntityPartProto>(Ids.Fleet.Armor.ArmorT2), a2);
        return new FleetEntity(hull, weapons.ToImmutableArray(), armor.ToImmutableArray(),
            (FleetEnginePartProto)null, (FleetBridgePartProto)null);
    }

    // --------------------------------------------------------------------
    // Preview
    // --------------------------------------------------------------------

    // Seeded layout with normalised coordinates and an approximate tagging
    // of node kinds, for drawing a preview.
    public static PreviewResult BuildPreviewLayout(int seed) {
        // Uses the same ComputeLayout with a System.Random seed, so a given seed always previews
        // the same graph. The game generator is never touched here.
        Layout L = ComputeLayout(new SysRng(seed));
        PreviewResult res = new PreviewResult() { Edges = L.Edges };
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = int.MinValue;
        int maxY = int.MinValue;
        for (int i = 0; i < L.Count; i++) {
            if (L.Pos[i].X < minX) minX = L.Pos[i].X;
            if (L.Pos[i].Y < minY) minY = L.Pos[i].Y;
            if (L.Pos[i].X > maxX) maxX = L.Pos[i].X;
            if (L.Pos[i].Y > maxY) maxY = L.Pos[i].Y;
        }
        // Width and height are floored at 1, so a flat layout does not divide by zero. Coordinates
        // end up in 0..1.
        float width = Math.Max(1, maxX - minX);
        float height = Math.Max(1, maxY - minY);
        for (int i = 0; i < L.Count; i++) {
            res.Xs.Add((L.Pos[i].X - minX) / width);
            res.Ys.Add((L.Pos[i].Y - minY) / height);
            res.Kinds.Add(NodeKind.Empty);
        }
        res.Kinds[0] = NodeKind.Home;
        // A second stream derived from the seed keeps tagging draws separate from the layout
        // draws.
        SysRng rng = new SysRng(seed ^ 20817);

        // Returns the nearest still-empty non-home node with km inside [minKm, maxKm], or -1 when
        // there is none.
        int TakeNearestEmpty(int minKm, int maxKm) {
            int best = -1;
            int bestKm = int.MaxValue;
            for (int i = 1; i < L.Count; i++) {
                if (res.Kinds[i] == NodeKind.Empty && L.Km[i] >= minKm && L.Km[i] <= maxKm && L.Km[i] < bestKm) {
                    bestKm = L.Km[i];
                    best = i;
                }
            }
            return best;
        }

        // Shuffles the empty candidates in the inclusive km range, then tags the first count of
        // them. A node sitting exactly on a boundary km can fall into either adjacent band,
        // whichever runs first.
        void TagBand(NodeKind kind, int count, int minKm, int maxKm) {
            if (count <= 0) return;
            List<int> candidates = new List<int>();
            for (int i = 1; i < L.Count; i++) {
                if (res.Kinds[i] == NodeKind.Empty && L.Km[i] >= minKm && L.Km[i] <= maxKm) {
                    candidates.Add(i);
                }
            }
            // Fisher–Yates shuffle. k is drawn from [0, j] because NextInt's upper bound is
            // exclusive.
            for (int j = candidates.Count - 1; j > 0; j--) {
                int k = rng.NextInt(0, j + 1);
                int tmp = candidates[j];
                candidates[j] = candidates[k];
                candidates[k] = tmp;
            }
            int take = Math.Min(count, candidates.Count);
            for (int i = 0; i < take; i++) {
                res.Kinds[candidates[i]] = kind;
            }
        }

        // Mirrors the three placements next to home in the real map: each takes the nearest node
        // still empty.
        int mine = TakeNearestEmpty(0, L.MaxKmFinal);
        if (mine >= 0) res.Kinds[mine] = NodeKind.Mine;
        int village = TakeNearestEmpty(0, L.MaxKmFinal);
        if (village >= 0) res.Kinds[village] = NodeKind.Village;
        int wreck = TakeNearestEmpty(0, L.MaxKmFinal);
        if (wreck >= 0) res.Kinds[wreck] = NodeKind.Wreck;

        // Band edges are remapped the same way as in the real map.
        int nearStart = Remap(L, 408);
        int midStart = Remap(L, 765);
        int farStart = Remap(L, 1245);
        int end = L.MaxKmFinal + 1;
        // Example: 9 pirates tags up to 4 near, 4 mid and 9 far, each limited by the empty nodes
        // left at that point.
        int villages = Math.Max(0, WorldGenSettings.MaxVillages - 1);
        int pois = WorldGenSettings.MaxPOI;
        int wrecks = Math.Max(0, WorldGenSettings.CargoShipWrecks - 1);
        int treasures = WorldGenSettings.TreasureNodes;
        int pirates = WorldGenSettings.MaxPirates;

        // Order matters: earlier kinds take nodes first, and pirates are tagged last, so they only
        // get the leftovers.
        TagBand(NodeKind.Village, villages / 3 + 1, nearStart, midStart);
        TagBand(NodeKind.Village, villages / 3 + 1, midStart, farStart);
        TagBand(NodeKind.Village, villages, farStart, end);
        TagBand(NodeKind.Mine, pois / 4 + 1, nearStart, midStart);
        TagBand(NodeKind.Mine, pois / 3 + 1, midStart, farStart);
        TagBand(NodeKind.Mine, pois, farStart, end);
        TagBand(NodeKind.Wreck, wrecks / 2 + 1, nearStart, midStart);
        TagBand(NodeKind.Wreck, wrecks, midStart, end);
        TagBand(NodeKind.Treasure, treasures / 3 + 1, nearStart, midStart);
        TagBand(NodeKind.Treasure, treasures / 3 + 1, midStart, farStart);
        TagBand(NodeKind.Treasure, treasures, farStart, end);
        TagBand(NodeKind.Pirate, pirates / 3 + 1, nearStart, midStart);
        TagBand(NodeKind.Pirate, pirates / 3 + 1, midStart, farStart);
        TagBand(NodeKind.Pirate, pirates, farStart, end);
        return res;
    }

    // --------------------------------------------------------------------
    // Types
    // --------------------------------------------------------------------

    public sealed class SysRng : IRng {
        /// <summary>
        /// Seeded System.Random, so a given seed always gives the same sequence.
        /// </summary>
        private readonly System.Random _r;

        public SysRng(int seed) {
            _r = new System.Random(seed);
        }

        public int NextInt(int a, int b) {
            // An empty or inverted range returns a instead of calling Next, which is exclusive at
            // b.
            if (b <= a) return a;
            return _r.Next(a, b);
        }

        public double NextDouble() {
            return _r.NextDouble();
        }
    }

    // Wraps the game's rng object, calling its NextInt(int, int) by reflection.
    public sealed class MafiRng : IRng {
        private readonly object _o;
        private readonly MethodInfo _nextInt;

        public MafiRng(object o) {
            _o = o;
            // The lookup is null when o is null or has no such method.
            _nextInt = o?.GetType().GetMethod("NextInt", new Type[] { typeof(int), typeof(int) });
        }

        /// <summary>
        /// Any failure, including a missing method, returns the lower bound a.
        /// </summary>
        public int NextInt(int a, int b) {
            if (b <= a) return a;
            try {
                return (int)_nextInt.Invoke(_o, new object[] { a, b });
            } catch {
                return a;
            }
        }

        public double NextDouble() {
            // Given IRng's exclusive upper bound, values run from 0 to 0.999999 in steps of 1e-6.
            return NextInt(0, 1000000) / 1e6;
        }
    }

    /// <summary>
    /// All arrays are indexed by node, with 0 as home. Each edge pair holds the smaller index
    /// first. Remap maps onto the MinKmFinal..MaxKmFinal span.
    /// </summary>
    public sealed class Layout {
        public Vector2i[] Pos;
        public int[] Km;
        public List<int[]> Edges;
        public int Count;
        public float Scale;
        public int CanvasSize;
        public int MinKmFinal;
        public int MaxKmFinal;
    }

    /// <summary>
    /// Xs, Ys and Kinds run parallel, indexed by node. Edges is the same list object as the
    /// Layout's.
    /// </summary>
    public sealed class PreviewResult {
        public List<int[]> Edges;
        public List<float> Xs = new List<float>();
        public List<float> Ys = new List<float>();
        public List<NodeKind> Kinds = new List<NodeKind>();
    }

    /// <summary>
    /// ComputeLayout draws only through NextDouble. The preview's tagging uses NextInt.
    /// </summary>
    public interface IRng {
        int NextInt(int minIncl, int maxExcl);
        double NextDouble();
    }

    /// <summary>
    /// The preview starts every node as Empty and marks home as Home. Only Empty nodes can be
    /// tagged with another kind.
    /// </summary>
    public enum NodeKind {
        Home = 0,
        Village = 1,
        Mine = 2,
        Pirate = 3,
        Treasure = 4,
        Wreck = 5,
        Empty = 6,
    }
}

}
