// Stand-in for the Valheim classes that Alt Dyrnwyn reads and patches: the game's names, none of its game logic.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i { }

public static class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack;
        public int m_quality;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(recipe => recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

public class ZNetScene : MonoBehaviour
{
    /// <summary>
    /// Empty here, while Valheim's ZNetScene.Awake sets up its lookup of prefabs by name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();
        var item = new ItemDrop.ItemData { m_stack = stack, m_quality = quality, m_shared = prefab.m_itemData.m_shared };
        m_inventory.Add(item);
        return item;
    }
}

public class Player
{
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() { return m_inventory; }

    public bool IsMaterialKnown(string name) { return m_knownMaterial.Contains(name); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        return recipe.m_resources.All(requirement =>
            m_inventory.m_inventory.Where(item => item.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name)
                .Sum(item => item.m_stack) >=
            (qualityLevel <= 1 ? requirement.m_amount : requirement.m_amountPerLevel * (qualityLevel - 1)) * amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        // Offers every enabled recipe, whereas Valheim's version also checks the player's known
        // recipes and the crafting station.
        available.AddRange(ObjectDB.instance.m_recipes.Where(recipe => recipe.m_enabled));
    }
}

public class InventoryGui
{
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public List<Recipe> m_availableRecipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(recipe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Crafts with no requirement check and takes no resources, unlike Valheim, whose
        // DoCrafting checks the requirements and consumes them.
        var quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        player.GetInventory().m_inventory.Remove(m_craftUpgradeItem);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, 0, "", new Vector2i(), false);
    }
}
