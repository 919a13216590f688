using System;
using System.Reflection;
using UnityEngine;

namespace WorldGenPP;

/// <summary>
/// Looks up host types and methods by name. A miss is logged once per call, naming the feature
/// that stays off, and returns null so the caller can skip its patch.
/// </summary>
public static class WorldGenReflection
{
    public static Type GetTypeOrWarn(string assemblyQualifiedName, string feature)
    {
        Type type = null;
        try { type = Type.GetType(assemblyQualifiedName, false); }
        catch { type = null; }
        if (type == null)
            Debug.Log($"[WG++] {feature} disabled: type {assemblyQualifiedName} not found");
        return type;
    }

    public static MethodInfo GetMethodOrWarn(Type type, string name, BindingFlags flags, string feature)
    {
        MethodInfo method = null;
        try { method = type?.GetMethod(name, flags); }
        catch (AmbiguousMatchException) { method = null; }
        if (method == null)
            Debug.Log($"[WG++] {feature} disabled: method {type?.FullName}.{name} not found");
        return method;
    }
}
