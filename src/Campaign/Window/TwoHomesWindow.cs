/*
 * Defines the campaign window, a fixed-size window that holds a tab container and a footer line.
 * The constructor builds the content of every tab up front. It hands Statistics and Trade to their
 * static builders inside try/catch, so a failing tab shows an error label while the window still
 * opens. The Switch World button checks the campaign state again when pressed, then closes the
 * window and hands off to the switch orchestrator. The footer sums up the campaign and both homes
 * once, during construction.
 */
using Mafi;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Localization;
using UnityEngine;

namespace WorldGenPP.Campaign.Window;

/// <summary>
/// Two Homes Settings &gt; Campaign Stats window.
/// 8 tabs in a TabContainer.
/// Only Statistics, Trade, and Switch World are implemented -
/// the rest are placeholders.
/// </summary>
public sealed class TwoHomesWindow : Mafi.Unity.UiToolkit.Library.Window
{
    private static readonly Px OPTIONS_GAP = 2.pt();

    private readonly TabContainer m_tabContainer;
    private readonly Label m_footerLabel;

    /// <summary>
    /// Escape does not close this window.
    /// </summary>
    public TwoHomesWindow() : base(LocOf("Two Homes Campaign"), canCloseWithEscape: false)
    {
        WindowSize(new Px(1200f), new Px(1035f));

        // All tab content is built here in the constructor, so the tabs show the campaign state of
        // that moment, apart from the Trade countdown's own schedule.
        m_tabContainer = new TabContainer();
        // Statistics, Trade and Switch World are fully built. The rest are modder-customizable placeholders.
        m_tabContainer.AddTab(LocOf("Statistics"), BuildStatistics(), null, null, true);
        m_tabContainer.AddTab(LocOf("Trade"), BuildTrade());
        m_tabContainer.AddTab(LocOf("Placeholder 3"), BuildPlaceholder("Placeholder 3"));
        m_tabContainer.AddTab(LocOf("Placeholder 4"), BuildPlaceholder("Placeholder 4"));
        m_tabContainer.AddTab(LocOf("Placeholder 5"), BuildPlaceholder("Placeholder 5"));
        m_tabContainer.AddTab(LocOf("Placeholder 6"), BuildPlaceholder("Placeholder 6"));
        m_tabContainer.AddTab(LocOf("Placeholder 7"), BuildPlaceholder("Placeholder 7"));
        m_tabContainer.AddTab(LocOf("Switch World"), BuildSwitchWorld());
        Body.Add(m_tabContainer);

        var footer = new Column(OPTIONS_GAP);
        footer.AlignItemsStretch();
        // Starts empty and is filled by UpdateFooter at the end of the constructor, once the label
        // exists.
        m_footerLabel = new Label(LocOf(""));
        m_footerLabel.Color(new ColorRgba(170, 180, 200, 255));
        footer.Add(m_footerLabel);
        Body.Add(footer);
        UpdateFooter();
    }


    private Column BuildStatistics()
    {
        var contentRoot = new Column(OPTIONS_GAP);
        contentRoot.AlignItemsStretch();
        try { StatisticsTab.Build(contentRoot); }
        catch (System.Exception e)
        {
            Debug.Log($"[WG++] BuildStatistics EXCEPTION: {e.Message}");
            contentRoot.Add(new Label(LocOf("Statistics tab failed (see Player.log)")));
        }
        return contentRoot;
    }

    private Column BuildTrade()
    {
        var contentRoot = new Column(OPTIONS_GAP);
        contentRoot.AlignItemsStretch();
        // Errors that escape the tab builder are logged and turned into a failure label, so the
        // remaining tabs still build.
        try { TradeTab.Build(contentRoot); }
        catch (System.Exception e)
        {
            Debug.Log($"[WG++] BuildTrade EXCEPTION: {e.Message}");
            contentRoot.Add(new Label(LocOf("Trade tab failed (see Player.log)")));
        }
        return contentRoot;
    }

