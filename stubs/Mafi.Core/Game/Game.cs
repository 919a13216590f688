// Stand-in for the host game (building a new or loaded game, the save's game state), written from the mod's call sites.
using System;
using System.Collections.Generic;
using CultureInfo = System.Globalization.CultureInfo;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Buildings.Cargo.Ships;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Fleet;
using Mafi.Core.Population;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.SaveGame;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles;
using Mafi.Core.World;
using Mafi.Core.World.Entities;
using Mafi.Serialization;

namespace Mafi.Core.Game
{
    public sealed class LoadGameArgs
    {
        public Stream Stream;
        public string FilePath;
    }

    public static class GameBuilder
    {
        // A new game starts with this shipyard (the player's ship docked at it) and this much of every product.
        public static readonly StaticEntityProto.ID StartingShipyardId = new("Shipyard2");
        public static readonly Quantity StartingStockPerProduct = new(1000);

        public static DependencyResolver BuildNewGame(ProtosDb protosDb, WorldMap map, string gameName)
        {
            var products = new ProductsManager();
            foreach (var product in protosDb.All<ProductProto>()) products.AddStock(product, StartingStockPerProduct);
            var unlocked = new UnlockedProtosDb();
            var resolver = Create(protosDb, map, gameName, new Calendar(), new UpointsManager(), products, unlocked, out var research, out var entities);
            if (protosDb.TryGetProto(StartingShipyardId, out ShipyardProto shipyardProto))
            {
                unlocked.Unlock(shipyardProto);
                var shipyard = entities.Add((Shipyard)shipyardProto.CreateEntity(entities));
                var ship = entities.Add(new BattleShip());
                ship.AssignToNewShipyard(shipyard);
                ship.SetDockedAt(shipyard);
            }
            else Log.Warning("New game: no shipyard proto '" + StartingShipyardId + "', starting without a shipyard.");
            return resolver;
        }

        // Reads the save through loadArgs.Stream (never the file path) and rebuilds the game with the caller's protos.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DependencyResolver BuildLoadedGameTimeSliced(LoadGameArgs loadArgs, ref ProtosDb reuseProtosDb)
        {
            if (reuseProtosDb == null) throw new ArgumentNullException(nameof(reuseProtosDb));
            SaveHeader header;
            byte[] body;
            using (var stream = loadArgs.Stream)
            {
                var check = SaveLoadFileUtils.TryRead(stream, true, out header, out body);
                if (check != SaveChecksumValidationResults.Passed) throw new InvalidDataException("Save '" + loadArgs.FilePath + "' is not readable: " + check + ".");
            }
            return GameState.Load(header.GameName, Encoding.UTF8.GetString(body), reuseProtosDb);
        }

        internal static DependencyResolver Create(ProtosDb protosDb, WorldMap map, string gameName, Calendar calendar, UpointsManager upoints,
            ProductsManager products, UnlockedProtosDb unlocked, out ResearchManager research, out EntitiesManager entities)
        {
            var resolver = new DependencyResolver();
            var vehicles = new VehicleBuffersRegistry();
            var fileSystem = new FileSystemHelper();
            research = new ResearchManager(protosDb.All<TechnologyProto>().Select(t => new ResearchNode(t)));
            entities = new EntitiesManager(unlocked, vehicles);
            foreach (object service in new object[] { protosDb, map, new WorldMapManager(map), calendar, upoints, research, products, unlocked, vehicles,
                entities, new SimLoop(calendar, entities, vehicles, products), fileSystem, new SaveManager(gameName, fileSystem, resolver) })
                resolver.RegisterInstance(service);
            return resolver;
        }
    }

    // The save body: one line per record, tab-separated escaped fields.
    internal static class GameState
    {
        static string esc(object o) => Uri.EscapeDataString(Convert.ToString(o, CultureInfo.InvariantCulture) ?? "");
        static string pid(Proto p) => p?.Id.Value ?? "";
        static int eid(object e) => (e as IEntity)?.Id.Value ?? 0;
        static string blob(object o)
        {
            var m = o.GetType().GetMethod("Serialize", BindingFlags.Public | BindingFlags.Static, new[] { o.GetType(), typeof(BlobWriter) });
            if (m == null) return null;
            var ms = new MemoryStream();
            var w = new BlobWriter(ms);
            m.Invoke(null, new[] { o, w });
            w.Flush();
            return Convert.ToBase64String(ms.ToArray());
        }
        static object unblob(string type, string data)
        {
            var m = Type.GetType(type)?.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static, new[] { typeof(BlobReader) });
            if (m == null) { Log.Warning("Save: cannot read a '" + type + "', skipped."); return null; }
            var r = new BlobReader(new MemoryStream(Convert.FromBase64String(data)));
            var o = m.Invoke(null, new object[] { r });
            r.FinishLoading();
            return o;
        }

