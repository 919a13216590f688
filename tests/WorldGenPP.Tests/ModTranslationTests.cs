using System.IO;
using Mafi.Localization;
using Xunit;

namespace WorldGenPP.Tests;

public class ModTranslationTests
{
    [Fact]
    public void Texts_ComeFromTheTableOfTheHostsLanguage_ElseStayAsTheyAre()
    {
        string dir = Path.Combine(TestHost.ModFolder, "Translations");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "xx.txt"), "Slot {0}=Platz {0}\nMap Preview=Karte\\nVorschau\n");
        try
        {
            LocalizationManager.CurrentLangCode = "xx";
            Assert.Equal("Platz 2", ModTranslation.GetFmt("Slot {0}", 2));
            Assert.Equal("Karte\nVorschau", ModTranslation.Get("Map Preview"));
            Assert.Equal("Load", ModTranslation.Get("Load"));
            LocalizationManager.CurrentLangCode = "yy";
            Assert.Equal("Map Preview", ModTranslation.Get("Map Preview"));
        }
        finally
        {
            LocalizationManager.CurrentLangCode = "en";
            Directory.Delete(dir, true);
        }
    }
}
