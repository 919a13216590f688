using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using WorldGenPP.Campaign;
using WorldGenPP.WorldGen;

namespace WorldGenPP;

/// <summary>
/// The mod's entry class. The host constructs it when it loads the mod: one Harmony instance
/// applies every patch. The host asks it for prototypes whenever it builds a ProtosDb, and its
/// SetupGame postfix starts the campaign, the HUD button and the fuel scaling for each game.
/// </summary>
public sealed class WorldGenPPMod : IMod
{
    public WorldGenPPMod(ModManifest manifest)
    {
        var harmony = new Harmony("com.worldgen-plus-plus");
        EscapeHandlerGuard.Apply(harmony);
        WorldGenTabPatch.Apply(harmony);
        WorldGenShipyardCapPatch.Apply(harmony);
        WorldGenMapPatch.Apply(harmony);
        WorldMapZoomPatch.Apply(harmony);
        SwitchPerformancePatches.Apply(harmony);
        LayoutEntityBlueprintGeneratorPatch.Apply(harmony);
        HomeShipyardTradeInspectorPatch.Apply(harmony);
        TradeShipSpawner.Apply(harmony, manifest.RootDirPath);
        const string feature = "WorldGen++ campaign and fuel scaling";
        var setupGame = WorldGenReflection.GetMethodOrWarn(WorldGenReflection.GetTypeOrWarn("Mafi.Unity.Main, Mafi.Unity", feature),
            "SetupGame", BindingFlags.NonPublic | BindingFlags.Instance, feature);
        if (setupGame != null) harmony.Patch(setupGame, postfix: new HarmonyMethod(typeof(WorldGenPPMod), nameof(SetupGamePostfix)));
    }

    public void RegisterPrototypes(ProtoRegistrator registrator)
    {
        new WorldGenMineData().RegisterData(registrator);
        new HomeShipyardTradeData().RegisterData(registrator);
    }

    public static void SetupGamePostfix(DependencyResolver resolver, bool isLoadedGame)
    {
        try
        {
            CampaignManager.Reset();
            // A campaign picked in the New Game window is for the game it starts; a loaded save
            // finds its own campaign by name.
            if (isLoadedGame) WorldGenSettings.CampaignMode = 0;
            HomeShipyardTradeInspectorPatch.ClearStatesForReset();
            CampaignManager.Initialize(resolver);
            CampaignHudButton.CreateAndAttach(resolver.Resolve<HudController>(), resolver.Resolve<UiRoot>(),
                resolver.Resolve<IRootEscapeManager>());
            ProtosDb protosDb = resolver.Resolve<ProtosDb>();
            if (isLoadedGame) LoadedMapFuelSync.Reapply(resolver, protosDb);
            else ShipFuelScalingPatch.Apply(protosDb);
        }
        catch (Exception ex)
        {
            Debug.Log("[WG++] SetupGamePostfix EXCEPTION: " + ex);
        }
    }
}
