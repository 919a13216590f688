/*
 * Holds the generator's settings as shared static fields. Villages, mines and rigs, wrecks,
 * treasures and pirates share a budget of one node per location except home. Usage,
 * GetMaxForSetting and ClampEntitiesToBudget keep the counts inside that budget, counting pirates
 * only beyond the mines and treasures they guard. A preset or a loaded profile overwrites the
 * fields, and both end by sizing POISelections to MaxPOI. Profiles are key=value text files, one
 * per slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mafi;
using Mafi.Base;
using UnityEngine;
using WorldGenPP.Campaign;
using WorldGenPP.WorldGen;

namespace WorldGenPP;

/// <summary>
/// The values the WorldGen tab edits and the generator reads. Defaults are the vanilla map's.
/// </summary>
public static class WorldGenSettings
{
    private const int VanillaWorldSize = (int)VanillaFuelBaseline.BaselineWorldSize;
    private const int VanillaNodes = VanillaWorldMapTemplate.NodeCount;

    public static bool Enabled = false;
    public static int WorldSize = VanillaWorldSize;
    public static int MaxNodes = 71;
    /// <summary>Links per added node (1 keeps the vanilla graph as it is).</summary>
    public static int NodeSpacing = 2;
    public static int MaxVillages = 8;
    public static int MaxPOI = 18;
    public static int CargoShipWrecks = 4;
    public static int TreasureNodes = 10;
    /// <summary>Tenths: 10 = 1.0x.</summary>
    public static int LootMultiplier = 10;
    public static int MaxPirates = 35;
    public static int ShipyardCargoCapacity = 0;

    public static bool CampaignEnabled = true;
    /// <summary>
    /// WorldGenPPMod.SetupGamePostfix sets this back to 0 whenever a saved game is loaded.
    /// </summary>
    public static int CampaignMode = 0;
    public static string CampaignDisplayName = "";
    public static string CampaignIdToJoin = "";

    // Parallel arrays: the host's oil rigs, then the five mines of WorldGenMineData.
    public static readonly string[] POITypeNames = {
        "Oil rig", "Oil rig (large)", "Gold mine", "Iron mine", "Copper mine", "Titanium mine", "Sand quarry",
    };
    /// <summary>
    /// POISelections holds indexes into these parallel arrays, and ResizePOISelections cycles new
    /// slots through them by POITypeIds.Length.
    /// </summary>
    public static readonly string[] POITypeIds = {
        Ids.World.OilRigCost1.Value, Ids.World.OilRigCost2.Value,
        WorldGenMineData.GoldMineId.Value, WorldGenMineData.IronMineId.Value, WorldGenMineData.CopperMineId.Value,
        WorldGenMineData.TitaniumMineId.Value, WorldGenMineData.SandMineId.Value,
    };
    public static readonly string[] POITypeIcons = {
        "WorldGenPP/Icons/BradelinPP.png", "WorldGenPP/Icons/BradelinPP.png", "WorldGenPP/Icons/BradelinPP.png",
        "WorldGenPP/Icons/BradelinPP.png", "WorldGenPP/Icons/BradelinPP.png", "WorldGenPP/Icons/BradelinPP.png",
        "WorldGenPP/Icons/BradelinPP.png",
    };
    /// <summary>One type index per mine-or-rig slot.</summary>
    public static int[] POISelections;

    // Presets: world size, nodes, villages, mines and rigs, wrecks, treasure, loot, pirates.
    public static readonly string[] PresetLabels = { "Vanilla", "Compact", "Large", "Huge" };
    /// <summary>
    /// Each row belongs to the PresetLabels entry at the same index, and its columns follow the
    /// order in the comment above.
    /// </summary>
    private static readonly int[][] s_presets = {
        new[] { 4096, 71, 8, 18, 4, 10, 10, 35 },
        new[] { 3072, 70, 6, 12, 3, 6, 10, 20 },
        new[] { 5000, 110, 12, 26, 6, 14, 12, 50 },
        new[] { 6000, 160, 16, 36, 8, 20, 15, 70 },
    };

    public static void ApplyPreset(int index)
    {
        int[] p = s_presets[index];
        WorldSize = p[0];
        // Nodes are fitted to the range for the new world size before the entity counts, because
        // the entity budget is derived from MaxNodes.
        MaxNodes = Math.Clamp(p[1], GetMinNodesForSize(WorldSize), GetMaxNodesForSize(WorldSize));
        MaxVillages = p[2];
        MaxPOI = p[3];
        CargoShipWrecks = p[4];
        TreasureNodes = p[5];
        LootMultiplier = p[6];
        MaxPirates = p[7];
        ClampEntitiesToBudget();
        ResizePOISelections();
    }

    /// <summary>
    /// With 70 vanilla nodes at the vanilla size, 70 × 0.75 = 52.5 rounds to 52, so the minimum
    /// stays 70; at twice that size the minimum is 105.
    /// </summary>
    public static int GetMinNodesForSize(int worldSize)
    {
        // Never below the generator's 70 vanilla nodes.
        return Math.Max(VanillaNodes, (int)Math.Round(VanillaNodes * 0.75 * worldSize / VanillaWorldSize));
    }

    public static int GetMaxNodesForSize(int worldSize)
    {
        // Grows with the map's area: 140 at the vanilla size.
        double ratio = (double)worldSize / VanillaWorldSize;
        // At twice the vanilla size the area term is 2 × 70 × 4 = 560. At half the size it is only
        // 35, so the first term raises the top to 70 + 10 = 80.
        return Math.Max(GetMinNodesForSize(worldSize) + 10, (int)Math.Round(2 * VanillaNodes * ratio * ratio));
    }

    /// <summary>Every node but home can hold one entity.</summary>
    public static int GetAvailableEntityBudget() => Math.Max(0, MaxNodes - 1);

    /// <summary>
    /// Villages have a floor of 1 and every other setting a floor of 0. ClampEntitiesToBudget never
    /// lowers a setting past its floor.
    /// </summary>
    public static int GetMinForSetting(string name) => name == "Villages" ? 1 : 0;

    /// <summary>
    /// Nodes a setting takes. Pirates guard mines and treasures first, so only the pirates beyond
    /// those take nodes of their own.
    /// </summary>
    private static int Usage(string name)
    {
        switch (name)
        {
            case "Villages": return MaxVillages;
            case "POI": return MaxPOI;
            case "Wrecks": return CargoShipWrecks;
            case "Treasure": return TreasureNodes;
            // With the defaults, 35 pirates − 18 mines and rigs − 10 treasures leaves 7 pirates
            // that need nodes of their own.
            case "Pirates": return Math.Max(0, MaxPirates - MaxPOI - TreasureNodes);
            default: return 0;
        }
    }

    private static readonly string[] s_entitySettings = { "Villages", "POI", "Wrecks", "Treasure", "Pirates" };

    /// <summary>What the budget leaves for this setting after the others.</summary>
    public static int GetMaxForSetting(string name)
    {
        // Pirates are left out of this sum because their node use depends on POI and Treasure; the
        // lines below handle it.
        int others = 0;
        foreach (string s in s_entitySettings)
            if (s != name && s != "Pirates") others += Usage(s);
        int left = GetAvailableEntityBudget() - others;
        // Pirates may use the free nodes plus one guard post per POI and treasure. With the
        // defaults, 70 − 40 = 30 free nodes allow up to 58 pirates.
        if (name == "Pirates") return Math.Max(0, left + MaxPOI + TreasureNodes);
        // Raising POI or Treasure also absorbs overflow pirates, so only the other settings lose
        // the pirates' own nodes. With the defaults, Villages may reach 70 − 32 − 7 = 31, while
        // POI may reach 70 − 22 = 48.
        if (name != "POI" && name != "Treasure") left -= Usage("Pirates");
        return Math.Max(0, left);
    }

    /// <summary>Lowers counts one at a time, pirates first and villages last, until they fit the budget.</summary>
    public static void ClampEntitiesToBudget()
    {
        // Usage counts only the overflow pirates, so pirates are lowered only while they hold
        // nodes of their own. Once that overflow is zero, the next setting in this order is cut.
        string[] order = { "Pirates", "Treasure", "Wrecks", "POI", "Villages" };
        while (true)
        {
            int total = 0;
            foreach (string s in s_entitySettings) total += Usage(s);
            if (total <= GetAvailableEntityBudget()) return;
            // Array.Find gives null when every setting is at its floor. The default branch then
            // returns, so the loop ends even when the budget still cannot be met.
            string pick = Array.Find(order, s => Usage(s) > GetMinForSetting(s));
            switch (pick)
            {
                case "Pirates": MaxPirates--; break;
                case "Treasure": TreasureNodes--; break;
                case "Wrecks": CargoShipWrecks--; break;
                case "POI": MaxPOI--; break;
                case "Villages": MaxVillages--; break;
                default: return;
            }
        }
    }

    public static float GetLootMultiplierFloat() => LootMultiplier / 10f;

    public static int GetConnectionDensity() => NodeSpacing;

    /// <summary>Sizes POISelections to MaxPOI, keeping earlier slots and cycling types for new ones.</summary>
    public static void ResizePOISelections()
    {
        int n = Math.Max(0, MaxPOI);
        int[] old = POISelections ?? new int[0];
        if (old.Length == n) return;
        int[] next = new int[n];
        for (int i = 0; i < n; i++)
            next[i] = i < old.Length ? old[i] : i % POITypeIds.Length;
        POISelections = next;
    }

    // ---- Profiles ----

    private static string ProfileFile(int slot) =>
        Path.Combine(Path.GetDirectoryName(CampaignPaths.Root) ?? "", "worldgen_profile_" + (slot + 1) + ".txt");

    /// <summary>
    /// Slot 0 maps to worldgen_profile_1.txt, in the parent folder of CampaignPaths.Root.
    /// </summary>
    public static bool HasProfile(int slot) => File.Exists(ProfileFile(slot));

    public static string GetProfileName(int slot)
    {
        if (!HasProfile(slot)) return null;
        Dictionary<string, string> values = ReadProfile(slot);
        // Gives null when the file is missing, cannot be read or has no name line.
        return values != null && values.TryGetValue("name", out string name) ? name : null;
    }

    public static bool SaveProfile(int slot, string name)
    {
        try
        {
            // Fits the slot array to MaxPOI first, so the saved poi_selections has one entry for
            // each slot that max_poi calls for.
            ResizePOISelections();
            var lines = new List<string> {
                "name=" + name,
                "world_size=" + WorldSize, "max_nodes=" + MaxNodes, "node_spacing=" + NodeSpacing,
                "max_villages=" + MaxVillages, "max_poi=" + MaxPOI, "wrecks=" + CargoShipWrecks,
                "treasure=" + TreasureNodes, "loot=" + LootMultiplier, "max_pirates=" + MaxPirates,
                "shipyard_cap=" + ShipyardCargoCapacity,
                "poi_selections=" + string.Join(",", POISelections),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileFile(slot)));
            File.WriteAllLines(ProfileFile(slot), lines);
            return true;
        }
        catch (Exception ex)
        {
            Debug.Log("[WG++] SaveProfile EXCEPTION: " + ex.Message);
            return false;
        }
    }

    public static bool LoadProfile(int slot)
    {
        Dictionary<string, string> v = HasProfile(slot) ? ReadProfile(slot) : null;
        if (v == null) return false;
        // A key that is missing or not an integer keeps the current value, so a partial profile
        // changes only the settings it names.
        int Int(string key, int current) =>
            v.TryGetValue(key, out string s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : current;
        WorldSize = Int("world_size", WorldSize);
        MaxNodes = Int("max_nodes", MaxNodes);
        NodeSpacing = Int("node_spacing", NodeSpacing);
        MaxVillages = Int("max_villages", MaxVillages);
        MaxPOI = Int("max_poi", MaxPOI);
        CargoShipWrecks = Int("wrecks", CargoShipWrecks);
        TreasureNodes = Int("treasure", TreasureNodes);
        LootMultiplier = Int("loot", LootMultiplier);
        MaxPirates = Int("max_pirates", MaxPirates);
        ShipyardCargoCapacity = Int("shipyard_cap", ShipyardCargoCapacity);
        // Entries that do not parse are dropped. ResizePOISelections then pads or trims the list
        // to the loaded MaxPOI.
        if (v.TryGetValue("poi_selections", out string sel))
        {
            var list = new List<int>();
            foreach (string part in sel.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(part, out int idx)) list.Add(idx);
            POISelections = list.ToArray();
        }
        ResizePOISelections();
        return true;
    }

    private static Dictionary<string, string> ReadProfile(int slot)
    {
        try
        {
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(ProfileFile(slot)))
            {
                int eq = line.IndexOf('=');
                // The line is split at the first '=', so a value may itself contain '='. Lines
                // with no '=' or starting with one are skipped, and a repeated key keeps its last
                // value.
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return values;
        }
        catch (Exception ex)
        {
            Debug.Log("[WG++] LoadProfile EXCEPTION: " + ex.Message);
            // GetProfileName and LoadProfile treat this null like a missing profile.
            return null;
        }
    }
}
