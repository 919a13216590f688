/*
 * Builds the Trade tab of the campaign window into a column supplied by the caller. The tab shows
 * a live countdown to the next ship cycle, the cargo loaded in this home's trade shipyard right
 * now, and the cargo still coming from the other home. Build wraps BuildInner so that a failure
 * turns into a single error label and does not propagate. Each cargo entry arrives as a product id
 * and a count, and BuildLine turns it into an icon, a name and a quantity. The countdown label is
 * kept in a static field that a once-per-second UI schedule rewrites, and every string shown
 * passes through LocOf.
 */
namespace WorldGenPP.Campaign.Window;

using Mafi;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Localization;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using UnityEngine;

/// <summary>
/// Trade tab content for the Two Homes Settings &gt; Campaign Stats window (Trade tab).
/// Shows one Icon + name + quantity per cargo line, in ordered rows.
/// </summary>
public static class TradeTab
{
    private static readonly Px OPTIONS_GAP = 2.pt();
    private static readonly Px ROW_GAP = new Px(4f);
    private static readonly ColorRgba COLOR_NOTE = new ColorRgba(255, 255, 255, 255);
    /// <summary>
    /// Colours the countdown text and the quantities of pending arrivals, while COLOR_OK marks
    /// quantities already loaded locally.
    /// </summary>
    private static readonly ColorRgba COLOR_HOME = new ColorRgba(255, 200, 80, 255);
    private static readonly ColorRgba COLOR_MUTED = new ColorRgba(170, 180, 200, 255);
    private static readonly ColorRgba COLOR_OK = new ColorRgba(140, 220, 140, 255);
    private static readonly Px ICON_SIZE = new Px(24f);
    private static readonly Px NAME_WIDTH = new Px(280f);
    private static readonly Px QTY_WIDTH = new Px(160f);
    // One visual row per cargo entry. The floor keeps rows from collapsing (too
    // tight / clipped) and gives a little breathing room between rows; the icon
    // is 24px so 28px leaves ~2px above and below per row. The row's VisualElement
    // is reached through UiComponent.RootElement (see Mafi.Unity.UiToolkit.Component.UiComponent).
    private const float ROW_MIN_HEIGHT_PX = 28f;
    /// <summary>
    /// Holds the countdown label from the latest build. The schedule callback reads this field on
    /// every tick, so it writes to whichever label was built most recently.
    /// </summary>
    private static Label s_timerLabel;
    public static void Build(Column body)
    {
        // Any exception is logged and answered with one failure label. Anything already added to
        // body before the throw stays in place, because rows are added one at a time.
        try { BuildInner(body); }
        catch (System.Exception e)
        {
            UnityEngine.Debug.Log($"[WG++] TradeTab.Build EXCEPTION: {e.Message}");
            body.Add(new Label(LocOf("Trade tab failed (see Player.log)")));
        }
    }

    private static void BuildInner(Column body)
    {
        var mgr = CampaignManager.Current;

        // With no campaign, or before the second home exists, only a muted message is shown and no
        // timer schedule is started.
        if (mgr == null || !mgr.IsInCampaign)
        {
            body.Add(new Label(LocOf("Not in a Two Homes campaign.")).Color(COLOR_MUTED));
            return;
        }
        if (!mgr.HasOtherHome)
        {
            body.Add(new Label(LocOf("Home 2 not registered yet — trade is unavailable until both homes exist."))
                .Color(COLOR_MUTED));
            return;
        }

        body.Add(new Title(LocOf("Trade")));
        // Single-line explainer.
        body.Add(new Label(LocOf("How it works: open your Home Shipyard Trade and use its 'Add cargo' buttons (or route trucks to it) to load products. Every 2 real-time minutes, whatever's loaded ships to the other home and arrives in that home's trade shipyard the next time you switch."))
            .Color(COLOR_MUTED));

        // ---- Countdown until the next on-cycle ship ----
        body.Add(new Title(LocOf("Next ship cycle")));
        // The label starts with the current value, so it reads correctly before the first
        // scheduled tick.
        s_timerLabel = new Label(LocOf(FormatRemaining(CampaignTrade.RemainingSeconds(mgr.ActiveCampaign))))
            .Color(COLOR_HOME);
        body.Add(s_timerLabel);
        HookTimerSchedule();

        body.Add(new Title(LocOf("Loaded in your shipyard now (will ship next cycle)")));
        var shipList = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
        // If finding or reading the shipyard fails, the error is logged and the list stays empty.
        // The tab then shows the no-cargo message instead of failing as a whole.
        try { shipList = CampaignTrade.ReadShipyardContents(CampaignTrade.FindTradeShipyard(mgr.Entities)); }
        catch (System.Exception e) { UnityEngine.Debug.Log($"[WG++] TradeTab read shipyard EXCEPTION: {e.Message}"); }
        if (shipList.Count == 0)
        {
            body.Add(new Label(LocOf("No cargo loaded. Build a Home Shipyard Trade and route trucks to it."))
                .Color(COLOR_MUTED));
        }
        else
        {
            foreach (var kv in shipList)
                body.Add(BuildLine(mgr.ProtosDb, kv.Key, kv.Value, COLOR_OK));
        }

        body.Add(new Title(LocOf($"Pending arrivals from {mgr.OtherHomeName}")));
        // Pending cargo is looked up in the active campaign under this home's game name.
        var pending = CampaignTrade.GetPending(mgr.ActiveCampaign, mgr.GameName);
        if (pending.Count == 0)
        {
            body.Add(new Label(LocOf("Nothing on its way — the other home hasn't sent anything yet."))
                .Color(COLOR_MUTED));
        }
        else
        {
            foreach (var kv in pending)
                body.Add(BuildLine(mgr.ProtosDb, kv.Key, kv.Value, COLOR_HOME));
        }

        // Footnote: explains the deferred-arrival behaviour.
        body.Add(new Label(LocOf("Cargo from the other home is deposited into your trade shipyard the moment you switch homes."))
            .Color(COLOR_MUTED));
    }

