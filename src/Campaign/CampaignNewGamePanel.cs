/*
 * Builds the Two Homes Campaign section of the New Game screen as a UI column. A row of three
 * toggle buttons picks the mode, and a body column below it is cleared and refilled by RebuildBody
 * on each change. Every choice is written straight into the WorldGenSettings statics and into
 * local mirror fields. Build seeds those mirrors from the settings, so reopening the panel
 * restores the earlier choice. Join mode lists campaigns from CampaignRegistry.FindOpenForJoin,
 * maps dropdown indices back to campaign ids, and always leaves a valid id selected when any
 * campaign is open.
 */
using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Base;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using WorldGenPP.Ui;

namespace WorldGenPP.Campaign
{
    /// <summary>
    /// Builds the Campaign panel for the New Game screen. The panel exposes:
    ///   - Mode selector: Standalone / New campaign for Home 1 / Join existing as Home 2.
    ///   - Campaign naming and join-candidate dropdown.
    ///   - Mod-mismatch warning banner.
    ///
    /// Selection is stored in <see cref="WorldGenSettings"/> statics
    /// (CampaignMode, CampaignDisplayName, CampaignIdToJoin).
    /// </summary>
    public static class CampaignNewGamePanel
    {
        /// <summary>
        /// Hold the most recently built columns. Each Build call replaces them, and RebuildBody
        /// writes into s_modeBody.
        /// </summary>
        private static Column s_root;
        private static Column s_modeBody;
        /// <summary>
        /// Mode index: 0 is Standalone, 1 is New campaign and 2 is Join existing. It matches the
        /// modeOptions order and the cases in RebuildBody.
        /// </summary>
        private static int s_localMode;
        private static string s_localCampaignName = "";
        private static string s_localCampaignIdToJoin = "";

        public static Column Build()
        {
            // A null display name or join id becomes "", so later comparisons and the text field
            // never see null.
            s_localMode = WorldGenSettings.CampaignMode;
            s_localCampaignName = WorldGenSettings.CampaignDisplayName ?? "";
            s_localCampaignIdToJoin = WorldGenSettings.CampaignIdToJoin ?? "";

            s_root = new Column(2.pt());
            s_root.AlignItemsStretch();

            // Header
            s_root.Add(new Title(Loc("Two Homes Campaign")));

            var modeRow = new Row(2.pt());
            modeRow.AlignItemsCenter();
            var modeOptions = new[] {
                "Standalone",
                "New campaign (Home 1)",
                "Join existing (Home 2)",
            };
            var modeButtons = new List<ButtonText>();
            for (int i = 0; i < modeOptions.Length; i++)
            {
                // Copies the loop variable for the closure. A C# for-loop variable is shared
                // across iterations, so without the copy every button would report 3.
                var idx = i;
                var btn = new ButtonText(Button.ToggleGroup, Loc(modeOptions[i]), () =>
                {
                    s_localMode = idx;
                    WorldGenSettings.CampaignMode = idx;
                    // Selects only the clicked button and deselects the others, which keeps
                    // exactly one toggle highlighted.
                    for (int j = 0; j < modeButtons.Count; j++)
                    {
                        if (j == idx) modeButtons[j].Selected(true);
                        else modeButtons[j].Selected(false);
                    }
                    RebuildBody();
                });
                // If the stored CampaignMode is outside 0..2, no button starts selected and
                // RebuildBody shows nothing extra.
                if (i == s_localMode) btn.Selected(true);
                modeButtons.Add(btn);
                modeRow.Add(btn);
            }
            s_root.Add(modeRow);

            // Banner explaining the feature
            var hint = new Label(Loc(
                "Two Homes lets you run two save files as one campaign and switch between them. " +
                "Research, money and calendar carry over; terrain, buildings and vehicles stay per-home."
            ));
            hint.Color(new ColorRgba(180, 200, 220, 255));
            s_root.Add(hint);

            s_modeBody = new Column(2.pt());
            s_modeBody.AlignItemsStretch();
            s_root.Add(s_modeBody);

            RebuildBody();
            return s_root;
        }

        private static void RebuildBody()
        {
            // Guards against a call before Build has created the body column.
            if (s_modeBody == null) return;
            // Removes the previous mode's widgets; without this, switching modes would stack the
            // bodies on top of each other.
            s_modeBody.Clear();

            switch (s_localMode)
            {
                case 1:
                    BuildNewCampaignBody();
                    break;
                case 2:
                    BuildJoinExistingBody();
                    break;
                default:
                    // Standalone: nothing extra to show beyond the header.
                    break;
            }
        }

