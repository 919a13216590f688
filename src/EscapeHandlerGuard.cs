/*
 * Installs a Harmony prefix on the single-string overload of Log.Error that drops one specific
 * error message and lets every other message through. Apply finds that overload by reflection and
 * patches it. Any failure while patching is written to the Unity console instead of being thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi;

namespace WorldGenPP;

internal static class EscapeHandlerGuard
{
    public static void Apply(Harmony harmony)
    {
        try
        {
            var errorMethod = typeof(Log).GetMethod(nameof(Log.Error),
                BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string) }, null);
            if (errorMethod != null)
            {
                harmony.Patch(errorMethod,
                    prefix: new HarmonyMethod(typeof(EscapeHandlerGuard), nameof(ErrorPrefix)));
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.Log($"[WG++] EscapeHandlerGuard.Apply EXCEPTION: {ex.Message}");
        }
    }

    // Returns false to suppress Log.Error for the "Clearing esc handlers out of order" message.
    private static bool ErrorPrefix(string message)
    {
        // A null message lets the original call run. Otherwise the test is an ordinal substring
        // search, so any message that contains the phrase anywhere is suppressed.
        return message == null || message.IndexOf("Clearing esc handlers out of order", StringComparison.Ordinal) < 0;
    }
}
