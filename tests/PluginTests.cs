using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AltDyrnwyn;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class PluginTests
{
    private const string Vanilla = "Recipe_SwordFire";
    private const string Repeat = "Recipe_AltDyrnwyn_Repeat";
    /// <summary>
    /// Custom-data key that the tests expect on swords made by the repeat recipe, with the value
    /// "1".
    /// </summary>
    private const string OriginKey = "local.altdyrnwyn.repeat";

    static PluginTests() { new GameObject("BepInEx_Manager").AddComponent<Plugin>(); }

    private static ObjectDB Database(Action<ObjectDB> edit = null)
    {
        var content = Content.Create();
        // The edit runs on the source content before the copy, so a fact can start from a database
        // that is missing a recipe or an item.
        edit?.Invoke(content);
        var db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.CopyOtherDB(content);
        return db;
    }

    private static Recipe Find(ObjectDB db, string name) { return db.m_recipes.Find(r => r.name == name); }

    private static string[] Requirements(Recipe recipe)
    {
        return recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.gameObject.name).ToArray();
    }

    private static bool Offered(Player player, Recipe recipe)
    {
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        return available.Contains(recipe);
    }

    private static ItemDrop.ItemData Craft(Player player, Recipe recipe, ItemDrop.ItemData upgrade)
    {
        var before = player.GetInventory().m_inventory.ToList();
        new InventoryGui { m_craftRecipe = recipe, m_craftUpgradeItem = upgrade }.DoCrafting(player);
        return player.GetInventory().m_inventory.Except(before).SingleOrDefault();
    }

    [Fact]
    public void LoadPatchesEveryHookUnderThePluginId()
    {
        // Counts only patches owned by the plug-in id, so patches from anything else do not change
        // the expected 9.
        Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginId)));
    }

    [Fact]
    public void RegisterChangesTheVanillaRecipeAndAddsTheRepeatOnce()
    {
        var db = Database();
        // Content's 20 FlametalNew and 1 GemstoneRed are expected to be gone from the vanilla
        // recipe, with 1 MoltenCore added, before ZNetScene wakes.
        Assert.Equal(new[] { "3 DyrnwynFragment", "1 MoltenCore" }, Requirements(Find(db, Vanilla)));
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        var repeat = Assert.Single(db.m_recipes, r => r.name == Repeat);
        Assert.Equal(new[] { "40 FlametalNew", "1 MoltenCore" }, Requirements(repeat));
        Assert.Equal(1, repeat.m_amount);
    }

    [Fact]
    public void RegisterLeavesAnIncompleteDatabaseAsItWas()
    {
        var console = Console.Out;
        var log = new StringWriter();
        // The stub logger writes to the console, so its output is captured here and restored
        // before any assert can throw.
        Console.SetOut(log);
        var noRecipe = Database(content => content.m_recipes.Clear());
        // Index 0 is SwordDyrnwyn, the first prefab that Content adds.
        var noSword = Database(content => content.m_items.RemoveAt(0));
        Console.SetOut(console);
        Assert.Empty(noRecipe.m_recipes);
        Assert.Equal(3, Assert.Single(noSword.m_recipes).m_resources.Length);
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("Dyrnwyn recipes were not registered"));
    }

    [Fact]
    public void RepeatRecipeIsLockedUntilDyrnwynIsKnown()
    {
        var repeat = Find(Database(), Repeat);
        var player = new Player();
        player.GetInventory().AddItem("FlametalNew", 40, 1, 0, 0, "", new Vector2i(), false);
        player.GetInventory().AddItem("MoltenCore", 1, 1, 0, 0, "", new Vector2i(), false);
        Assert.False(Offered(player, repeat));
        Assert.False(player.HaveRequirements(repeat, false, 1, 1));
        player.m_knownMaterial.Add("Dyrnwyn");
        Assert.True(Offered(player, repeat));
        // At quality 1 the repeat needs its m_amount values, 40 FlametalNew and 1 MoltenCore,
        // which is exactly what the player holds.
        Assert.True(player.HaveRequirements(repeat, false, 1, 1));
        Assert.False(player.HaveRequirements(repeat, false, 2, 1));
    }

    [Fact]
    public void RepeatRecipeIsNotListedAsAnUpgrade()
    {
        var db = Database();
        var gui = new InventoryGui();
        var sword = new ItemDrop.ItemData();
        gui.AddRecipeToList(null, Find(db, Repeat), null, true);
        gui.AddRecipeToList(null, Find(db, Vanilla), sword, true);
        // The same repeat recipe is expected to drop out only when it is offered with an existing
        // sword to upgrade.
        gui.AddRecipeToList(null, Find(db, Repeat), sword, true);
        Assert.Equal(new[] { Repeat, Vanilla }, gui.m_availableRecipes.Select(r => r.name));
    }

    [Fact]
    public void CraftedSwordsRememberTheirRecipe()
    {
        var db = Database();
        var player = new Player();
        // The player holds nothing, yet this craft succeeds because the stub's DoCrafting checks
        // no requirements.
        var vanilla = Craft(player, Find(db, Vanilla), null);
        Assert.Null(Craft(player, Find(db, Repeat), null));
        player.m_knownMaterial.Add("Dyrnwyn");
        var repeat = Craft(player, Find(db, Repeat), null);
        Assert.Null(Craft(player, Find(db, Repeat), vanilla));
        // Quality rises from 1 to 2, and the repeat mark is expected to carry over to the new
        // sword.
        var upgraded = Craft(player, Find(db, Vanilla), repeat);

        Assert.False(vanilla.m_customData.ContainsKey(OriginKey));
        Assert.Equal("1", repeat.m_customData[OriginKey]);
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal("1", upgraded.m_customData[OriginKey]);
    }

    [Fact]
    public void GetRecipeFollowsTheSwordsMark()
    {
        var db = Database();
        // Shares the prefab's shared data as AddItem does, so GetRecipe's name match works without
        // an inventory.
        var sword = new ItemDrop.ItemData { m_shared = db.GetItemPrefab("SwordDyrnwyn").GetComponent<ItemDrop>().m_itemData.m_shared };
        Assert.Equal(Vanilla, db.GetRecipe(sword).name);
        sword.m_customData[OriginKey] = "1";
        Assert.Equal(Repeat, db.GetRecipe(sword).name);
    }
}
