/*
 * During mod data registration, adds five world-map mine prototypes: gold ore, iron ore, copper
 * ore, titanium ore and sand. RegisterData resolves two shared inputs once, the world-map mines
 * stats category and the ConstructionParts3 product. It then calls RegisterMine for each mine with
 * that mine's own output quantity and repair cost. RegisterMine first adds a points category that
 * reuses the mine's ID string, then the mine prototype itself. All five calls share one try block,
 * so an exception is logged, mines already added stay registered, and the remaining mines are
 * skipped.
 */
using Mafi;
using Mafi.Base.Ids;
using Mafi.Core;
using Mafi.Core.Economy;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.World.Entities;
using UnityEngine;

namespace WorldGenPP;

/// <summary>
/// Registers the mine prototypes directly via ProtosDb.Add at RegisterData time.
/// </summary>
public class WorldGenMineData : IModData
{
    public static readonly EntityProto.ID GoldMineId      = new EntityProto.ID("WGP_GoldMine");
    public static readonly EntityProto.ID IronMineId      = new EntityProto.ID("WGP_IronMine");
    public static readonly EntityProto.ID CopperMineId    = new EntityProto.ID("WGP_CopperMine");
    public static readonly EntityProto.ID TitaniumMineId  = new EntityProto.ID("WGP_TitaniumMine");
    public static readonly EntityProto.ID SandMineId      = new EntityProto.ID("WGP_SandMine");


    public void RegisterData(ProtoRegistrator registrator)
    {
        try
        {
            ProtosDb db = registrator.PrototypesDb;

            var mapMinesId = new Proto.ID("UpointsStatsCat_WorldMapMines");
            // GetOrThrow throws if the category is absent. The catch below then logs the error
            // before any mine has been registered.
            UpointsStatsCategoryProto statsCat = db.GetOrThrow<UpointsStatsCategoryProto>(mapMinesId);

            ProductProto cpProduct = db.GetOrThrow<ProductProto>((Proto.ID)Mafi.Base.Ids.Products.ConstructionParts3);

            RegisterMine(db, GoldMineId,      "Gold mine",
                Mafi.Base.Ids.Products.GoldOre,     quantity: 12, statsCat, cpProduct, repairCost: 300);
            RegisterMine(db, IronMineId,      "Iron mine",
                Mafi.Base.Ids.Products.IronOre,    quantity: 16, statsCat, cpProduct, repairCost: 200);
            RegisterMine(db, CopperMineId,    "Copper mine",
                Mafi.Base.Ids.Products.CopperOre,  quantity: 14, statsCat, cpProduct, repairCost: 250);
            RegisterMine(db, TitaniumMineId,  "Titanium mine",
                Mafi.Base.Ids.Products.TitaniumOre, quantity: 10, statsCat, cpProduct, repairCost: 400);
            RegisterMine(db, SandMineId,      "Sand quarry",
                Mafi.Base.Ids.Products.Sand, quantity: 20, statsCat, cpProduct, repairCost: 150);
        }
        catch (System.Exception ex)
        {
            Debug.Log($"[WG++] WorldGenMineData.RegisterData EXCEPTION: {ex}");
        }
    }

    private void RegisterMine(
        ProtosDb db,
        EntityProto.ID mineId,
        string         name,
        ProductProto.ID productId,
        int            quantity,
        UpointsStatsCategoryProto statsCat,
        ProductProto   cp3,
        int            repairCost)
    {
        // If an ore product is missing, the exception ends RegisterData's loop of calls at this
        // mine.
        ProductProto product = db.GetOrThrow<ProductProto>((Proto.ID)productId);

        // The category ID reuses the mine's ID string, so the category and the mine prototype
        // share "WGP_..." names under different prototype types.
        var catId = new Proto.ID(mineId.Value);
        var upointsCat = db.Add(
            new UpointsCategoryProto(
                catId,
                product.Graphics.IconPath,
                statsCat,
                hasStaticEffect: false),
            addValidated: false);
        // Worked example: "Gold mine" gives "Gold" and "Sand quarry" gives "Sand", producing "This
        // site mines Gold when assigned with workers."
        string desc = "This site mines " + name.Replace(" mine", "").Replace(" quarry", "") + " when assigned with workers.";
        // The base cost is repairCost units of construction parts, for example 300 for gold.
        EntityCosts entityCosts = new EntityCosts(new AssetValue(cp3.WithQuantity(repairCost)), 8);
        // The cost at a given level is repairCost × level / 2 in integer division. Iron at level 1
        // costs 100, gold at level 3 costs 450, and titanium at the maximum level of 20 costs
        // 4000.
        System.Func<int, EntityCosts> upgradeCostsGetter = (int level) =>
            new EntityCosts(new AssetValue(cp3.WithQuantity(repairCost * level / 2)), 8);
        // The output is the ore product paired with the per-mine quantity, for example 12 for gold
        // or 20 for sand. The product's icon path is used for both graphics entries.
        var proto = new WorldMapMineProto(
            mineId,
            Proto.CreateStr(mineId, name, desc),
            new ProductQuantity(product, quantity.Quantity()),
            20.Seconds(),
            0.3.Upoints(),
            upointsCat,
            entityCosts,
            upgradeCostsGetter,
            maxUpgradeLevel: 20,
            new Quantity?(1000000.Quantity()),
            new WorldMapEntityProto.Gfx(product.Graphics.IconPath, product.Graphics.IconPath),
            personsRequired: 2);
        // The prototype is added unvalidated, the same way as its points category above.
        db.Add(proto, addValidated: false);
    }
}