        private static void BuildNewCampaignBody()
        {
            var warning = new Label(Loc(
                "IMPORTANT: Both saves must have the EXACT same mods enabled. Mismatched mod sets will break keybinds and other features after switching. This is a game engine limitation."
            ));
            warning.Color(new ColorRgba(230, 90, 90, 255));
            s_modeBody.Add(warning);

            var nameRow = new Row(2.pt());
            nameRow.AlignItemsCenter();
            nameRow.Add(new Label(Loc("Campaign name")).Width(40.Percent()));
            var nameField = new TextField();
            nameField.Placeholder(Loc("e.g. Twin Coast"));
            // Prefilled from the mirror, so a name typed earlier survives switching modes away and
            // back.
            nameField.Value(s_localCampaignName.AsLoc());
            nameField.MaxWidth(new Px(260f));
            // Each edit updates both the mirror and the setting; a null value is stored as "".
            nameField.OnValueChanged(val =>
            {
                s_localCampaignName = val ?? "";
                WorldGenSettings.CampaignDisplayName = s_localCampaignName;
            });
            nameRow.Add(nameField);
            s_modeBody.Add(nameRow);

            var info = new Label(Loc(
                "This save becomes Home 1. Start a second new game later and pick \"Join existing\" to register Home 2."
            ));
            info.Color(new ColorRgba(170, 200, 170, 255));
            s_modeBody.Add(info);
        }

        private static void BuildJoinExistingBody()
        {
            var warning = new Label(Loc(
                "IMPORTANT: Both saves must have the EXACT same mods enabled. Mismatched mod sets will break keybinds and other features after switching. This is a game engine limitation."
            ));
            warning.Color(new ColorRgba(230, 90, 90, 255));
            s_modeBody.Add(warning);

            var open = CampaignRegistry.FindOpenForJoin();
            // With nothing to join, the join id in settings is cleared so no earlier selection
            // remains.
            if (open.Count == 0)
            {
                var none = new Label(Loc(
                    "No campaigns are waiting for a Home 2. Create a new campaign first by starting a game with \"New campaign\" mode."
                ));
                none.Color(new ColorRgba(220, 200, 140, 255));
                s_modeBody.Add(none);
                WorldGenSettings.CampaignIdToJoin = "";
                return;
            }

            var pickRow = new Row(2.pt());
            pickRow.AlignItemsCenter();
            pickRow.Add(new Label(Loc("Join campaign")).Width(40.Percent()));
            // Dropdown values are positions in open rather than campaign ids. With three open
            // campaigns the options are {0, 1, 2}, and both the row factory and the change handler
            // index open with them.
            var ids = new int[open.Count];
            for (int i = 0; i < ids.Length; i++) ids[i] = i;
            var dropdown = new Dropdown<int>(
                optionFactory: (idx, _, __) =>
                {
                    var r = new Row(2.pt());
                    r.AlignItemsCenter();
                    var mf = open[idx];
                    var lbl = new Label(Loc(mf.DisplayName + "  (Home 1: " + mf.Home1Name + ")"));
                    r.Add(lbl);
                    return r;
                }
            );
            dropdown.SetOptions(ids)
                .OnValueChanged((idx, _) =>
                {
                    // Ignores out-of-range values, so the id is only taken from a real entry.
                    if (idx >= 0 && idx < open.Count)
                    {
                        s_localCampaignIdToJoin = open[idx].CampaignId;
                        WorldGenSettings.CampaignIdToJoin = s_localCampaignIdToJoin;
                    }
                });
            // If app restarted with a previous selection, default-select that
            // entry when still present.
            int currentIdx = 0;
            // Looks for the previously chosen id; if it is not found, currentIdx stays 0.
            for (int i = 0; i < open.Count; i++)
            {
                if (open[i].CampaignId == s_localCampaignIdToJoin) { currentIdx = i; break; }
            }
            dropdown.SetValue(currentIdx);
            // When the earlier id is missing or empty, the first open campaign is written to
            // settings. This gives a usable id even if the user never opens the dropdown.
            if (open[currentIdx].CampaignId != s_localCampaignIdToJoin && open.Count > 0)
            {
                s_localCampaignIdToJoin = open[0].CampaignId;
                WorldGenSettings.CampaignIdToJoin = s_localCampaignIdToJoin;
            }
            pickRow.Add(dropdown);
            s_modeBody.Add(pickRow);

            var info = new Label(Loc(
                "Home 2 inherits research, money and calendar from Home 1 the moment it loads. " +
                "Terrain, buildings and vehicles are unique to Home 2."
            ));
            info.Color(new ColorRgba(170, 200, 170, 255));
            s_modeBody.Add(info);
        }

        /// <summary>
        /// Translates the text through ModTranslation and wraps it as an already-localized string.
        /// The key is "WGP_C_" plus the translated text's hash code in hex, so identical text
        /// always gets the same key.
        /// </summary>
        private static LocStrFormatted Loc(string text)
        {
            var translated = ModTranslation.Get(text);
            return LocalizationManager.CreateAlreadyLocalizedStr(
                "WGP_C_" + translated.GetHashCode().ToString("X"),
                translated
            ).AsFormatted;
        }
    }
}
