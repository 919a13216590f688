/*
 * Drives the two-homes campaign window the way a player would. Each test waits out the HUD
 * button's delay, clicks it, selects a tab, then reads label texts and statistics cells. All walks
 * the UiComponent tree recursively, while rows and cells come from the underlying VisualElements.
 * Row reordering is checked in both places it is kept: the visible order, and the KEY_ROW_ORDER
 * value shared in the campaign manifest, which must survive loading the other home's save. Trade
 * checks cover the countdown, loaded cargo, pending arrivals and compact number formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using WorldGenPP.Campaign;
using WorldGenPP.Campaign.Window;
using Xunit;

namespace WorldGenPP.Tests;

public class HudWindowTests
{
    static Main M => TestHost.Main;
    /// <summary>
    /// Lists descendants in preorder, with each child before its own subtree; the root itself is
    /// left out.
    /// </summary>
    static IEnumerable<UiComponent> All(UiComponent c) => c.AllChildren.SelectMany(k => All(k).Prepend(k));
    /// <summary>
    /// Finds the button by its icon path. It is null while the button is absent and throws if two
    /// such buttons exist.
    /// </summary>
    static ButtonIconGlow HudButton => All(M.Hud.Root).OfType<ButtonIconGlow>().SingleOrDefault(b => b.Icon.Path.EndsWith("/H.png"));
    static TwoHomesWindow Shown => M.UiRoot.OpenWindows.OfType<TwoHomesWindow>().SingleOrDefault();
    static TabContainer Tabs(TwoHomesWindow w) => All(w).OfType<TabContainer>().Single();
    static string[] Texts(UiComponent c) => All(c).OfType<Label>().Select(l => l.GetText().Value).ToArray();
    static string Id(string name) => "Product_" + name;

    // Frames past the HUD button's 2.5 s delay, then the player clicks it.
    static TwoHomesWindow Open(int tab = 0)
    {
        M.RunFrames(3f);
        Assert.True(Player.Click(HudButton));
        Assert.True(Player.SelectTab(Tabs(Shown), tab));
        return Shown;
    }

    // Statistics rows in the order shown (the elements under the scroll column), as their cell texts.
    static List<VisualElement> Rows(TwoHomesWindow w) => All(Tabs(w).Tabs[0].Content).OfType<ScrollColumn>().Single().AllChildren.First().RootElement.parent.Children().ToList();
    /// <summary>
    /// Cell 0 is the product name. The last child of a row is the drag grip, which shows "≡".
    /// </summary>
    static string[] Cells(VisualElement row) => row.Children().OfType<TextElement>().Select(t => t.text).ToArray();
    static string[] Names(TwoHomesWindow w, bool onlyVisible = false) =>
        Rows(w).Where(r => !onlyVisible || r.style.display.value != DisplayStyle.None).Select(r => Cells(r)[0]).ToArray();

    /// <summary>
    /// Returns the count texts that follow the first occurrence of title, or nothing if the title
    /// is missing.
    /// </summary>
    static string[] After(string[] texts, string title, int count) => texts.SkipWhile(t => t != title).Skip(1).Take(count).ToArray();

    [Fact]
    public void HudButton_AppearsInCalendarRowAndTogglesTheWindow()
    {
        TestHost.NewCampaign(out _, out _);
        M.RunFrames(2f);
        // At 2 s the button has not appeared yet; at 2.6 s it exists and shares a parent with the
        // first speed button.
        Assert.Null(HudButton);
        M.RunFrames(0.6f);
        ButtonIconGlow button = HudButton;
        Assert.Contains(M.Hud.SpeedButtons[0], button.Parent.AllChildren);

        Assert.True(Player.Click(button));
        Assert.NotNull(Shown);
        Assert.False(Player.PressEscape()); // the frame that opened it
        Assert.NotNull(Shown);
        Player.Click(button);
        Assert.Null(Shown);

        Player.Click(button);
        M.RunFrames(0.1f);
        // After a short wait, Escape closes the window.
        Assert.True(Player.PressEscape());
        Assert.Null(Shown);
    }

    [Fact]
    public void NoButtonOutsideCampaign_TradeUnavailableBeforeHome2Joins()
    {
        TestHost.ResetSettings();
        // A fresh Guid keeps the game name unique, so the single save lookup cannot match an
        // earlier game.
        TestHost.NewGame("Solo-" + Guid.NewGuid().ToString("N"));
        M.RunFrames(3f);
        Assert.Null(HudButton);

        WorldGenSettings.CampaignMode = 1;
        WorldGenSettings.CampaignDisplayName = "Alone " + Guid.NewGuid().ToString("N");
        TestHost.NewGame("H1only-" + Guid.NewGuid().ToString("N"));
        TestHost.ResetSettings();
        // With only home 1 created, tab 1, the trade tab, shows the unavailable notice.
        Assert.Contains("Home 2 not registered yet — trade is unavailable until both homes exist.", Texts(Tabs(Open(1)).Tabs[1].Content));
    }

    [Fact]
    public void Statistics_ShowsBothHomesSideBySideAndFilters()
    {
        TestHost.NewCampaign(out string home1, out string home2);
        ProductsManager stock = M.Resolver.Resolve<ProductsManager>();
        ProtosDb protos = M.Resolver.Resolve<ProtosDb>();
        stock.AddStock(protos.GetOrThrow<ProductProto>(new Proto.ID(Id("IronOre"))), new Mafi.Quantity(500));
        TwoHomesWindow w = Open();

        string[] texts = Texts(Tabs(w).Tabs[0].Content);
        // The active home's column comes first and is marked, followed by the other home.
        Assert.Equal(new[] { "Product", home2 + " (active)", home1 }, After(texts, "", 3));
        VisualElement iron = Rows(w).Single(r => Cells(r)[0] == "IronOre");
        // Stock rose from 1,000 by 500, so the live column shows 1,500 and the other home's saved
        // column shows 1,000.
        Assert.Equal(new[] { "IronOre", "1,500", "1,000", "≡" }, Cells(iron)); // live here, saved there

        TextField filter = All(Tabs(w).Tabs[0].Content).OfType<TextField>().Single();
        Player.Type(filter, " IRON ");
        // Filtering trims the input and ignores case, so " IRON " keeps only the two iron rows
        // visible.
        Assert.Equal(new[] { "IronOre", "IronScrap" }, Names(w, true));
        Player.Type(filter, "");
        // An empty filter shows every row again.
        Assert.Equal(Rows(w).Count, Names(w, true).Length);
    }

    [Fact]
    public void Statistics_DragOnHandleReordersRowsAndSharesTheOrder()
    {
        var manifest = TestHost.NewCampaign(out string home1, out _);
        TwoHomesWindow w = Open();
        List<VisualElement> rows = Rows(w);
        string[] before = Names(w);
        VisualElement grip = rows[0].Children().Last();
        Rect start = rows[0].worldBound, target = rows[2].worldBound;

        Player.PointerDown(grip, new Vector2(0, start.y + start.height / 2));
        Player.PointerMove(grip, new Vector2(0, target.y + target.height / 2));
        Player.PointerUp(grip, new Vector2(0, target.y + target.height / 2));

        // Dropping row 0 on row 2's middle places it after that row: order 1, 2, 0, then the rest.
        string[] after = new[] { before[1], before[2], before[0] }.Concat(before.Skip(3)).ToArray();
        Assert.Equal(after, Names(w));
        // The order is stored as comma-joined product ids.
        Assert.Equal(string.Join(",", after.Select(Id)), CampaignManifest.Load(manifest.CampaignId).Shared[CampaignSync.KEY_ROW_ORDER]);

        M.LoadGame(new FileSystemHelper().GetAllSavesGroupedAndSorted().Single(g => g.GameName == home1).Saves[0]);
        // Home 1's reloaded save shows the same order, because it is read from the shared
        // manifest.
        Assert.Equal(after, Names(Open()));
    }

    [Fact]
    public void Statistics_CaptureOutMidDragStoresTheOrderSoFarAndEndsTheDrag()
    {
        var manifest = TestHost.NewCampaign(out _, out _);
        TwoHomesWindow w = Open();
        List<VisualElement> rows = Rows(w);
        string[] before = Names(w);
        VisualElement grip = rows[0].Children().Last();
        Player.PointerDown(grip, new Vector2(0, rows[0].worldBound.y + 1));
        Player.PointerMove(grip, new Vector2(0, rows[1].worldBound.y + 1));
        // The dragged row is dimmed to 0.55 while the drag is in progress.
        Assert.Equal(0.55f, rows[0].style.opacity.value);

        Player.PointerCaptureOut(grip);
        string[] after = new[] { before[1], before[0] }.Concat(before.Skip(2)).ToArray();
        // Losing pointer capture restores full opacity and stores the order reached so far, 1, 0,
        // then the rest.
        Assert.Equal(1f, rows[0].style.opacity.value);
        Assert.Equal(string.Join(",", after.Select(Id)), CampaignManifest.Load(manifest.CampaignId).Shared[CampaignSync.KEY_ROW_ORDER]);
        Player.PointerMove(grip, new Vector2(0, rows[3].worldBound.y + 1));
        // Moves after the capture is lost no longer reorder rows.
        Assert.Equal(after, Names(w));
    }

    [Fact]
    public void Trade_ShowsCountdownCargoAndArrivals()
    {
        TestHost.NewCampaign(out string home1, out string home2);
        CampaignManager cm = CampaignManager.Current;
        ProtosDb protos = M.Resolver.Resolve<ProtosDb>();
        var shipyard = (Shipyard)Player.Build(protos.GetOrThrow<ShipyardProto>(HomeShipyardTradeData.HomeShipyardTradeId));
        Player.StoreProduct(shipyard, protos.GetOrThrow<ProductProto>(new Proto.ID(Id("Sand"))).WithQuantity(250));
        CampaignTrade.SetPending(cm.ActiveCampaign, home2, new[] { new KeyValuePair<string, int>(Id("Copper"), 40) });

        UiComponent trade = Tabs(Open(1)).Tabs[1].Content;
        string[] texts = Texts(trade);
        Assert.Contains(texts, t => t.Contains($"Every {CampaignTrade.CYCLE.TotalMinutes} real-time minutes"));
        // The countdown starts at 02:00 in a new campaign.
        Assert.Equal("02:00 until next ship", After(texts, "Next ship cycle", 1)[0]);
        // Products stored in the trade shipyard are listed as cargo for the next cycle.
        Assert.Equal(new[] { "Sand", "250" }, After(texts, "Loaded in your shipyard now (will ship next cycle)", 2));
        // Arrivals pending for home2 are labelled as coming from home1.
        Assert.Equal(new[] { "Copper", "40" }, After(texts, "Pending arrivals from " + home1, 2));

        M.RunFrames(3f); // the trade timer has counted down 5 s
        Assert.Equal("01:55 until next ship", After(Texts(trade), "Next ship cycle", 1)[0]);
    }

    [Fact]
    public void SwitchWorld_StartsTheSwitchToTheOtherHome()
    {
        TestHost.NewCampaign(out string home1, out _);
        TwoHomesWindow w = Open(7);
        // Tab 7 holds one button; clicking it closes the window, and one second later the current
        // game is home 1.
        Assert.True(Player.Click(All(Tabs(w).Tabs[7].Content).OfType<ButtonText>().Single()));
        Assert.Null(Shown);
        M.RunFrames(1f);
        Assert.Equal(home1, CampaignManager.Current.GameName);
    }

    [Fact]
    public void RowOrder_RestoredWithUnknownIdsDroppedAndNewProductsSortedByName()
    {
        var manifest = TestHost.NewCampaign(out _, out _);
        CampaignSync.SetRowOrder(CampaignManager.Current.ActiveCampaign, new[] { Id("Sand"), "Product_Gone", Id("IronOre") });
        TwoHomesWindow w = Open();
        string[] names = Names(w);
        // The unknown "Product_Gone" is dropped, and the known ids keep their stored order at the
        // top.
        Assert.Equal(new[] { "Sand", "IronOre" }, names.Take(2));
        // Products missing from the stored order follow, sorted by name ignoring case, with no
        // duplicates.
        Assert.Equal(names.Skip(2).OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names.Skip(2));
        Assert.Equal("ConcreteSlab", names[2]); // registered after ConstructionParts
        Assert.Equal(names.Distinct(), names);

        // A press and release on a handle stores the order shown, without the unknown id.
        VisualElement grip = Rows(w)[0].Children().Last();
        Player.PointerDown(grip, new Vector2(0, grip.worldBound.y));
        Player.PointerUp(grip, new Vector2(0, grip.worldBound.y));
        // The stored order now matches what is shown, without "Product_Gone".
        Assert.Equal(string.Join(",", names.Select(Id)), CampaignManifest.Load(manifest.CampaignId).Shared[CampaignSync.KEY_ROW_ORDER]);
    }

    [Fact]
    public void Texts_QuantitiesAndCountdown()
    {
        TestHost.NewCampaign(out string home1, out string home2);
        CampaignManager cm = CampaignManager.Current;
        ProtosDb protos = M.Resolver.Resolve<ProtosDb>();
        M.Resolver.Resolve<ProductsManager>().RemoveStock(protos.GetOrThrow<ProductProto>(new Proto.ID(Id("Sand"))), new Mafi.Quantity(1000));
        CampaignTrade.SetPending(cm.ActiveCampaign, home2, new[] { ("Copper", 999), ("Rubber", 1000), ("Sand", 1500), ("GoldOre", 12345) }
            .Select(p => new KeyValuePair<string, int>(Id(p.Item1), p.Item2)));
        // 125 seconds is shown as 02:05.
        CampaignTrade.SetRemainingSeconds(cm.ActiveCampaign, 125);

        TwoHomesWindow w = Open(1);
        // Removing all 1,000 Sand leaves the live cell showing "—".
        Assert.Equal(new[] { "Sand", "—", "1,000", "≡" }, Cells(Rows(w).Single(r => Cells(r)[0] == "Sand")));
        UiComponent trade = Tabs(w).Tabs[1].Content;
        // Values under 1,000 show in full; larger ones use k with up to two decimals: 1000 becomes
        // 1k, 1500 becomes 1.5k, 12345 becomes 12.35k.
        Assert.Equal(new[] { "Copper", "999", "Rubber", "1k", "Sand", "1.5k", "GoldOre", "12.35k" }, After(Texts(trade), "Pending arrivals from " + home1, 8));
        Assert.Equal("02:05 until next ship", After(Texts(trade), "Next ship cycle", 1)[0]);
        CampaignTrade.SetRemainingSeconds(cm.ActiveCampaign, 0);
        M.RunFrames(1f);
        // At zero seconds the countdown reads "Firing now…".
        Assert.Equal("Firing now…", After(Texts(trade), "Next ship cycle", 1)[0]);
    }
}