        public static string Write(DependencyResolver r)
        {
            var sb = new StringBuilder();
            void L(params object[] fields) => sb.Append(string.Join('\t', fields.Select(esc))).Append('\n');
            var cal = r.Resolve<Calendar>();
            L("cal", cal.CurrentDate.TotalTicks, cal.RealTime.Ticks, cal.TicksTillNextDay);
            L("up", r.Resolve<UpointsManager>().Quantity.Value);
            var research = r.Resolve<ResearchManager>();
            foreach (var n in research.ResearchedNodes) L("res", n.Proto.Id.Value);
            foreach (var n in research.CurrentResearch.HasValue ? research.ResearchQueue.Prepend(research.CurrentResearch.Value) : research.ResearchQueue)
                L("resq", n.Proto.Id.Value);
            foreach (var s in r.Resolve<ProductsManager>().ProductStats)
                if (s.StoredAvailableQuantity.IsPositive) L("stock", s.Product.Id.Value, s.StoredAvailableQuantity.Value);
            foreach (var p in r.Resolve<UnlockedProtosDb>().UnlockedProtos) L("unl", p.Id.Value);

            var map = r.Resolve<WorldMapManager>().Map;
            var locs = map.Locations.ToList();
            L("map", map.Size.X, map.Size.Y, locs.IndexOf(map.HomeLocation));
            for (int i = 0; i < locs.Count; i++)
            {
                var l = locs[i];
                L("loc", l.Name, l.Position.X, l.Position.Y, l.IsExplored, pid(l.EntityProto.ValueOrNull), pid(l.Graphics.ValueOrNull));
                if (l.Loot.HasValue)
                {
                    var loot = l.Loot.Value;
                    L(new object[] { "loot", i, loot.IsTreasure, loot.Products.Products.Length }
                        .Concat(loot.Products.Products.SelectMany(pq => new object[] { pq.Product.Id.Value, pq.Quantity.Value }))
                        .Concat(loot.ProtosToUnlock.Select(pid)).ToArray());
                }
                if (!l.Enemy.HasValue) continue;
                L("enemy", i, l.Enemy.Value.Name, l.Enemy.Value.IsPlayerFleet);
                foreach (var f in l.Enemy.Value.Entities)
                    L(new object[] { "fleet", i, pid(f.Hull), pid(f.Engine), pid(f.Bridge), f.Weapons.Length }
                        .Concat(f.Weapons.Select(pid)).Concat(f.Armor.Select(pid)).ToArray());
            }
            foreach (var c in map.Connections) L("con", locs.IndexOf(c.Location1), locs.IndexOf(c.Location2));

            var all = r.Resolve<EntitiesManager>().GetAllEntitiesOfType<Entity>();
            foreach (var e in all)
                L("ent", e.Id.Value, e is StaticEntity ? "static" : e.GetType().Name, pid((e as StaticEntity)?.Prototype));
            foreach (var e in all)
            {
                if (e is Shipyard sy) foreach (var b in sy.Cargo) if (b.Quantity.IsPositive) L("cargo", sy.Id.Value, b.Product.Id.Value, b.Quantity.Value);
                if (e is CargoDepot d) L(new object[] { "depot", d.Id.Value, d.IsLogisticsInputDisabled }.Concat(d.Modules.Select(m => (object)eid(m.ValueOrNull))).ToArray());
                if (e is BattleShip s) L("ship", s.Id.Value, s.State, eid(s.AssignedDock.ValueOrNull), eid(s.DockedAt.ValueOrNull), eid(s.NavigationTarget.ValueOrNull), s.TicksToArrival);
                if (e is CargoShipV2 cs) L("cship", cs.Id.Value, eid(cs.AssignedDepot.ValueOrNull));
            }
            // Truck registrations of shipyard cargo; the priority provider is written by its own static Serialize.
            foreach (var v in r.Resolve<VehicleBuffersRegistry>().InputBuffers)
                if (v.Entity is Shipyard vs && blob(v.PriorityProvider) is { } b)
                    L("vbuf", vs.Id.Value, v.Buffer.Product.Id.Value, v.PriorityProvider.GetType().AssemblyQualifiedName, b, v.LockBuffer, v.ExtractFromBuffer, v.MovableFarAway, v.IsInventory);
            return sb.ToString();
        }

