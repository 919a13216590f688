/*
 * Multiplies the DistancePerFuel field of every FleetEnginePartProto in a ProtosDb by a scale
 * factor, and can write the unscaled values back. The first time a prototype ID is seen, its
 * current value is cached in s_originalDpf. Later calls scale from that cached value, so repeated
 * calls do not compound. Apply restores when WorldGenSettings.Enabled is off and otherwise scales
 * by the factor from VanillaFuelBaseline. ApplyScale skips the settings check and uses the factor
 * it is given. s_applied records that a scaling pass finished, and Restore does nothing until it
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Fleet;
using Mafi.Core.Prototypes;
using UnityEngine;

namespace WorldGenPP;

public static class ShipFuelScalingPatch
{
    private static bool s_applied = false;
    /// <summary>
    /// Keyed by the prototype ID string and never cleared. The value cached first stays the
    /// baseline for every later scale and restore.
    /// </summary>
    private static readonly Dictionary<string, object> s_originalDpf = new Dictionary<string, object>();

    private static FieldInfo s_dpfField;

    /// <summary>
    /// Resolves the public instance field by reflection and keeps it. If the field is missing, this
    /// returns null and the lookup runs again on the next call.
    /// </summary>
    private static FieldInfo DpfField()
    {
        if (s_dpfField == null)
        {
            s_dpfField = typeof(FleetEnginePartProto).GetField("DistancePerFuel",
                BindingFlags.Instance | BindingFlags.Public);
        }
        return s_dpfField;
    }

    // scale comes from VanillaFuelBaseline.ComputeScale().
    public static void Apply(ProtosDb protosDb)
    {
        if (protosDb == null) return;
        if (!WorldGenSettings.Enabled)
        {
            Restore(protosDb);
            return;
        }
        float scale = WorldGenPP.WorldGen.VanillaFuelBaseline.ComputeScale();
        DoApply(protosDb, scale);
    }

    public static void ApplyScale(ProtosDb protosDb, float scale)
    {
        if (protosDb == null) return;
        DoApply(protosDb, scale);
    }

    private static void DoApply(ProtosDb protosDb, float scale)
    {
        try
        {
            FieldInfo dpfField = DpfField();
            if (dpfField == null)
            {
                Debug.Log("[WG++] ShipFuelScalingPatch: DistancePerFuel field not found");
                return;
            }

            // Example: with a cached original of 100, a scale of 1.5 writes 150. A later call with
            // 2.0 writes 200, not 300, because the multiplication always starts from the cached
            // original.
            Fix32 fixScale = ((double)scale).ToFix32();
            foreach (FleetEnginePartProto proto in protosDb.All<FleetEnginePartProto>())
            {
                string protoId = proto.Id.Value;
                if (!s_originalDpf.TryGetValue(protoId, out object originalValue))
                {
                    originalValue = dpfField.GetValue(proto);
                    s_originalDpf[protoId] = originalValue;
                }
                Fix32 originalFix = (Fix32)originalValue;
                Fix32 newValue = originalFix * fixScale;
                dpfField.SetValue(proto, newValue);
            }
            s_applied = true;
        }
        catch (Exception ex)
        {
            Debug.Log($"[WG++] ShipFuelScalingPatch.DoApply EXCEPTION: {ex}");
        }
    }

    public static void Restore(ProtosDb protosDb)
    {
        // Restoring only makes sense after a scaling pass has finished. s_applied is set only at
        // the end of a DoApply that raised no exception.
        if (!s_applied || protosDb == null) return;
        try
        {
            FieldInfo dpfField = DpfField();
            if (dpfField == null) return;
            foreach (FleetEnginePartProto proto in protosDb.All<FleetEnginePartProto>())
            {
                // Prototypes with no cached original keep their current value, for example ones
                // added after the last DoApply.
                if (s_originalDpf.TryGetValue(proto.Id.Value, out object originalValue))
                {
                    dpfField.SetValue(proto, (Fix32)originalValue);
                }
            }
            s_applied = false;
        }
        catch (Exception ex)
        {
            Debug.Log($"[WG++] ShipFuelScalingPatch.Restore EXCEPTION: {ex}");
        }
    }
}
