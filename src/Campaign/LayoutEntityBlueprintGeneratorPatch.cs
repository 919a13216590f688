/*
 * Sets up a LayoutEntityBlueprintGenerator without running its own constructor, using a Harmony
 * prefix that fills the generator's private fields by reflection. Apply hooks the prefix onto the
 * (AssetsDb, ProtosDb) constructor once, on a Harmony instance owned by this class. CtorPrefix
 * then sets the protos database and the three model factories. It builds the shape-to-transport
 * map from final-tier transports. It returns false to skip the original body, or true to let the
 * original run when reflection fails.
 */
using System;
using System.Collections.Generic;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.Ports.Io;
using Mafi.Base;
using HarmonyLib;
using UnityEngine;
using System.Reflection;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Patches LayoutEntityBlueprintGenerator's constructor.
    ///
    /// The prefix replicates the ctor body: it stores the protosDb, creates the
    /// layout entity / io port / transport model factories with the given assetsDb
    /// and fills m_shapeToTransport via reflection. If anything fails, the
    /// original ctor runs instead.
    /// </summary>
    public static class LayoutEntityBlueprintGeneratorPatch
    {
        /// <summary>
        /// Set only after a successful Patch, so a later Apply call retries if the constructor was
        /// not found or patching threw.
        /// </summary>
        private static bool s_applied;
        // Separate Harmony instance that is kept for the lifetime of the process.
        private static HarmonyLib.Harmony s_persistentHarmony;

        public static void Apply(HarmonyLib.Harmony _ignored)
        {
            if (s_applied) return;
            // A fresh instance is created on every call that gets past the guard, including
            // retries after a failure.
            s_persistentHarmony = new HarmonyLib.Harmony("com.worldgen-plus-plus.layout-blueprint-persistent");
            try
            {
                var ctor = AccessTools.Constructor(typeof(LayoutEntityBlueprintGenerator),
                    new[] { typeof(AssetsDb), typeof(ProtosDb) });
                if (ctor == null)
                {
                    Debug.Log("[WG++] LayoutEntityBlueprintGeneratorPatch: ctor not found");
                    return;
                }
                // Harmony binds the prefix parameters assetsDb and protosDb by name to the
                // constructor's parameters, and __instance to the object being built.
                s_persistentHarmony.Patch(ctor, prefix: new HarmonyMethod(typeof(LayoutEntityBlueprintGeneratorPatch), nameof(CtorPrefix)));
                s_applied = true;
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] LayoutEntityBlueprintGeneratorPatch.Apply EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Returning false makes Harmony skip the original constructor body, so every field that
        /// body would set must be set here.
        /// </summary>
        public static bool CtorPrefix(LayoutEntityBlueprintGenerator __instance, AssetsDb assetsDb, ProtosDb protosDb)
        {
            try
            {
                var generatorType = typeof(LayoutEntityBlueprintGenerator);
                // Replicate the ctor body, creating the factories with the given assetsDb.
                AccessTools.Field(generatorType, "m_protosDb").SetValue(__instance, protosDb);
                AccessTools.Field(generatorType, "m_layoutEntityModelFactory").SetValue(__instance,
                    new LayoutEntityModelFactory(assetsDb));
                AccessTools.Field(generatorType, "m_portModelFactory").SetValue(__instance,
                    new IoPortModelFactory(assetsDb));
                AccessTools.Field(generatorType, "m_transportModelFactory").SetValue(__instance,
                    new TransportModelFactory(assetsDb));

                // Replicate the m_shapeToTransport loop.
                var stField = AccessTools.Field(generatorType, "m_shapeToTransport");
                // The map type is taken from the field itself, so the created instance always
                // matches what the field can hold.
                var stType = stField.FieldType;
                object dict = Activator.CreateInstance(stType);
                var addMethod = stType.GetMethod("Add", new[] { typeof(IoPortShapeProto), typeof(TransportProto) });
                if (addMethod == null)
                {
                    Debug.Log("[WG++] LayoutEntityBlueprintGeneratorPatch: dict.Add(shape,transport) overload not found — trying generic");
                    // The fallback takes the first public two-parameter Add in GetMethods order.
                    foreach (var mi in stType.GetMethods()) if (mi.Name == "Add" && mi.GetParameters().Length == 2) { addMethod = mi; break; }
                }
                if (addMethod == null)
                {
                    Debug.Log("[WG++] LayoutEntityBlueprintGeneratorPatch: NO Add method found, fallback to original ctor");
                    return true;
                }

                // Tracks shapes already mapped, so each shape gets one transport and Add is never
                // called twice with the same key.
                var shapesFound = new HashSet<IoPortShapeProto>();
                foreach (var transport in protosDb.All<TransportProto>())
                {
                    // Only transports with no further upgrade tier are mapped, which is the end of
                    // each upgrade chain.
                    if (transport.Upgrade.NextTier.IsNone)
                    {
                        var shape = transport.PortsShape;
                        // Transports with no port shape are skipped. When two final-tier
                        // transports share a shape, the one enumerated first by protosDb.All wins.
                        if (shape != null && !shapesFound.Contains(shape))
                        {
                            shapesFound.Add(shape);
                            addMethod.Invoke(dict, new object[] { shape, transport });
                        }
                    }
                }
                // The map is stored only after it is fully built. If Invoke throws part-way
                // through, the field keeps its previous value.
                stField.SetValue(__instance, dict);
                return false;  // skip original ctor
            }
            catch (Exception ex)
            {
                Debug.Log("[WG++] LayoutEntityBlueprintGeneratorPatch.CtorPrefix EXCEPTION: " + ex.Message + "\n" + ex.StackTrace);
                return true;
            }
        }
    }
}
