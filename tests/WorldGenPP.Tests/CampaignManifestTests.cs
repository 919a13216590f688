using System.IO;
using WorldGenPP.Campaign;
using Xunit;

namespace WorldGenPP.Tests;

public class CampaignManifestTests
{
    [Fact]
    public void SaveAndLoad_RoundTripsThroughDisk()
    {
        Assert.StartsWith(TestSetup.AppData, CampaignPaths.Root);
        var m = new CampaignManifest { CampaignId = "rt", DisplayName = "Two\nlines \\ back", Home1Name = "Home 1" };
        m.Shared["upoints_value"] = "42";
        Assert.True(m.Save());
        var loaded = CampaignManifest.Load("rt");
        Assert.Equal("Two\nlines \\ back", loaded.DisplayName);
        Assert.Equal("Home 1", loaded.Home1Name);
        Assert.Equal("42", loaded.Shared["upoints_value"]);
        Assert.True(File.Exists(CampaignPaths.ManifestFile("rt")));
    }
}
