// Stand-in for the host game (main object, game flow, assets, escape handling, player input), written from the mod's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Base;
using Mafi.Base.Prototypes.World;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Core.World;
using Mafi.Localization;
using Mafi.Unity.Ecs;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.Ports.Io;
using Mafi.Unity.MainMenu.NewGame;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace Mafi.Unity
{
    public interface IMain { void LoadGame(SaveFileInfo saveInfo); }
    public interface IRootEscapeHandler { bool OnEscape(); }
    public interface IRootEscapeManager
    {
        void AddRootEscapeHandler(IRootEscapeHandler handler);
        void ClearRootEscapeHandler(IRootEscapeHandler handler);
    }

    // Escape goes to the newest handler first; a handler returning false passes it on to older ones.
    public sealed class RootEscapeManager : IRootEscapeManager
    {
        readonly List<IRootEscapeHandler> m_handlers = new List<IRootEscapeHandler>();
        public IReadOnlyList<IRootEscapeHandler> Handlers => m_handlers;
        public void AddRootEscapeHandler(IRootEscapeHandler handler) { m_handlers.Remove(handler); m_handlers.Add(handler); }
        public void ClearRootEscapeHandler(IRootEscapeHandler handler)
        {
            int i = m_handlers.LastIndexOf(handler);
            if (i < 0) return;
            if (i != m_handlers.Count - 1) Log.Error("Clearing esc handlers out of order");
            m_handlers.RemoveAt(i);
        }
        public bool HandleEscape()
        {
            foreach (var h in Enumerable.Reverse(m_handlers.ToArray()))
                if (m_handlers.Contains(h) && h.OnEscape()) return true;
            return false;
        }
        internal void Reset() => m_handlers.Clear();
    }

    public sealed class ModSpec
    {
        public Type EntryType { get; }
        public ModManifest Manifest { get; }
        public ModSpec(Type entryType, ModManifest manifest) { EntryType = entryType; Manifest = manifest; }
    }

    public sealed class LoadedMod
    {
        public ModManifest Manifest { get; }
        public object Instance { get; }
        public LoadedMod(ModManifest manifest, object instance) { Manifest = manifest; Instance = instance; }
    }

    // Asset files by path. The host's own assets live under "Assets/" in its install; mod assets are the files in
    // each mod's folder, found by their path inside the folder, optionally prefixed with the folder name or mod id.
    public class AssetsDb
    {
        readonly List<ModManifest> m_mods;
        readonly Dictionary<string, string> m_files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static AssetsDb Current { get; private set; }
        public AssetsDb(IEnumerable<ModManifest> mods) { m_mods = mods.Where(m => m != null).ToList(); Current = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadAllRegisteredAssets()
        {
            m_files.Clear();
            foreach (var mod in m_mods)
            {
                if (string.IsNullOrEmpty(mod.RootDirPath) || !Directory.Exists(mod.RootDirPath)) continue;
                foreach (var file in Directory.EnumerateFiles(mod.RootDirPath, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(mod.RootDirPath, file).Replace('\\', '/');
                    m_files[Path.GetFileName(Path.TrimEndingDirectorySeparator(mod.RootDirPath)) + "/" + rel] = file;
                    m_files.TryAdd(mod.Id + "/" + rel, file);
                    m_files.TryAdd(rel, file);
                }
            }
        }

        public bool TryGetAssetPath(string path, out string file)
        {
            if (path != null && m_files.TryGetValue(path.Replace('\\', '/'), out file)) return true;
            file = null;
            // The host's own assets are not files here: not found, but no warning.
            if (path == null || !path.StartsWith("Assets/", StringComparison.Ordinal)) Log.Warning("Asset not found: " + path);
            return false;
        }
    }

    // Builds blueprints of layout entities; needs a transport (the top tier) for each port shape.
    public class LayoutEntityBlueprintGenerator
    {
        ProtosDb m_protosDb;
        LayoutEntityModelFactory m_layoutEntityModelFactory;
        IoPortModelFactory m_portModelFactory;
        TransportModelFactory m_transportModelFactory;
        Dictionary<IoPortShapeProto, TransportProto> m_shapeToTransport;

        public LayoutEntityBlueprintGenerator(AssetsDb assetsDb, ProtosDb protosDb)
        {
            m_protosDb = protosDb;
            m_layoutEntityModelFactory = new LayoutEntityModelFactory(assetsDb);
            m_portModelFactory = new IoPortModelFactory(assetsDb);
            m_transportModelFactory = new TransportModelFactory(assetsDb);
            m_shapeToTransport = new Dictionary<IoPortShapeProto, TransportProto>();
            foreach (var t in protosDb.All<TransportProto>())
                if (t.PortsShape != null && t.Upgrade.NextTier.IsNone) m_shapeToTransport.TryAdd(t.PortsShape, t);
        }
    }

    // The host: loads the mods, opens the new game window, builds / loads games, sets them up and runs frames.
    public class Main : MonoBehaviour, IMain
    {
        readonly List<LoadedMod> m_loadedMods = new List<LoadedMod>();
        ShipyardInspector m_shipyardInspector;
        public static Main Current { get; private set; }
        public IReadOnlyList<LoadedMod> LoadedMods => m_loadedMods;
        public AssetsDb AssetsDb { get; private set; }
        public RootEscapeManager EscapeManager { get; } = new RootEscapeManager();
        public UiRoot UiRoot { get; private set; }
        public DependencyResolver Resolver { get; private set; }
        public HudController Hud { get; private set; }
        public WorldMapView WorldMapView { get; private set; }
        public LayoutEntityBlueprintGenerator BlueprintGenerator { get; private set; }
        public EntityViewsManager Views { get; private set; }

        public static Main Create(params ModSpec[] mods)
        {
            var main = new GameObject("Main").AddComponent<Main>();
            Current = main;
            main.UiRoot = new UiRoot(main.EscapeManager);
            foreach (var spec in mods)
                main.m_loadedMods.Add(new LoadedMod(spec.Manifest, spec.EntryType == null ? null : Activator.CreateInstance(spec.EntryType, spec.Manifest)));
            main.AssetsDb = new AssetsDb(mods.Select(m => m.Manifest));
            main.AssetsDb.LoadAllRegisteredAssets();
            return main;
        }

        public NewGameWindow OpenNewGameWindow()
        {
            var window = new NewGameWindow(this);
            window.Open(UiRoot);
            return window;
        }

        ProtosDb buildProtosDb()
        {
            var db = new ProtosDb();
            var registrator = new ProtoRegistrator(db);
            new BaseMod().RegisterPrototypes(registrator);
            foreach (var mod in m_loadedMods) (mod.Instance as IMod)?.RegisterPrototypes(registrator);
            return db;
        }

        internal void StartNewGame(NewGameSettings settings)
        {
            cleanupRootScene();
            var protosDb = buildProtosDb();
            WorldMap map = new StaticWorldMap(protosDb, new RandomProvider(settings.Seed)).CreateWorldMap();
            finishSetup(GameBuilder.BuildNewGame(protosDb, map, settings.GameName), false);
        }

        public void LoadGame(SaveFileInfo saveInfo)
        {
            cleanupRootScene();
            AssetsDb.LoadAllRegisteredAssets();
            string path = saveInfo.FilePath;
            var result = SaveLoadFileUtils.ValidateChecksum(path, out SaveHeader _, out Option<Exception> error, true);
            if ((int)result != 6) throw new InvalidDataException("Save '" + path + "' failed validation: " + result + (error.HasValue ? " " + error.Value.Message : ""));
            var loadArgs = new LoadGameArgs { Stream = new FileStream(path, FileMode.Open, FileAccess.Read), FilePath = path };
            DependencyResolver resolver;
            try
            {
                var protosDb = buildProtosDb();
                resolver = GameBuilder.BuildLoadedGameTimeSliced(loadArgs, ref protosDb);
            }
            finally { loadArgs.Stream?.Dispose(); }
            finishSetup(resolver, true);
        }

        void finishSetup(DependencyResolver resolver, bool isLoadedGame)
        {
            Hud = new HudController();
            resolver.RegisterInstance(Hud);
            resolver.RegisterInstance(UiRoot);
            resolver.RegisterInstance(EscapeManager);
            resolver.RegisterInstance(this);
            resolver.RegisterInstance(AssetsDb);
            BlueprintGenerator = new LayoutEntityBlueprintGenerator(AssetsDb, resolver.Resolve<ProtosDb>());
            resolver.RegisterInstance(BlueprintGenerator);
            WorldMapView = new WorldMapView();
            resolver.RegisterInstance(WorldMapView);
            SetupGame(resolver, isLoadedGame);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetupGame(DependencyResolver resolver, bool isLoadedGame)
        {
            Resolver = resolver;
            Views = new EntityViewsManager(resolver.Resolve<EntitiesManager>());
            Hud.Show(UiRoot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void cleanupRootScene()
        {
            UiRoot.CloseAllWindows();
            Hud?.Hide();
            Views?.Dispose();
            EscapeManager.Reset();
            Hud = null; Views = null; WorldMapView = null; BlueprintGenerator = null; Resolver = null; m_shipyardInspector = null;
        }

        // Frames at 60 per second: the engine's frame, then the simulation ticks at the HUD's game speed.
        public void RunFrames(float seconds)
        {
            // Every frame here advances a fixed 1/60 s. In Unity, frame time varies from frame to
            // frame.
            for (int f = 0, n = (int)Math.Round(seconds * 60f); f < n; f++)
            {
                PlayerLoop.RunFrame(1f / 60f);
                for (int s = 0; Resolver != null && s < (Hud?.GameSpeed ?? 1); s++) Resolver.Resolve<SimLoop>().Step();
            }
        }

        public Window OpenInspector(IEntity entity)
        {
            if (Resolver == null || entity is not Shipyard) return null;
            m_shipyardInspector ??= new ShipyardInspector();
            m_shipyardInspector.ShowEntity(entity, UiRoot);
            return m_shipyardInspector;
        }
    }

    // The player's actions, reaching the UI and the game as the host's input would.
    public static class Player
    {
        static Main main => Main.Current ?? throw new InvalidOperationException("No Main created.");
        public static bool Click(UiComponent button) => button is ButtonBase b && b.Click();
        public static void Type(TextField field, string text) => field.TypeByPlayer(text);
        public static bool Pick<T>(Dropdown<T> dropdown, T value) => dropdown.Pick(value);
        public static bool PickProduct(SingleProductPickerUi picker, ProductProto product) => picker.Pick(product);
        public static void Slide(Slider slider, float value) { if (slider.IsEnabled) slider.SetByPlayer(value); }
        public static void SetToggle(Toggle toggle, bool value) { if (toggle.IsEnabled) toggle.SetByPlayer(value); }
        public static bool SelectTab(TabContainer tabs, int index) => Click(tabs.Tabs[index].Button);
        public static bool PressEscape() => main.EscapeManager.HandleEscape();
        public static Window OpenInspector(IEntity entity) => main.OpenInspector(entity);
        public static IEntity Build(StaticEntityProto proto) => main.Resolver.Resolve<EntitiesManager>().TryBuild(proto, out var e) ? e : null;
        public static void StoreProduct(Shipyard shipyard, ProductQuantity products) => shipyard.StoreProduct(products);
        // Research: the node starts (or joins the queue); finish completes it at once, as the host's instant-research cheat does.
        public static Mafi.Core.Research.ResearchNode Research(Proto.ID id, bool finish = true)
        {
            var rm = main.Resolver.Resolve<Mafi.Core.Research.ResearchManager>();
            var node = rm.TryGetNode(id).Value;
            rm.Enqueue(node);
            if (finish) rm.FinishResearch(node);
            return node;
        }
        // The ship sails from wherever it is (the world included) to its assigned dock.
        public static bool SendShipHome()
        {
            var ship = main.Resolver.Resolve<EntitiesManager>().GetAllEntitiesOfType<BattleShip>().FirstOrDefault(s => !s.IsDestroyed);
            return ship != null && ship.AssignedDock.HasValue && ship.NavigateToDock(ship.AssignedDock.Value);
        }
        public static void StoreInStorage(ProductQuantity products) => main.Resolver.Resolve<ProductsManager>().AddStock(products.Product, products.Quantity);
        public static void CheatAddUnity(int amount) => main.Resolver.Resolve<Mafi.Core.Population.UpointsManager>().Cheat_addUnityOnce(Upoints.FromInt(amount));
        public static void PointerDown(UnityEngine.UIElements.VisualElement target, Vector2 position) => UnityEngine.UIElements.PointerInput.Down(target, position);
        public static void PointerMove(UnityEngine.UIElements.VisualElement target, Vector2 position) => UnityEngine.UIElements.PointerInput.Move(target, position);
        public static void PointerUp(UnityEngine.UIElements.VisualElement target, Vector2 position) => UnityEngine.UIElements.PointerInput.Up(target, position);
        public static void PointerCaptureOut(UnityEngine.UIElements.VisualElement target) => UnityEngine.UIElements.PointerInput.CaptureOut(target);
    }
}

namespace Mafi.Unity.MainMenu.NewGame
{
    public sealed class NewGameSettings
    {
        public string GameName { get; set; } = "New game";
        public int Seed { get; set; }
    }

    public class NewGameWindow : Window
    {
        readonly Main m_main;
        readonly NewGameSettings m_settings = new NewGameSettings();
        readonly TabContainer m_tabContainer;
        public TabContainer Tabs => m_tabContainer;
        public NewGameSettings Settings => m_settings;
        public TextField GameNameField { get; }
        public TextField SeedField { get; }
        public ButtonText LaunchButton { get; }

        public NewGameWindow(Main main) : base(new LocStrFormatted("New game"))
        {
            m_main = main;
            m_tabContainer = new TabContainer();
            var game = new Column();
            game.Add(new Label(new LocStrFormatted("Game name")), GameNameField = new TextField().Text(m_settings.GameName));
            GameNameField.OnValueChanged(s => m_settings.GameName = s);
            var map = new Column();
            map.Add(new Label(new LocStrFormatted("Map seed")), SeedField = new TextField().Text("0"));
            SeedField.OnValueChanged(s => { if (int.TryParse(s, out int seed)) m_settings.Seed = seed; });
            var difficulty = new Column();
            difficulty.Add(new Label(new LocStrFormatted("Default difficulty")));
            var mods = new Column();
            foreach (var mod in main.LoadedMods) mods.Add(new Label(new LocStrFormatted(mod.Manifest.Id)));
            m_tabContainer.AddTab(new LocStrFormatted("Game"), game, null, null, true);
            m_tabContainer.AddTab(new LocStrFormatted("Map"), map);
            m_tabContainer.AddTab(new LocStrFormatted("Difficulty"), difficulty);
            m_tabContainer.AddTab(new LocStrFormatted("Mods"), mods);
            Body.Add(m_tabContainer);
            Body.Add(LaunchButton = new ButtonText(Button.General, new LocStrFormatted("Launch"), () => onLaunch()));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void onLaunch()
        {
            CloseNoFade();
            m_main.StartNewGame(m_settings);
        }
    }
}
