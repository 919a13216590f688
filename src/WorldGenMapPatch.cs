/*
 * When WorldGenSettings.Enabled is on, replaces the game's static world-map creation with a custom
 * generator. Apply finds StaticWorldMap.CreateWorldMap by name and attaches a Harmony prefix. If
 * the type or method is missing, it returns without patching. The prefix reads the instance's
 * private prototype database and random provider, asks the provider for a random source, and
 * passes both, with the nested Generator type, to BuildRealMap. Returning false skips the original
 * method, and any failure returns true so the game's own generation runs.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Game;
using Mafi.Core.Prototypes;
using Mafi.Core.World;
using UnityEngine;

namespace WorldGenPP;

public static class WorldGenMapPatch
{
    public static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            Type worldMapType = WorldGenReflection.GetTypeOrWarn(
                "Mafi.Base.Prototypes.World.StaticWorldMap, Mafi.Base", "WorldGen++ map generation");
            if (worldMapType == null) return;

            MethodInfo target = WorldGenReflection.GetMethodOrWarn(
                worldMapType, "CreateWorldMap", BindingFlags.Public | BindingFlags.Instance, "WorldGen++ map generation");
            if (target == null) return;

            harmony.Patch(target, prefix: new HarmonyMethod(typeof(WorldGenMapPatch).GetMethod("CreateWorldMapPrefix", BindingFlags.Public | BindingFlags.Static)));
        }
        catch (Exception ex)
        {
            Debug.Log($"[WG++] WorldGenMapPatch.Apply EXCEPTION: {ex}");
        }
    }

    /// <summary>
    /// The instance is typed as object because its class is only known through reflection. __result
    /// must be set whenever the prefix returns false, since the original will not produce a map.
    /// </summary>
    public static bool CreateWorldMapPrefix(object __instance, ref WorldMap __result)
    {
        if (!WorldGenSettings.Enabled) return true;
        try
        {
            Type workDataType = __instance.GetType();
            ProtosDb protosDb = (ProtosDb)workDataType.GetField("m_protosDb", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(__instance);
            object randomProvider = workDataType.GetField("m_randomProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(__instance);
            // The random source is requested with this instance and the fixed label
            // "StaticWorldMap" through the two-argument GetSimRandomFor overload.
            object rng = randomProvider.GetType().GetMethod("GetSimRandomFor", new Type[] { typeof(object), typeof(string) }).Invoke(randomProvider, new object[] { __instance, "StaticWorldMap" });

            // Only the nested type is passed on, not an instance, and BuildRealMap receives it as
            // a Type.
            Type generatorType = workDataType.GetNestedType("Generator", BindingFlags.NonPublic);
            if (generatorType == null)
            {
                Debug.Log("[WG++] StaticWorldMap+Generator not found — vanilla fallback");
                return true;
            }

            __result = WorldGen.WorldGenGenerator.BuildRealMap(protosDb, generatorType, rng);
            return false;
        }
        catch (Exception ex)
        {
            Debug.Log($"[WG++] WorldGenMapPatch.CreateWorldMapPrefix EXCEPTION: {ex}");
            return true; // never break the game over map generation
        }
    }
}
