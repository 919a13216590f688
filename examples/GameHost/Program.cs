// The start: plays the host game's part around the mod and prints what came of it.
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Fleet;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.World;
using Mafi.Unity;
using WorldGenPP;
using WorldGenPP.Campaign;

// The host keeps its data under the application-data folder; here that is a temporary one.
string appData = Path.Combine(Path.GetTempPath(), "worldgenpp-gamehost");
Directory.CreateDirectory(appData);
// On Unix, .NET takes the application-data folder from XDG_CONFIG_HOME. Setting it before the host
// is created points the host's files at the temporary folder; Windows ignores this variable.
Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
// The first command-line argument names the game. That name is typed into the New Game window and
// later used to pick out this game's saves.
string gameName = args.Length > 0 ? args[0] : "Home 1";
// The folder holding the WorldGenPPMod assembly becomes the manifest's root directory.
string modFolder = Path.GetDirectoryName(typeof(WorldGenPPMod).Assembly.Location);

Main main = Main.Create(new ModSpec(typeof(WorldGenPPMod), new ModManifest("worldgen-plus-plus", modFolder)));
var window = main.OpenNewGameWindow();
Console.WriteLine("New Game window tabs: " + string.Join(", ", window.Tabs.Tabs.Select(t => t.Title.Value)));

// The name goes into its field before the launch click, so the game starts under that name.
Player.Type(window.GameNameField, gameName);
Player.Click(window.LaunchButton);
Console.WriteLine($"Started game '{gameName}'");
main.RunFrames(10f);
var resolver = main.Resolver;
resolver.Resolve<SaveManager>().RequestGameSave(gameName);
// Only save groups whose game name matches the typed name are listed.
foreach (var group in resolver.Resolve<IFileSystemHelper>().GetAllSavesGroupedAndSorted().Where(g => g.GameName == gameName))
    Console.WriteLine("Saves: " + string.Join(", ", group.Saves.Select(s => s.FilePath)));

WorldMap map = resolver.Resolve<WorldMapManager>().Map;
Console.WriteLine($"World map: {map.Locations.Count} locations, {map.Connections.Count} connections, home {map.HomeLocation}");
// Locations with no entity, enemy or loot are skipped. Each listed location shows its entity id,
// pirates, treasure or plain loot, and the technologies it unlocks.
foreach (var loc in map.Locations.Where(l => l.EntityProto.HasValue || l.Enemy.HasValue || l.Loot.HasValue))
    Console.WriteLine($"  {loc.Name} {loc.Position}: {(loc.EntityProto.HasValue ? loc.EntityProto.Value.Id.Value : "")}"
        + (loc.Enemy.HasValue ? " pirates" : "") + (loc.Loot.HasValue ? (loc.Loot.Value.IsTreasure ? " treasure" : " loot")
        + string.Concat(loc.Loot.Value.ProtosToUnlock.Select(t => " unlocks " + t.Id.Value)) : ""));
Console.WriteLine("Connections: " + string.Join(", ", map.Connections.Select(c => c.Location1.Name + " - " + c.Location2.Name)));
foreach (var engine in resolver.Resolve<ProtosDb>().All<FleetEnginePartProto>())
    Console.WriteLine($"Engine {engine.Id.Value}: DistancePerFuel {engine.DistancePerFuel}");
var campaign = CampaignManager.Current;
// Current can be null. Comparing with true prints the standalone line both then and when no
// campaign is active.
Console.WriteLine(campaign?.IsInCampaign == true
    ? $"Campaign '{campaign.ActiveCampaign.DisplayName}' ({campaign.ActiveCampaign.CampaignId}), other home '{campaign.OtherHomeName}'"
    : "Campaign: none (standalone game)");
Console.WriteLine("Log:");
// Lines from UnityEngine.Debug come first, then those from Log.
foreach (string line in UnityEngine.Debug.Lines.Concat(Log.Lines)) Console.WriteLine("  " + line);
