// Plays the host: BepInEx loads the plug-in, Valheim wakes its database and world, and a player crafts Dyrnwyn.
using System;
using System.Collections.Generic;
using System.Linq;
using AltDyrnwyn;
using UnityEngine;

/// <summary>
/// Runs the mod the way the host would: the plug-in component first, then an ObjectDB filled from
/// Content, then a ZNetScene, before every recipe is printed with its requirements. A player
/// holding 40 FlametalNew and 1 MoltenCore then checks the database's last recipe before and after
/// the sword's shared name becomes a known material. The player crafts with each recipe and
/// upgrades the second sword with the first recipe, and each sword's quality and custom data are
/// printed.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        // AddComponent calls Awake at once, so the plug-in wakes before ObjectDB and ZNetScene do.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        var db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        db.CopyOtherDB(Content.Create());
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        foreach (var recipe in db.m_recipes)
            Console.WriteLine("{0}: {1}", recipe.name, string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.gameObject.name)));

        var player = new Player();
        player.GetInventory().AddItem("FlametalNew", 40, 1, 0, 0, "", new Vector2i(), false);
        player.GetInventory().AddItem("MoltenCore", 1, 1, 0, 0, "", new Vector2i(), false);
        var vanilla = db.m_recipes[0];
        var repeat = db.m_recipes.Last();
        ShowRecipes("Before Dyrnwyn is known", player, repeat);
        var first = Craft(player, vanilla, null);
        // Known materials hold the shared name, here "Dyrnwyn", not the prefab name SwordDyrnwyn.
        player.m_knownMaterial.Add(first.m_shared.m_name);
        ShowRecipes("After the first Dyrnwyn", player, repeat);
        var second = Craft(player, repeat, null);
        // Upgrading removes the second sword and adds one of quality 1 + 1 = 2.
        var upgraded = Craft(player, vanilla, second);
        foreach (var sword in new[] { first, second, upgraded })
            Console.WriteLine("Dyrnwyn quality {0}, custom data: {1}", sword.m_quality,
                sword.m_customData.Count == 0 ? "none" : string.Join(", ", sword.m_customData));
        Console.WriteLine("GetRecipe: first sword {0}, upgraded sword {1}", db.GetRecipe(first).name, db.GetRecipe(upgraded).name);
    }

    private static void ShowRecipes(string when, Player player, Recipe repeat)
    {
        var available = new List<Recipe>();
        player.GetAvailableRecipes(ref available);
        Console.WriteLine("{0}: available {1}; {2} requirements met: {3}", when, string.Join(", ", available.Select(r => r.name)),
            repeat.name, player.HaveRequirements(repeat, false, 1, 1));
    }

    private static ItemDrop.ItemData Craft(Player player, Recipe recipe, ItemDrop.ItemData upgrade)
    {
        new InventoryGui { m_craftRecipe = recipe, m_craftUpgradeItem = upgrade }.DoCrafting(player);
        return player.GetInventory().m_inventory.Last();
    }
}
