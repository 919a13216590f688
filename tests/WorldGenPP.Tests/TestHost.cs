using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Mods;
using Mafi.Unity;
using Mafi.Unity.MainMenu.NewGame;
using Mafi.Unity.UiToolkit.Library;

namespace WorldGenPP.Tests;

/// <summary>
/// One host per test process, as in the game: the mod is loaded (and its patches applied) once.
/// The companion cheat mod is in the mod list as a manifest only.
/// </summary>
internal static class TestHost
{
    private static Main s_main;

    public static string ModFolder => Path.GetDirectoryName(typeof(WorldGenPPMod).Assembly.Location);

    public static Main Main
    {
        get
        {
            s_main ??= Main.Create(
                new ModSpec(typeof(WorldGenPPMod), new ModManifest("worldgen-plus-plus", ModFolder)),
                new ModSpec(null, new ModManifest("cheat-plus-plus", ModFolder)));
            // A test may have made a host of its own; the shared one becomes current again.
            typeof(Main).GetProperty(nameof(Main.Current)).SetValue(null, s_main);
            typeof(AssetsDb).GetProperty(nameof(AssetsDb.Current)).SetValue(null, s_main.AssetsDb);
            return s_main;
        }
    }

    /// <summary>Puts the mod's settings back to their defaults (they are process-wide statics).</summary>
    public static void ResetSettings()
    {
        WorldGenSettings.ApplyPreset(0);
        WorldGenSettings.Enabled = false;
        WorldGenSettings.NodeSpacing = 2;
        WorldGenSettings.ShipyardCargoCapacity = 0;
        WorldGenSettings.POISelections = null;
        WorldGenSettings.ResizePOISelections();
        WorldGenSettings.CampaignMode = 0;
        WorldGenSettings.CampaignDisplayName = "";
        WorldGenSettings.CampaignIdToJoin = "";
    }

    /// <summary>Opens the New Game window and returns it with its WorldGen tab content.</summary>
    public static NewGameWindow OpenNewGame(out Mafi.Unity.UiToolkit.Component.UiComponent worldGenTab)
    {
        NewGameWindow window = Main.OpenNewGameWindow();
        worldGenTab = window.Tabs.Tabs[3].Content;
        return window;
    }

    /// <summary>Launches a new game named <paramref name="gameName"/> through the window's Launch button.</summary>
    public static DependencyResolver NewGame(string gameName, int seed = 1)
    {
        NewGameWindow window = Main.OpenNewGameWindow();
        Player.Type(window.GameNameField, gameName);
        Player.Type(window.SeedField, seed.ToString());
        Player.Click(window.LaunchButton);
        return Main.Resolver;
    }

    /// <summary>
    /// Sets up a campaign through the host as a player would (the campaign panel's settings, then
    /// Launch): Home 1 starts it and saves, Home 2 joins it and saves. Home 2's game stays loaded.
    /// </summary>
    public static WorldGenPP.Campaign.CampaignManifest NewCampaign(out string home1, out string home2)
    {
        string tag = System.Guid.NewGuid().ToString("N").Substring(0, 6);
        home1 = "H1-" + tag;
        home2 = "H2-" + tag;
        ResetSettings();
        WorldGenSettings.CampaignMode = 1;
        WorldGenSettings.CampaignDisplayName = "Camp " + tag;
        NewGame(home1).Resolve<Mafi.Core.SaveGame.SaveManager>().RequestGameSave(home1);
        string id = WorldGenPP.Campaign.CampaignManager.Current.ActiveCampaign.CampaignId;
        WorldGenSettings.CampaignMode = 2;
        WorldGenSettings.CampaignIdToJoin = id;
        NewGame(home2).Resolve<Mafi.Core.SaveGame.SaveManager>().RequestGameSave(home2);
        return WorldGenPP.Campaign.CampaignManifest.Load(id);
    }
}