        public static DependencyResolver Load(string gameName, string text, ProtosDb db)
        {
            var rows = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('\t').Select(Uri.UnescapeDataString).ToArray()).ToLookup(f => f[0]);
            int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);
            T P<T>(string id) where T : class
            {
                if (id == "") return null;
                if (db.TryGetProto(new Proto.ID(id), out T proto)) return proto;
                Log.Warning("Save: no " + typeof(T).Name + " '" + id + "' in the protos, skipped.");
                return null;
            }
            ImmutableArray<T> Ps<T>(IEnumerable<string> ids) where T : class => ids.Select(P<T>).Where(p => p != null).ToImmutableArray();

            var map = new WorldMap();
            var m = rows["map"].First();
            map.Size = new Vector2i(I(m[1]), I(m[2]));
            var locs = new List<WorldMapLocation>();
            foreach (var f in rows["loc"])
            {
                var l = new WorldMapLocation(f[1], new Vector2i(I(f[2]), I(f[3])));
                map.AddLocation(l, bool.Parse(f[4]));
                l.EntityProto = Option.Create(P<WorldMapEntityProto>(f[5]));
                var gfx = P<WorldMapLocationGfxProto>(f[6]);
                if (gfx != null) l.SetGraphics(gfx);
                locs.Add(l);
            }
            if (I(m[3]) >= 0) map.SetHomeLocation(locs[I(m[3])]);
            foreach (var f in rows["loot"])
            {
                int n = I(f[3]);
                var products = Enumerable.Range(0, n).Select(k => (p: P<ProductProto>(f[4 + 2 * k]), q: I(f[5 + 2 * k])))
                    .Where(x => x.p != null).Select(x => x.p.WithQuantity(x.q)).ToArray();
                locs[I(f[1])].Loot = new WorldMapLoot(new AssetValue(products), Ps<TechnologyProto>(f.Skip(4 + 2 * n)), bool.Parse(f[2]));
            }
            foreach (var f in rows["enemy"]) locs[I(f[1])].Enemy = new BattleFleet(f[2], bool.Parse(f[3]));
            foreach (var f in rows["fleet"])
            {
                int n = I(f[5]);
                locs[I(f[1])].Enemy.Value.AddEntity(new FleetEntity(P<FleetEntityHullProto>(f[2]), Ps<FleetWeaponProto>(f.Skip(6).Take(n)),
                    Ps<FleetEntityPartProto>(f.Skip(6 + n)), P<FleetEnginePartProto>(f[3]), P<FleetBridgePartProto>(f[4])));
            }
            foreach (var f in rows["con"]) map.AddConnection(locs[I(f[1])], locs[I(f[2])]);

            var c = rows["cal"].First();
            var calendar = new Calendar();
            calendar.RestoreStateForRecoverySave(new GameDate(I(c[1])), new Duration(I(c[2])), I(c[3]));
            var stock = new ProductsManager();
            foreach (var f in rows["stock"]) if (P<ProductProto>(f[1]) is { } p) stock.AddStock(p, new Quantity(I(f[2])));
            var unlocked = new UnlockedProtosDb();
            foreach (var f in rows["unl"]) if (P<Proto>(f[1]) is { } p) unlocked.Unlock(p);
            var resolver = GameBuilder.Create(db, map, gameName, calendar, new UpointsManager(new Quantity(I(rows["up"].First()[1]))), stock, unlocked,
                out var research, out var em);
            foreach (var f in rows["res"]) research.TryGetNode(new Proto.ID(f[1])).ValueOrNull?.SAVE_setResearched();
            foreach (var f in rows["resq"]) if (research.TryGetNode(new Proto.ID(f[1])).ValueOrNull is { } node) research.Enqueue(node);

            foreach (var f in rows["ent"])
            {
                Entity e = f[2] switch
                {
                    "static" => P<StaticEntityProto>(f[3])?.CreateEntity(em),
                    nameof(BattleShip) => new BattleShip(),
                    nameof(CargoShipV2) => new CargoShipV2(default),
                    _ => null,
                };
                if (e != null) em.Add(e, I(f[1]));
            }
            Entity E(string id) => em.TryGetEntity(new EntityId(I(id))).ValueOrNull as Entity;
            foreach (var f in rows["cargo"]) if (E(f[1]) is Shipyard sy && P<ProductProto>(f[2]) is { } p) sy.StoreProduct(p.WithQuantity(I(f[3])));
            foreach (var f in rows["depot"])
                if (E(f[1]) is CargoDepot d)
                {
                    d.IsLogisticsInputDisabled = bool.Parse(f[2]);
                    for (int k = 3; k < f.Length && k - 3 < d.Modules.Length; k++) d.Modules[k - 3] = Option.Create(E(f[k]) as IStaticEntity);
                }
            foreach (var f in rows["vbuf"])
                if (E(f[1]) is Shipyard vs && P<ProductProto>(f[2]) is { } p && unblob(f[3], f[4]) is IInputBufferPriorityProvider pp)
                    resolver.Resolve<VehicleBuffersRegistry>().TryRegisterInputBuffer(vs, vs.CargoBufferFor(p), pp, bool.Parse(f[5]), bool.Parse(f[6]), bool.Parse(f[7]), bool.Parse(f[8]));
            foreach (var f in rows["ship"])
                if (E(f[1]) is BattleShip s)
                    s.Restore(Enum.Parse<ShipState>(f[2]), Option.Create(E(f[3]) as Shipyard), Option.Create(E(f[4]) as IDockEntity),
                        Option.Create(E(f[5]) as IDockEntity), I(f[6]));
            foreach (var f in rows["cship"]) if (E(f[1]) is CargoShipV2 cs) cs.AssignedDepot = Option.Create(E(f[2]) as CargoDepot);
            return resolver;
        }
    }
}
