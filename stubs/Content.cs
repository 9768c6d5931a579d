// The stand-in game's content that Alt Dyrnwyn reads: item prefabs and Dyrnwyn's recipe, in the ObjectDB that the game copies from.
using UnityEngine;

public static class Content
{
    public static ObjectDB Create()
    {
        var db = new ObjectDB();
        var sword = Item(db, "SwordDyrnwyn", "Dyrnwyn");
        var fragment = Item(db, "DyrnwynFragment", "Dyrnwyn fragment");
        var flametal = Item(db, "FlametalNew", "Flametal");
        var bloodstone = Item(db, "GemstoneRed", "Bloodstone");
        Item(db, "MoltenCore", "Molten core");
        db.m_recipes.Add(new Recipe { name = "Recipe_SwordFire", m_item = sword, m_resources = new[]
        {
            new Piece.Requirement { m_resItem = fragment, m_amount = 3 },
            new Piece.Requirement { m_resItem = flametal, m_amount = 20, m_amountPerLevel = 10 },
            new Piece.Requirement { m_resItem = bloodstone, m_amount = 1 }
        } });
        return db;
    }

    private static ItemDrop Item(ObjectDB db, string prefab, string name)
    {
        var item = new GameObject(prefab).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        db.m_items.Add(item.gameObject);
        return item;
    }
}
