/*
 * Builds, once, the item definitions the trade panel offers, each pairing a display name with an
 * icon texture from McAssets under item/. Build must run before any of the static fields is read,
 * because they stay null until then; later calls return at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MegabonkSteve;

internal class ItemDef
{
    public string name;
    public Texture2D icon;
}

// The items that villagers sell, with the block game's names and item icons.
internal static class ItemLibrary
{
    public static ItemDef Totem, GoldenApple, Steak, Arrow, Shield, Pearl, HealPotion, StrengthPotion, Elytra, Mace;
    public static List<ItemDef> Swords;
    public static ItemDef[] DiamondArmor, Books;
    private static bool built;

    private static ItemDef Item(string name, string icon) => new() { name = name, icon = McAssets.Tex("item/" + icon) };

    public static void Build()
    {
        if (built) return;
        built = true;
        Totem = Item("Totem of Undying", "totem_of_undying");
        GoldenApple = Item("Golden Apple", "golden_apple");
        Steak = Item("Steak", "cooked_beef");
        Arrow = Item("Arrow", "arrow");
        Shield = Item("Shield", "shield");
        Pearl = Item("Ender Pearl", "ender_pearl");
        // Both potions share the potion icon and differ only by name.
        HealPotion = Item("Potion of Healing", "potion");
        StrengthPotion = Item("Potion of Strength", "potion");
        Elytra = Item("Elytra", "elytra");
        Mace = Item("Mace", "mace");
        Swords = new List<ItemDef>();
        // Each material gives a sword name and icon, for example Iron becomes Iron Sword with
        // item/iron_sword, in order from Wooden to Netherite.
        foreach (var m in new[] { "Wooden", "Stone", "Iron", "Diamond", "Netherite" })
            Swords.Add(Item(m + " Sword", m.ToLowerInvariant() + "_sword"));
        DiamondArmor = Array.ConvertAll(new[] { "Helmet", "Chestplate", "Leggings", "Boots" },
            p => Item("Diamond " + p, "diamond_" + p.ToLowerInvariant()));
        // All eight books share the enchanted_book icon, so the enchantment shows only in the
        // name, as in Enchanted Book (Mending).
        Books = Array.ConvertAll(new[] { "Sharpness", "Protection", "Efficiency", "Unbreaking", "Power", "Fire Aspect", "Looting", "Mending" },
            e => Item("Enchanted Book (" + e + ")", "enchanted_book"));
    }
}
