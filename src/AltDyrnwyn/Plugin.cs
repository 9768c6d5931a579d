/*
 * Adds a second Dyrnwyn sword recipe to the item database and reshapes the vanilla one. The
 * vanilla recipe loses its flametal, and its red gem becomes a molten core. The repeat recipe
 * costs 40 flametal plus one of that stone. Registration is hooked after ObjectDB Awake and
 * CopyOtherDB and after ZNetScene Awake, and it finds an existing copy by name. Player patches
 * hide and block the repeat recipe until its item's material is known. A thread-static context set
 * around DoCrafting lets the AddItem postfix mark repeat-made swords in custom data, and GetRecipe
 * then maps marked swords back to the repeat recipe.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;

namespace AltDyrnwyn
{
    [BepInPlugin(PluginId, "Alt Dyrnwyn", "0.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginId = "local.altdyrnwyn";
        private const string RepeatName = "Recipe_AltDyrnwyn_Repeat";
        /// <summary>
        /// Custom-data key whose value "1" marks a sword made, or upgraded from one made, by the
        /// repeat recipe.
        /// </summary>
        private const string OriginKey = PluginId + ".repeat";

        private static Plugin instance;
        private static Recipe repeatRecipe;
        /// <summary>
        /// Non-null only between the DoCrafting prefix and its finalizer, and each thread sees its
        /// own value.
        /// </summary>
        [ThreadStatic] private static CraftContext crafting;

        private sealed class CraftContext
        {
            internal Inventory Inventory;
            internal bool Repeat;
        }

        private void Awake()
        {
            instance = this;
            new Harmony(PluginId).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Alt Dyrnwyn loaded.");
        }

        /// <summary>
        /// Throws rather than returning null, so a missing prefab aborts the whole Register attempt
        /// inside its try block.
        /// </summary>
        private static ItemDrop Item(ObjectDB db, string id)
        {
            var go = db.GetItemPrefab(id);
            var item = go == null ? null : go.GetComponent<ItemDrop>();
            if (item == null) throw new InvalidOperationException("Missing item: " + id);
            return item;
        }

        /// <summary>
        /// Copies every public instance field by reflection, so editing the copy leaves the vanilla
        /// requirement untouched. Referenced objects such as the item are shared, not cloned.
        /// </summary>
        private static Piece.Requirement Copy(Piece.Requirement source)
        {
            var clone = new Piece.Requirement();
            foreach (var field in typeof(Piece.Requirement).GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(clone, field.GetValue(source));
            return clone;
        }

        private static void Register(ObjectDB db)
        {
            // Exits silently while the database is not yet populated; a later hook retries.
            if (instance == null || db == null || db.GetItemPrefab("SwordDyrnwyn") == null) return;
            try
            {
                // Three hooks call this, so the name lookup keeps a single repeat recipe and stops
                // the vanilla recipe being stripped twice.
                var existing = db.m_recipes.Find(r => r != null && r.name == RepeatName);
                if (existing != null) { repeatRecipe = existing; return; }

                var sword = Item(db, "SwordDyrnwyn");
                var molten = Item(db, "MoltenCore");
                var flametal = Item(db, "FlametalNew");
                var vanilla = db.m_recipes.Find(r => r != null && r.name == "Recipe_SwordFire" && r.m_item == sword);
                if (vanilla == null) throw new InvalidOperationException("Vanilla Recipe_SwordFire was not found.");

                var first = new List<Piece.Requirement>();
                Piece.Requirement bloodstone = null;
                // Example: vanilla [flametal, red gemstone, X] becomes [molten core with the gem's
                // amounts, X], and that entry is remembered as the stone.
                foreach (var ingredient in vanilla.m_resources)
                {
                    var itemName = ingredient.m_resItem.gameObject.name;
                    if (itemName == "FlametalNew" || itemName == "Flametal") continue;

                    var copy = Copy(ingredient);
                    // Accepting MoltenCore lets an already converted recipe still yield the stone.
                    if (itemName == "GemstoneRed" || itemName == "MoltenCore")
                    {
                        copy.m_resItem = molten;
                        bloodstone = copy;
                    }
                    first.Add(copy);
                }
                if (bloodstone == null) throw new InvalidOperationException("Dyrnwyn's Bloodstone requirement was not found.");

                // Cloning keeps the vanilla recipe's other settings. Its resources are replaced
                // below, so later edits to the vanilla list do not reach it.
                var repeat = UnityEngine.Object.Instantiate(vanilla);
                repeat.name = RepeatName;
                repeat.m_enabled = true;
                repeat.m_amount = 1;
                repeat.m_requireOnlyOneIngredient = false;
                // Only the base amount is forced to 1; the per-level amount comes from the vanilla
                // stone.
                var repeatStone = Copy(bloodstone);
                repeatStone.m_amount = 1;
                repeat.m_resources = new[] { new Piece.Requirement
                {
                    m_resItem = flametal,
                    m_amount = 40,
                    m_amountPerLevel = 0,
                    m_recover = true
                }, repeatStone };

                // Vanilla is rewritten only after every lookup succeeded, so a failed attempt
                // leaves it unchanged.
                vanilla.m_resources = first.ToArray();
                db.m_recipes.Add(repeat);
                repeatRecipe = repeat;
            }
            catch (Exception e)
            {
                instance.Logger.LogError("Dyrnwyn recipes were not registered: " + e);
            }
        }

        private static bool IsRepeat(Recipe recipe)
        {
            return recipe != null && recipe.name == RepeatName;
        }

        /// <summary>
        /// Unlocked once the player knows the material named by the repeat recipe's output item.
        /// </summary>
        private static bool Discovered(Player player)
        {
            return player != null && repeatRecipe != null &&
                player.IsMaterialKnown(repeatRecipe.m_item.m_itemData.m_shared.m_name);
        }

        private static bool FromRepeat(ItemDrop.ItemData item)
        {
            string value;
            return item != null && item.m_customData != null &&
                item.m_customData.TryGetValue(OriginKey, out value) && value == "1";
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DatabaseReady
        {
            /// <summary>
            /// Running last lets other postfixes add their items before the lookup.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DatabaseCopied
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class WorldReady
        {
            /// <summary>
            /// ObjectDB.instance may be null here; Register returns early in that case.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix() { Register(ObjectDB.instance); }
        }

        [HarmonyPatch(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
        private static class UnlockCheck
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Recipe __0, int __2, ref bool __result)
            {
                // The original check runs for other recipes, or for the repeat recipe once it is
                // discovered and the third argument is at most 1. Otherwise the result is forced
                // to false. Example: a discovered player passing 2 is refused.
                if (!IsRepeat(__0) || (Discovered(__instance) && __2 <= 1)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "GetAvailableRecipes")]
        private static class HideLockedRecipe
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref List<Recipe> __0)
            {
                // Locked players never see the repeat recipe in their list.
                if (!Discovered(__instance)) __0.RemoveAll(IsRepeat);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        private static class NoDuplicateUpgrade
        {
            /// <summary>
            /// Skips the list entry pairing the repeat recipe with an existing item, so upgrade
            /// rows come only from other recipes.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Recipe __1, ItemDrop.ItemData __2) { return !IsRepeat(__1) || __2 == null; }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class CraftingOrigin
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __0, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem,
                out CraftContext __state)
            {
                // Saves the outer context and clears it; the finalizer restores it even if
                // crafting throws.
                __state = crafting;
                crafting = null;
                // Returning false skips crafting for an undiscovered repeat recipe or a repeat
                // upgrade attempt.
                if (IsRepeat(___m_craftRecipe) && (!Discovered(__0) || ___m_craftUpgradeItem != null)) return false;
                // New crafts take the flag from the recipe itself. Upgrades inherit the existing
                // sword's mark, so an upgraded repeat sword stays marked.
                if (___m_craftRecipe != null && ___m_craftRecipe.m_item != null &&
                    ___m_craftRecipe.m_item.gameObject.name == "SwordDyrnwyn")
                    crafting = new CraftContext { Inventory = __0.GetInventory(),
                        Repeat = ___m_craftUpgradeItem == null ? IsRepeat(___m_craftRecipe) : FromRepeat(___m_craftUpgradeItem) };
                return true;
            }

            [HarmonyFinalizer]
            private static void Finalizer(CraftContext __state) { crafting = __state; }
        }

        [HarmonyPatch]
        private static class StampCraftedItem
        {
            /// <summary>
            /// Picks the AddItem overload that returns ItemData, takes 8 parameters, and has a
            /// string first; harmony patching fails if none matches.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
                {
                    var parameters = method.GetParameters();
                    if (method.Name == "AddItem" && method.ReturnType == typeof(ItemDrop.ItemData) &&
                        parameters.Length == 8 && parameters[0].ParameterType == typeof(string))
                        return method;
                }
                throw new MissingMethodException("Inventory.AddItem(string, ..., Vector2i, bool)");
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, string __0, ItemDrop.ItemData __result)
            {
                // Acts only on the crafting inventory and the Dyrnwyn prefab name, so other
                // additions during the craft are ignored.
                if (crafting == null || crafting.Inventory != __instance || __0 != "SwordDyrnwyn" || __result == null) return;
                // Removal clears any mark carried over onto a sword crafted through the vanilla
                // recipe.
                if (crafting.Repeat) __result.m_customData[OriginKey] = "1";
                else __result.m_customData.Remove(OriginKey);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "GetRecipe")]
        private static class MatchRefundRecipe
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __0, ref Recipe __result)
            {
                // Refund and upgrade lookups for a marked sword get the repeat recipe, so they use
                // its resources.
                if (repeatRecipe != null && FromRepeat(__0) && __0.m_shared.m_name == repeatRecipe.m_item.m_itemData.m_shared.m_name)
                    __result = repeatRecipe;
            }
        }
    }
}
