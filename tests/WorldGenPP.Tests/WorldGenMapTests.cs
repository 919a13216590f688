using System;
using System.Linq;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using Xunit;
using Xunit.Abstractions;

namespace WorldGenPP.Tests;

public class WorldGenMapTests
{
    readonly ITestOutputHelper o;
    public WorldGenMapTests(ITestOutputHelper o) => this.o = o;
    [Fact]
    public void Scratch()
    {
        foreach (var (nodes, size) in new[] { (71, 4096), (140, 4096), (160, 6000), (70, 3072) })
        {
            TestHost.ResetSettings();
            WorldGenSettings.Enabled = true;
            WorldGenSettings.WorldSize = size; WorldGenSettings.MaxNodes = nodes;
            var map = TestHost.NewGame("Scratch", 3).Resolve<WorldMapManager>().Map;
            var L = map.Locations;
            int km(WorldMapLocation l) => (int)Math.Ceiling(Math.Sqrt(Math.Pow(l.Position.X - map.HomeLocation.Position.X, 2) + Math.Pow(l.Position.Y - map.HomeLocation.Position.Y, 2)));
            o.WriteLine($"nodes {L.Count} home {map.HomeLocation} size {map.Size} km {L.Skip(1).Min(km)}..{L.Max(km)}");
            o.WriteLine($" villages {L.Count(l => l.EntityProto.HasValue && l.EntityProto.Value is WorldMapVillageProto)} mines {L.Count(l => l.EntityProto.HasValue && l.EntityProto.Value is WorldMapMineProto)} ents {L.Count(l => l.EntityProto.HasValue)}");
            o.WriteLine($" wrecks {L.Count(l => l.EntityProto.HasValue && l.EntityProto.Value.Id.Value.Contains("Wreck"))} treasure {L.Count(l => l.Loot.HasValue && l.Loot.Value.IsTreasure)} techs {L.Sum(l => l.Loot.HasValue ? l.Loot.Value.ProtosToUnlock.Length : 0)} distinct {L.SelectMany(l => l.Loot.HasValue ? l.Loot.Value.ProtosToUnlock.ToArray() : new Mafi.Core.Research.TechnologyProto[0]).Distinct().Count()} pirates {L.Count(l => l.Enemy.HasValue)}");
            o.WriteLine(" " + string.Join(" ", L.Where(l => l.EntityProto.HasValue).Select(l => l.EntityProto.Value.Id.Value.Replace("WorldMap_", "") + "@" + km(l))));
        }
        foreach (var line in UnityEngine.Debug.Lines.Where(l => l.Contains("WG++"))) o.WriteLine(line);
    }
}