    /// <summary>Starts a once-per-second schedule on the countdown label that updates
    /// its text while a campaign is active.</summary>
    private static void HookTimerSchedule()
    {
        try
        {
            // Without a root element there is nothing to schedule on, so the countdown keeps its
            // initial text.
            var root = s_timerLabel?.RootElement;
            if (root == null) return;
            // UI Toolkit's scheduler runs this callback every 1000 ms. Each tick checks the
            // manager and the label again and skips quietly when either is missing. Exceptions are
            // logged inside the tick, so one failure does not escape into the scheduler.
            root.schedule.Execute(() =>
            {
                try
                {
                    var mgr = CampaignManager.Current;
                    if (mgr == null || mgr.ActiveCampaign == null) return;
                    if (s_timerLabel == null) return;
                    s_timerLabel.Value(LocOf(FormatRemaining(CampaignTrade.RemainingSeconds(mgr.ActiveCampaign))));
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.Log($"[WG++] TradeTab schedule EXCEPTION: {e.Message}");
                }
            }).Every(1000);
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.Log($"[WG++] HookTimerSchedule EXCEPTION: {e.Message}");
        }
    }

    private static Row BuildLine(ProtosDb protosDb, string productId, int qty, Mafi.ColorRgba qtyColor)
    {
        var row = new Row(ROW_GAP);
        row.AlignItemsCenter();
        row.RootElement.style.minHeight = ROW_MIN_HEIGHT_PX;
        row.RootElement.style.marginBottom = 4f;

        // Resolve the product proto once; both the icon and the human-readable name
        // come from it.
        ProductProto proto = null;
        if (protosDb != null)
        {
            // The lookup result is discarded. When protosDb is null, proto stays null, and the
            // steps below treat a null proto with a blank icon slot and the raw id as the name.
            _ = protosDb.TryGetProto<ProductProto>(new ProductProto.ID(productId), out proto);
        }

        // Icon (sized Px like Stats/Shipyard) if the proto provides one, else a blank
        // placeholder preserving column alignment.
        try
        {
            var iconPath = proto?.Graphics?.IconPath;
            if (!string.IsNullOrEmpty(iconPath))
            {
                var icon = new Icon(iconPath);
                icon.Width(ICON_SIZE);
                icon.Height(ICON_SIZE);
                row.Add(icon);
            }
            else
            {
                var blank = new Label(LocOf(""));
                blank.Width(ICON_SIZE);
                row.Add(blank);
            }
        }
        catch
        {
            var blank = new Label(LocOf(""));
            blank.Width(ICON_SIZE);
            row.Add(blank);
        }

        // Human-readable product name.
        var nameText = proto?.Strings.Name.TranslatedString ?? productId;
        var nameLabel = new Label(LocOf(nameText))
            .Color(COLOR_NOTE);
        nameLabel.Width(NAME_WIDTH);
        row.Add(nameLabel);

        var qtyLabel = new Label(LocOf(FormatQty(qty)))
            .Color(qtyColor);
        qtyLabel.Width(QTY_WIDTH);
        row.Add(qtyLabel);

        return row;
    }

    private static string FormatRemaining(long seconds)
    {
        // Zero or negative time reads as firing now. Otherwise the seconds are split into minutes
        // and seconds: 125 gives m=2 and s=5, shown as 02:05. Minutes above 99 simply print more
        // digits.
        if (seconds <= 0) return "Firing now…";
        long m = seconds / 60;
        long s = seconds % 60;
        return $"{m:D2}:{s:D2} until next ship";
    }

    private static string FormatQty(int qty)
    {
        // Counts of 1000 and up are shown in thousands with at most two decimals: 1500 becomes
        // 1.5k, 1234 becomes 1.23k and 2000 becomes 2k. Smaller and negative values print as plain
        // integers.
        if (qty >= 1000)
        {
            var th = (double)qty / 1000;
            return th.ToString("0.##") + "k";
        }
        return qty.ToString();
    }

    private static LocStrFormatted LocOf(string text)
    {
        // The text first goes through the mod's translation. It is then registered as an
        // already-localized string whose key is the hex hash of the translated text, so equal
        // texts share one key.
        var formatted = ModTranslation.Get(text);
        return LocalizationManager
            .CreateAlreadyLocalizedStr("WGP_T_" + formatted.GetHashCode().ToString("X"), formatted)
            .AsFormatted;
    }
}