    private Column BuildPlaceholder(string name)
    {
        var col = new Column(OPTIONS_GAP);
        col.AlignItemsStretch();
        col.Add(new Label(LocOf(name)));
        col.Add(new Label(LocOf("This tab is reserved for future features."))
            .Color(new ColorRgba(150, 160, 180, 255)));
        return col;
    }

    private Column BuildSwitchWorld()
    {
        var col = new Column(OPTIONS_GAP);
        col.AlignItemsStretch();
        var cm = CampaignManager.Current;
        // The target name is fixed when the tab is built. Before the second home is registered,
        // the label and the button read '(other home)'.
        string targetName = (cm != null && cm.HasOtherHome) ? cm.OtherHomeName : "(other home)";

        col.Add(new Label(LocOf("Switch to the other home in this campaign."))
            .Color(new ColorRgba(220, 220, 220, 255)));
        col.Add(new Label(LocOf("This will save the active home and load the other one. Only one home runs at a time."))
            .Color(new ColorRgba(150, 160, 180, 255)));
        col.Add(new Label(LocOf("IMPORTANT: Both saves must have the EXACT same mods enabled. Mismatched mod sets will break keybinds and other features after switching. This is a game engine limitation."))
            .Color(new ColorRgba(230, 90, 90, 255)));
        col.Add(new Label(LocOf($"Target: {targetName}"))
            .Color(new ColorRgba(255, 200, 80, 255)));

        var switchBtn = new ButtonText(Button.General, LocOf($"Switch to {targetName}"),
                                       DoSwitchWorld);
        col.Add(switchBtn);
        return col;
    }

    /// <summary>
    /// The campaign state is checked again at click time, since it may have changed after the tab
    /// was built. Each refusal is only logged, and the window stays open.
    /// </summary>
    private void DoSwitchWorld()
    {
        try
        {
            var cm = CampaignManager.Current;
            if (cm == null || !cm.IsInCampaign)
            {
                Debug.Log("[WG++] SwitchWorld: no active campaign");
                return;
            }
            if (!cm.HasOtherHome)
            {
                Debug.Log("[WG++] SwitchWorld: other home not registered");
                return;
            }
            // Keeps a second switch from starting while one is already running.
            if (CampaignSwitchOrchestrator.InProgress)
            {
                Debug.Log("[WG++] SwitchWorld: switch already in progress");
                return;
            }
            // The window closes before the switch is requested. The error callback only logs, so
            // after a failed request the window stays closed.
            CloseNoFade();
            CampaignSwitchOrchestrator.RequestSwitchToOtherHome((err) =>
            {
                Debug.Log("[WG++] SwitchWorld error: " + err);
            });
        }
        catch (System.Exception e)
        {
            Debug.Log("[WG++] DoSwitchWorld EXCEPTION: " + e.Message);
        }
    }

    private void UpdateFooter()
    {
        try
        {
            var cm = CampaignManager.Current;
            if (cm == null || !cm.IsInCampaign)
            {
                m_footerLabel.Value(LocOf("No active campaign"));
                return;
            }
            var m = cm.ActiveCampaign;
            // Example: 'Campaign: Main  ·  Active: North  ·  Other: South'. A null DisplayName
            // falls back to the campaign id.
            string line = "Campaign: " + (m.DisplayName ?? m.CampaignId)
                + "  ·  Active: " + cm.GameName
                + (cm.HasOtherHome ? "  ·  Other: " + cm.OtherHomeName : "  ·  Home 2 not registered yet");
            m_footerLabel.Value(LocOf(line));
        }
        catch (System.Exception e)
        {
            Debug.Log("[WG++] UpdateFooter EXCEPTION: " + e.Message);
        }
    }

    private static LocStrFormatted LocOf(string text)
    {
        var formatted = ModTranslation.Get(text);
        // Follows the same scheme as TradeTab's helper but uses a WGP_W_ key prefix, so identical
        // text here and in the Trade tab gets different keys.
        return LocalizationManager
            .CreateAlreadyLocalizedStr("WGP_W_" + formatted.GetHashCode().ToString("X"), formatted)
            .AsFormatted;
    }
}
