using Mafi.Localization;

namespace WorldGenPP.Ui;

public static class LocExtensions
{
    /// <summary>
    /// Wraps an already final text (a number or a formatted value) the way WorldGenTabPatch.Loc
    /// does, without translating it.
    /// </summary>
    public static LocStrFormatted AsLoc(this string text)
    {
        text ??= "";
        return LocalizationManager.CreateAlreadyLocalizedStr("WGP_" + text.GetHashCode().ToString("X"), text).AsFormatted;
    }
}
