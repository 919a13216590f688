using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.Shipyard;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using UnityEngine;

namespace WorldGenPP.Campaign;

/// <summary>
/// Dedicated dock for trade ships between home 1 and home 2. Same prefab and capacity as the
/// campaign Shipyard2, but player-built via this proto (not in the campaign world layout).
/// Trucks deliver outgoing cargo here for pickup; arriving cargo is offloaded here.
/// </summary>
public sealed class HomeShipyardTradeData : IModData
{
    // Reserved ID for the dedicated trade shipyard. Save-stable.
    public static readonly StaticEntityProto.ID HomeShipyardTradeId = new("WGPP_HomeShipyardTrade");

    public void RegisterData(ProtoRegistrator reg)
    {
        // Any exception is only logged, so a failed registration leaves the game running without
        // this building rather than stopping mod loading.
        try
        {
            ProtosDb db = reg.PrototypesDb;

            // Throws if Shipyard2 is not registered yet, so this must run after the base data; the
            // catch below then skips the building.
            var src = db.GetOrThrow<ShipyardProto>(Ids.Buildings.Shipyard2);
            var gfx = src.Graphics;

            // Toolbar entry must reference an existing ToolbarCategoryProto. The base ShipyardProto
            // bakes IDs.ToolbarCategories.None, which is NOT a registered category in many saves
            // (e.g. Two Homes campaign) and trips ToolbarCategoryProto.GetForIdOrThrow during the
            // entities-load phase -> "Using 'default'" render crash in the build panel.
            // Inside Entities: only Natural / Passages / Buildings exist. Buildings is right here.
            var toolbarEntries = ImmutableArray.Create(new ToolbarEntryData(
                db.GetOrThrow<ToolbarCategoryProto>(Ids.ToolbarCategories.Buildings),
                isHighlighted: false,
                order: null));
            // Prefab, origin and layers come from Shipyard2 so the model matches the copied
            // layout; only the icon path, color and toolbar entries differ.
            var newGfx = new LayoutEntityProto.Gfx(
                gfx.PrefabPath,
                gfx.PrefabOrigin,
                Option<string>.Some("Assets/Unity/Generated/Icons/LayoutEntity/Shipyard2.png"),
                ColorRgba.Empty,
                gfx.HideBlockedPortsIcon,
                gfx.VisualizedLayers,
                toolbarEntries);

            // Build cost is 360 CP and 480 concrete, mapped through the registrator into entity
            // costs.
            EntityCosts cost = Costs.Build
                .CP(360)
                .Concrete(480)
                .MapToEntityCosts(reg);

            // Fleet capacity + interface range + animation = IDENTICAL to vanilla Shipyard2.
            // Only difference: separate proto ID (player-built rather than campaign map-built),
            // adjusted cost, and the new toolbar gfx.
            var proto = new ShipyardProto(
                id: HomeShipyardTradeId,
                strings: Proto.CreateStr(HomeShipyardTradeId,
                    "Home Shipyard Trade",
                    "Dedicated dock for trade ships travelling between Home 1 and Home 2 in a Two Homes campaign. " +
                    "Trucks deliver outgoing cargo here for pickup; arriving cargo is offloaded here for trucks to collect."),
                layout: src.Layout,
                cost: cost,
                canRepair: src.CanRepair,
                requiredPower: new Quantity(30_000),
                interfaceRange: src.InterfaceRange,
                arriveDuration: src.ArriveDuration,
                departDuration: src.DepartDuration,
                dockOffset: src.DockOffset,
                fleetProto: src.FleetProto,
                graphics: newGfx,
                inheritPrefabRotation: false);
            // Adding under a fixed ID keeps saved buildings resolvable; registering the same ID
            // twice fails and lands in the catch.
            reg.PrototypesDb.Add(proto);
        }
        catch (System.Exception ex)
        {
            // Only the message is logged, not the stack trace.
            Debug.Log($"[WG++] HomeShipyardTradeData.RegisterData EXCEPTION: {ex.Message}");
        }
    }
}
