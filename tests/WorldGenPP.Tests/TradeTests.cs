/*
 * Drives a campaign's trade shipyard through the shared host, as a player would where possible.
 * The tests cover when it can be built, its inspector, truck delivery requests, the trade timer,
 * cargo pending for each home and ship visits through the ghost depot manager, and they end with a
 * check of the cleanup done on load. Every helper below resolves from whatever game is loaded at
 * the time, so after Load or a home switch it sees the new game's objects. Tests run one at a time
 * because settings, the host and the campaign manager are process-wide.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Vehicles;
using Mafi.Unity;
using Mafi.Unity.Buildings;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using WorldGenPP.Campaign;
using Xunit;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using TextField = Mafi.Unity.UiToolkit.Library.TextField;

namespace WorldGenPP.Tests;

public class TradeTests
{
    /// <summary>
    /// Each access also makes the shared host current again, undoing any host a test made of its
    /// own.
    /// </summary>
    static Main M => TestHost.Main;
    /// <summary>
    /// Depth-first walk in which each child comes just before its own descendants; the root passed
    /// in is not part of the result.
    /// </summary>
    static IEnumerable<UiComponent> All(UiComponent c) => c.AllChildren.SelectMany(k => All(k).Prepend(k));
    /// <summary>
    /// Resolves from the loaded game's resolver, so a service fetched before a Load or switch must
    /// be fetched again.
    /// </summary>
    static T R<T>() => M.Resolver.Resolve<T>();
    static CampaignManifest Mf => CampaignManager.Current.ActiveCampaign;
    /// <summary>
    /// Product ids are the name with a "Product_" prefix; an unknown name throws.
    /// </summary>
    static ProductProto P(string name) => R<ProtosDb>().GetOrThrow<ProductProto>(new Proto.ID("Product_" + name));
    static ShipyardProto TradeProto => R<ProtosDb>().GetOrThrow<ShipyardProto>(HomeShipyardTradeData.HomeShipyardTradeId);
    static Shipyard BuildTrade() => (Shipyard)Player.Build(TradeProto);
    /// <summary>
    /// Looked up again on each use, unlike the yard BuildTrade returns, so it still finds the trade
    /// shipyard after a reload has replaced the entities.
    /// </summary>
    static Shipyard Trade => (Shipyard)CampaignTrade.FindTradeShipyard(R<IEntitiesManager>());
    /// <summary>
    /// The player's own dock is told apart by its prototype id; First throws once that shipyard is
    /// gone.
    /// </summary>
    static Shipyard Home => R<EntitiesManager>().GetAllEntitiesOfType<Shipyard>().First(s => s.Prototype.Id.Value == "Shipyard2");
    /// <summary>
    /// Single throws unless exactly one battleship exists.
    /// </summary>
    static BattleShip Ship => R<EntitiesManager>().GetAllEntitiesOfType<BattleShip>().Single();
    /// <summary>
    /// Adds up every cargo buffer of that product, giving 0 when there is none.
    /// </summary>
    static int Cargo(Shipyard s, string name) => s.Cargo.Where(b => b.Product.Id.Value == "Product_" + name).Sum(b => b.Quantity.Value);
    static void Store(Shipyard s, string name, int qty) => Player.StoreProduct(s, P(name).WithQuantity(qty));
    /// <summary>
    /// Saves under the loaded game's name so that Load with that name finds it again.
    /// </summary>
    static void Save() => R<SaveManager>().RequestGameSave(R<SaveManager>().GameName);
    /// <summary>
    /// Takes the first save of the group whose name matches; Single throws if there is no such
    /// group or more than one.
    /// </summary>
    static void Load(string game) => M.LoadGame(R<IFileSystemHelper>().GetAllSavesGroupedAndSorted().Single(g => g.GameName == game).Saves[0]);
    /// <summary>
    /// ToDictionary throws on a repeated key, so comparisons through it also check that each
    /// product is listed once.
    /// </summary>
    static Dictionary<string, int> D(List<KeyValuePair<string, int>> l) => l.ToDictionary(kv => kv.Key, kv => kv.Value);
    static KeyValuePair<string, int> Kv(string name, int qty) => new("Product_" + name, qty);
    /// <summary>
    /// The &amp;&amp; binds before ?:, so the result is the recorded target for the product, or 0
    /// when nothing is recorded or this product has no entry.
    /// </summary>
    static int Targets(Shipyard s, string name) => TradeBufferManager.ReadCurrentWithCapacity(s, out var caps).Count > 0 && caps.TryGetValue("Product_" + name, out int c) ? c : 0;

    /// <summary>
    /// The header text is taken from the panel root's first child.
    /// </summary>
    static string Title(PanelWithHeader p) => ((TextElement)p.RootElement.Children().First()).text;
    static string Status(ShipyardInspector w)
    {
        // The status label is the sibling that comes right after the row holding the product
        // picker: SkipWhile starts the sequence at the row, and ElementAt(1) is the element after
        // it.
        var row = All(w).OfType<SingleProductPickerUi>().Single().Parent;
        return ((Label)row.Parent.AllChildren.SkipWhile(c => c != row).ElementAt(1)).GetText().Value;
    }

    /// <summary>
    /// Types the quantity into the inspector's only text field, presses Load and reads back the
    /// status text it left.
    /// </summary>
    static string Click(ShipyardInspector w, string qty)
    {
        Player.Type(All(w).OfType<TextField>().Single(), qty);
        Assert.True(Player.Click(All(w).OfType<ButtonText>().Single(b => b.Text == "Load")));
        return Status(w);
    }

    /// <summary>
    /// A null product keeps whatever product the picker already shows.
    /// </summary>
    static ShipyardInspector Request(Shipyard s, string product, string qty)
    {
        var w = (ShipyardInspector)Player.OpenInspector(s);
        if (product != null) Assert.True(Player.PickProduct(All(w).OfType<SingleProductPickerUi>().Single(), P(product)));
        Click(w, qty);
        return w;
    }

    // ----- jobs -----

    [Fact]
    public void TradeShipyard_IsBuiltInCampaignsAndIsNeverThePlayersDockOutsideATradeVisit()
    {
        TestHost.ResetSettings();
        TestHost.NewGame("Solo-" + System.Guid.NewGuid().ToString("N"));
        // Outside a campaign the build is refused and Player.Build returns null.
        Assert.Null(Player.Build(TradeProto));

        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        Assert.NotNull(yard);
        Assert.False(yard.CanBePrimary());
        // A plain reassignment is refused, so the ship keeps the player's dock.
        Assert.False(Ship.AssignToNewShipyard(yard));
        Assert.Equal(Home, Ship.AssignedDock.Value);

        // Only a requested visit moves the ship's dock to the trade yard, and even then the yard
        // does not become primary.
        TradeGhostDepotManager.Current.RequestArrival(yard, null);
        Assert.Equal(yard, Ship.AssignedDock.Value);
        Assert.False(yard.CanBePrimary());
    }

    [Fact]
    public void Inspector_ShowsTheTradePanelsOnlyForTheTradeShipyard()
    {
        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        string Layout(ShipyardInspector w)
        {
            // Titles of the visible panels placed directly in the body, in their order; nested
            // panels are left out because only direct children of the body are matched.
            var panels = w.Body.RootElement.Children().Select(e => All(w).OfType<PanelWithHeader>().SingleOrDefault(p => p.RootElement == e))
                .Where(p => p != null && p.IsVisible).Select(Title);
            var cargo = All(w).OfType<PanelWithHeader>().Single(p => Title(p) == "Cargo");
            var rows = All(w).Where(c => c is PanelRow or Panel).Select(c => c.IsVisible ? "shown" : "hidden");
            // One string holds the panel order, the visibility of each row and panel, the window
            // size and the start of the Cargo tooltip, so a single comparison checks the whole
            // layout.
            return string.Join(",", panels) + "|" + string.Join(",", rows) + "|" + w.RootElement.style.width + "x" + w.RootElement.style.height
                + "|" + cargo.TitleTooltipText.Value.Value.Substring(0, 20);
        }

        string host = Layout((ShipyardInspector)Player.OpenInspector(Home));
        Assert.Equal("Cargo|shown,shown|700pxxAuto|Products stored in t", host);
        Assert.Equal("Trade Cargo Loader,Trade Status,Ship Voyage,Cargo|hidden,hidden|850pxx1150px|Holds products for t",
            Layout((ShipyardInspector)Player.OpenInspector(yard)));
        // Opening the home dock again after the trade yard gives the first layout, so the trade
        // changes do not stay on the shared inspector.
        Assert.Equal(host, Layout((ShipyardInspector)Player.OpenInspector(Home)));
    }

    [Fact]
    public void RequestedCargo_IsTruckedShippedAndFoundAtTheOtherHome()
    {
        TestHost.NewCampaign(out string h1, out string h2);
        // Home 2 gets a trade shipyard and is saved, so that it has somewhere to receive the cargo
        // later.
        BuildTrade();
        Save();
        Load(h1);
        Shipyard yard = BuildTrade();
        int stock = R<ProductsManager>().GetStock(P("Copper")).Value;
        // Requests 40 copper in Home 1; trucks bring it from storage, which drops the global stock
        // by the same 40.
        Assert.Equal("Trucks dispatched to deliver up to 40 Copper", Status(Request(yard, "Copper", "40")));
        M.RunFrames(10f);
        Assert.Equal(40, Cargo(yard, "Copper"));
        Assert.Equal(stock - 40, R<ProductsManager>().GetStock(P("Copper")).Value);
        // After 130 more seconds the cargo has left the yard and is recorded as pending for Home
        // 2.
        M.RunFrames(130f);
        Assert.Equal(0, Cargo(yard, "Copper"));
        Assert.Equal(40, D(CampaignTrade.GetPending(Mf, h2))["Product_Copper"]);

        CampaignSwitchOrchestrator.RequestSwitchToOtherHome();
        Assert.Equal(h2, CampaignManager.Current.GameName);
        M.RunFrames(20f);
        // Twenty seconds after the switch the pending cargo sits in Home 2's trade shipyard, and
        // the pending entry is gone.
        Assert.Equal(40, Cargo(Trade, "Copper"));
        Assert.Empty(CampaignTrade.GetPending(Mf, h2));
    }

    [Fact]
    public void BlueprintGenerator_IsBuiltWithTheGivenAssetsDb()
    {
        TestHost.ResetSettings();
        int before = UnityEngine.Debug.Lines.Count;
        TestHost.NewGame("Blueprint-" + System.Guid.NewGuid().ToString("N"));
        // Only log lines written after the count taken before the new game are checked, so output
        // from earlier tests cannot fail this one.
        Assert.DoesNotContain(UnityEngine.Debug.Lines.Skip(before), l => l.Contains("LayoutEntityBlueprintGeneratorPatch"));
        var g = M.BlueprintGenerator;
        // Reads private fields of the generator by name through reflection.
        object F(string name) => AccessTools.Field(typeof(LayoutEntityBlueprintGenerator), name).GetValue(g);
        Assert.Same(R<ProtosDb>(), F("m_protosDb"));
        foreach (string f in new[] { "m_layoutEntityModelFactory", "m_portModelFactory", "m_transportModelFactory" })
            Assert.Same(M.AssetsDb, Traverse.Create(F(f)).Property("AssetsDb").GetValue());
        // The flat port shape must map to the tier-2 flat conveyor.
        Assert.True(((Dictionary<IoPortShapeProto, TransportProto>)F("m_shapeToTransport")).TryGetValue(R<ProtosDb>().GetOrThrow<IoPortShapeProto>(Mafi.Base.Ids.Transports.FlatPortShape), out TransportProto t));
        Assert.Equal(Mafi.Base.Ids.Transports.FlatConveyorT2.Value, t.Id.Value);
    }

    [Fact]
    public void CargoDepotViews_GoThroughTheModsPostfixAndStayShown()
    {
        TestHost.ResetSettings();
        TestHost.NewGame("Depots-" + System.Guid.NewGuid().ToString("N"));
        var proto = R<ProtosDb>().GetOrThrow<CargoDepotProto>(Ids.Buildings.CargoDepot);
        // Unlocked first so that the player can build it.
        R<UnlockedProtosDb>().Unlock(proto);
        var depot = (CargoDepot)Player.Build(proto);
        var view = (CargoDepotMb)M.Views.GetViewOrNull(depot);
        Assert.Same(depot, view.Entity);
        Assert.True(view.gameObject.activeSelf);
        var postfixes = Harmony.GetPatchInfo(AccessTools.Method(typeof(CargoDepotMb), "Initialize")).Postfixes;
        // The postfix is matched by the name of the mod's method among the Harmony postfixes on
        // CargoDepotMb.Initialize.
        Assert.Contains(postfixes, p => p.PatchMethod.Name == nameof(TradeShipSpawner.CargoDepotMbInitializePostfix));
    }

    // ----- rules -----

    [Fact]
    public void Load_SaysWhyARequestIsRefused()
    {
        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        var w = (ShipyardInspector)Player.OpenInspector(yard);
        // With no product picked, any quantity is refused.
        Assert.Equal("Pick a product first", Click(w, "10"));
        Assert.True(Player.PickProduct(All(w).OfType<SingleProductPickerUi>().Single(), P("Copper")));
        // Each refused entry is followed by a valid request of 1, so the refusal is shown to leave
        // the window usable; the four loop passes add up to 4 copper.
        foreach (string bad in new[] { "", "0", "-5", "ten" })
        {
            Assert.Equal("Enter a positive quantity", Click(w, bad));
            Assert.StartsWith("Trucks dispatched", Click(w, "1"));
        }
        // The window held in w now shows the home dock, so Load refuses it and the home dock
        // receives nothing.
        Player.OpenInspector(Home);
        Assert.Equal("Not a trade shipyard", Click(w, "10"));
        M.RunFrames(1f);
        Assert.Equal(4, Cargo(yard, "Copper"));
        Assert.Equal(0, Cargo(Home, "Copper"));
    }

    [Fact]
    public void Load_AfterReload_ReplacesTheSavedTruckRegistration()
    {
        TestHost.NewCampaign(out _, out string h2);
        Request(BuildTrade(), "Copper", "10");
        M.RunFrames(1f);
        Save();
        Load(h2);
        // Registrations of the trade yard with the vehicle buffer registry, looked up again after
        // the reload.
        IEnumerable<InputBufferRegistration> Regs() => R<VehicleBuffersRegistry>().InputBuffers.Where(r => r.Entity == Trade);
        // The reload restores exactly one registration for the trade yard, and a new request
        // replaces it instead of adding a second.
        Assert.Single(Regs());
        Assert.StartsWith("Trucks dispatched", Status(Request(Trade, "Copper", "10")));
        Assert.Single(Regs());
        M.RunFrames(1f);
        // 10 from the saved request plus 10 from the new one.
        Assert.Equal(20, Cargo(Trade, "Copper"));
    }

    [Fact]
    public void RequestTargets_AddUpFromWhatIsThereAndAreForgottenWhenMet()
    {
        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        ProductProto cu = P("Copper");
        Assert.True(TradeBufferManager.RequestDelivery(yard, cu, 40));
        Assert.True(TradeBufferManager.RequestDelivery(yard, cu, 30));
        Assert.False(TradeBufferManager.RequestDelivery(yard, cu, 0));
        // Requests add up: 40 + 30 = 70, and a request for 0 is refused and changes nothing.
        Assert.Equal(70, Targets(yard, "Copper"));
        M.RunFrames(1f);
        Assert.Equal(70, Cargo(yard, "Copper"));
        // A target that has been met is cleared.
        Assert.Equal(0, Targets(yard, "Copper"));
        Store(yard, "Copper", 30);
        Assert.True(TradeBufferManager.RequestDelivery(yard, cu, 10));
        // A new target is counted from what is already there: 70 delivered plus 30 stored by hand
        // is 100, and 10 more makes 110.
        Assert.Equal(110, Targets(yard, "Copper"));
        M.RunFrames(1f);
        Assert.Equal(110, Cargo(yard, "Copper"));
    }

    [Fact]
    public void PriorityProvider_AsksForWhatIsLeftOfTheTarget()
    {
        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        var provider = new TradeBufferManager.TradeImportPriorityProvider();
        Store(yard, "IronOre", 5);
        TradeBufferManager.RequestDelivery(yard, P("Copper"), 40);
        Store(yard, "Copper", 10);
        IProductBuffer Buf(string n) => yard.Cargo.Single(b => b.Product == P(n));
        BufferStrategy s = provider.GetInputPriority(Buf("Copper"), new Quantity(5));
        // Copper has a target of 40 with 10 stored, and the second argument of 5 is taken off as
        // well: 40 - 10 - 5 = 25, asked for at priority 8.
        Assert.Equal((8, 25), (s.Priority, s.MaxQuantity.Value));
        // With 30 given: 40 - 10 - 30 = 0 is left to ask for, so the buffer is ignored.
        Assert.True(provider.GetInputPriority(Buf("Copper"), new Quantity(30)).IsIgnored);
        // Iron ore was stored without a target, so nothing is asked for; a null buffer is ignored
        // too.
        Assert.True(provider.GetInputPriority(Buf("IronOre"), Quantity.Zero).IsIgnored);
        Assert.True(provider.GetInputPriority(null, Quantity.Zero).IsIgnored);
        TradeBufferManager.OnTimerFired(yard);
        // Firing the timer clears the targets, so the same buffer is now ignored.
        Assert.True(provider.GetInputPriority(Buf("Copper"), Quantity.Zero).IsIgnored);
    }

    [Fact]
    public void Timer_CountsDownThenSkipsAnEmptyShipyardDefersABusyShipAndFires()
    {
        TestHost.NewCampaign(out _, out _);
        var mgr = CampaignManager.Current;
        Shipyard yard = BuildTrade();
        (long, string) Timer() => (CampaignTrade.GetRemainingSeconds(Mf), Mf.LastWriterReason);
        CampaignTrade.SetRemainingSeconds(Mf, 20);
        M.RunFrames(5.1f);
        // The countdown runs in whole seconds: 20 minus about 5 seconds of frames gives 15.
        Assert.Equal(15, Timer().Item1);
        Mf.Shared[CampaignTrade.KEY_REMAINING_SECONDS] = "soon";
        // An unparsable stored value does not fire the timer and leaves 115 seconds.
        Assert.False(CampaignTrade.MaybeFireTimer(mgr));
        Assert.Equal(115, Timer().Item1);

        CampaignTrade.SetRemainingSeconds(Mf, 5);
        Assert.False(CampaignTrade.MaybeFireTimer(mgr));
        // With nothing in the yard the trade is skipped, and the countdown starts again at 120.
        Assert.Equal((120L, "trade_skipped_empty"), Timer());

        Store(yard, "Copper", 10);
        Ship.SetAtWorld();
        CampaignTrade.SetRemainingSeconds(Mf, 5);
        Assert.False(CampaignTrade.MaybeFireTimer(mgr));
        // A ship away at the world puts the trade off by 30 seconds, and the cargo stays in the
        // yard.
        Assert.Equal((30L, "trade_deferred_ship_busy"), Timer());
        Assert.Equal(10, Cargo(yard, "Copper"));

        Ship.SetDockedAt(Home);
        TradeBufferManager.RequestDelivery(yard, P("IronOre"), 5000);
        CampaignTrade.SetRemainingSeconds(Mf, 5);
        Assert.True(CampaignTrade.MaybeFireTimer(mgr));
        Assert.Equal((120L, "trade_fired"), Timer());
        // A fired trade clears the delivery targets and sends the ship to the trade yard.
        Assert.Equal(0, Targets(yard, "IronOre"));
        Assert.Equal(yard, Ship.AssignedDock.Value);
    }

    [Fact]
    public void ShippedCargo_MergesWithLeftoverAndPendingCargo()
    {
        // Home 2 is the loaded game after NewCampaign, so this trip goes to Home 1.
        TestHost.NewCampaign(out string h1, out _);
        Shipyard yard = BuildTrade();
        CampaignTrade.SetPending(Mf, h1, new[] { Kv("Copper", 3) });
        CampaignTrade.SetLoadedOnShip(Mf, new[] { Kv("Sand", 2) });
        Store(yard, "Copper", 40);
        Store(yard, "IronOre", 10);
        CampaignTrade.SetRemainingSeconds(Mf, 5);
        Assert.True(CampaignTrade.MaybeFireTimer(CampaignManager.Current));
        M.RunFrames(20f);
        Assert.True(Ship.IsAtWorld);
        // The 40 copper shipped joins the 3 already pending (43), and the 2 sand left on the ship
        // and the 10 iron ore come along.
        Assert.Equal(new Dictionary<string, int> { ["Product_Copper"] = 43, ["Product_Sand"] = 2, ["Product_IronOre"] = 10 }, D(CampaignTrade.GetPending(Mf, h1)));
        Assert.Equal(3, CampaignTrade.GetCurrentTripCargo(Mf).Count);
        Assert.Empty(CampaignTrade.GetLoadedOnShip(Mf));
        Assert.Equal(0, Cargo(yard, "Copper"));
    }

    [Fact]
    public void PendingCargo_WaitsForATradeShipyard_AndArrivesOnALaterLoad()
    {
        // Cargo is pending for Home 2 while Home 2 has no trade shipyard yet.
        TestHost.NewCampaign(out _, out string h2);
        CampaignTrade.SetPending(Mf, h2, new[] { Kv("Copper", 7) });
        Mf.Save();
        Load(h2);
        // The reload keeps the cargo pending, because there is nowhere to put it.
        Assert.Equal(7, D(CampaignTrade.GetPending(Mf, h2))["Product_Copper"]);
        BuildTrade();
        Save();
        Load(h2);
        M.RunFrames(20f);
        // Once a trade shipyard exists and the game is loaded again, the 7 copper arrive and the
        // pending entry is cleared.
        Assert.Equal(7, Cargo(Trade, "Copper"));
        Assert.Empty(CampaignTrade.GetPending(Mf, h2));
    }

    [Fact]
    public void CargoLoadedButNeverCommitted_IsCommittedOnTheNextLoad()
    {
        TestHost.NewCampaign(out string h1, out string h2);
        CampaignTrade.SetPending(Mf, h1, new[] { Kv("Copper", 1) });
        CampaignTrade.SetLoadedOnShip(Mf, new[] { Kv("Copper", 5), Kv("Sand", 2) });
        Mf.Save();
        Load(h2);
        // On load, cargo left on the ship is added to what is pending for Home 1: copper 1 + 5 = 6
        // and sand 2.
        Assert.Equal(new Dictionary<string, int> { ["Product_Copper"] = 6, ["Product_Sand"] = 2 }, D(CampaignTrade.GetPending(Mf, h1)));
        Assert.Empty(CampaignTrade.GetLoadedOnShip(Mf));
        // The committed cargo is also recorded as the last shipment, in name:quantity pairs.
        Assert.Equal("Product_Copper:5,Product_Sand:2", Mf.Shared[CampaignTrade.KEY_LAST_SHIPPED]);

        // Loaded here, then a switch before the ship left: the cargo still goes on to the other home.
        Store(BuildTrade(), "Copper", 7);
        CampaignTrade.SetRemainingSeconds(Mf, 5);
        Assert.True(CampaignTrade.MaybeFireTimer(CampaignManager.Current));
        // Steps half a second at a time, at most 30 seconds, and stops as soon as cargo is on the
        // ship.
        for (int i = 0; i < 60 && CampaignTrade.GetLoadedOnShip(Mf).Count == 0; i++) M.RunFrames(0.5f);
        CampaignSwitchOrchestrator.RequestSwitchToOtherHome();
        Assert.Equal(h1, CampaignManager.Current.GameName);
        Assert.Empty(CampaignTrade.GetPending(Mf, h2));
        // The 7 loaded copper join the 6 already pending: 13.
        Assert.Equal(13, D(CampaignTrade.GetPending(Mf, h1))["Product_Copper"]);
    }

    [Fact]
    public void ShipVisit_CompletesAtOnceWhenAlreadyDockedWithoutAShipOrForASecondRequest()
    {
        TestHost.NewCampaign(out _, out _);
        Shipyard yard = BuildTrade();
        var g = TradeGhostDepotManager.Current;
        var calls = new List<string>();
        // Each visit logs its arrival and departure callbacks, so the order of the calls can be
        // compared.
        void Visit(string tag) => g.RequestArrival(yard, () => calls.Add(tag + " arrived"), () => calls.Add(tag + " left"));

        Visit("first");
        Visit("second");
        // A request made while the first visit is still going completes at once; the first one
        // stays open and keeps the ship busy.
        Assert.Equal(new[] { "second arrived", "second left" }, calls);
        Assert.True(g.IsShipBusy());
        M.RunFrames(20f);
        Assert.Equal(new[] { "second arrived", "second left", "first arrived", "first left" }, calls);
        Assert.True(Ship.IsAtWorld);
        // A further 70 seconds bring the ship back to its home dock, and only then is it no longer
        // busy.
        M.RunFrames(70f);
        Assert.True(Ship.IsDocked && Ship.AssignedDock.Value == Home);
        Assert.False(g.IsShipBusy());

        // With the home dock demolished, the visit still ends once the ship is back from the world.
        R<EntitiesManager>().RemoveAndDestroyEntityNoChecks(Home, EntityRemoveReason.Remove);
        Visit("homeless");
        M.RunFrames(90f);
        Player.SendShipHome();
        M.RunFrames(20f);
        Assert.False(g.IsShipBusy());

        calls.Clear();
        // Without the override the ship cannot be assigned to the trade yard; it is switched off
        // right after so that the usual rule holds again.
        HomeShipyardTradeInspectorPatch.s_allowPrimaryOverride = true;
        Ship.AssignToNewShipyard(yard);
        HomeShipyardTradeInspectorPatch.s_allowPrimaryOverride = false;
        Ship.SetDockedAt(yard);
        Visit("docked");
        R<EntitiesManager>().RemoveAndDestroyEntityNoChecks(Ship, EntityRemoveReason.Remove);
        Visit("no ship");
        // A ship already docked at the yard, and no ship at all, each complete the visit at once.
        Assert.Equal(new[] { "docked arrived", "docked left", "no ship arrived", "no ship left" }, calls);
        Assert.False(g.IsShipBusy());
    }

    [Fact]
    public void Cleanup_RemovesGhostDepotsAndCargoShipsWithoutADepot()
    {
        TestHost.ResetSettings();
        string game = "Ghosts-" + System.Guid.NewGuid().ToString("N");
        TestHost.NewGame(game);
        var em = R<EntitiesManager>();
        var proto = R<ProtosDb>().GetOrThrow<CargoDepotProto>(Ids.Buildings.CargoDepot);
        // A depot with logistics input turned off and no module attached.
        var ghost = em.Add(new CargoDepot(proto) { IsLogisticsInputDisabled = true });
        var withModule = em.Add(new CargoDepot(proto) { IsLogisticsInputDisabled = true });
        // The same, except that one module slot holds the home shipyard.
        withModule.Modules[2] = Option.Create<IStaticEntity>(Home);
        var open = em.Add(new CargoDepot(proto));
        // Three depots, then cargo ships bound to the first depot, to no depot and to the open
        // depot.
        var ids = new Entity[] { ghost, withModule, open, em.Add(new CargoShipV2(ghost)), em.Add(new CargoShipV2(default)), em.Add(new CargoShipV2(open)) }
            .Select(e => e.Id).ToArray();
        // One character per entity in that order: 1 if it still exists, 0 if not.
        string Left() => string.Concat(ids.Select(id => R<EntitiesManager>().TryGetEntity(id).HasValue ? "1" : "0"));
        Save();
        Load(game);
        // The first load removes the disabled depot without a module and the ship bound to no
        // depot.
        Assert.Equal("011101", Left());
        Save();
        Load(game);
        // The ship bound to the removed depot only goes on the next load.
        Assert.Equal("011001", Left());
    }
}
