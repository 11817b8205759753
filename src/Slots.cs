/*
 * Declares the fixed list of colourable slots and turns an item hash into a prefab name,
 * remembering each name once ObjectDB can resolve it. Signature joins every slot's name into one
 * string that can be compared with the last one.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>
/// The equipment slots the mod colours, and a cached lookup from item hash to prefab name.
/// </summary>
internal static class Slots
{
    public static string PrefabName(int hash)
    {
        if (hash == 0) return null;
        if (HashNames.TryGetValue(hash, out var name)) return name;

        // Failed lookups are not cached, so a hash seen before ObjectDB is ready is tried again on
        // the next call.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return null;
        return HashNames[hash] = prefab.name;
    }

    /// <summary>What is worn in every slot, as one string that changes whenever the outfit does.</summary>
    public static string Signature(VisEquipment ve)
    {
        var sb = new StringBuilder();
        // Slots are visited in the order of All, each followed by one '|'. A lone worn helmet X
        // gives "X||||||", and an empty outfit gives "||||||".
        foreach (var slot in All)
            sb.Append(slot.ItemName(ve) ?? "").Append('|');
        return sb.ToString();
    }

    /// <summary>
    /// The order here fixes the order in Signature. Only Chest paints the body, and only Helmet is
    /// single-instance.
    /// </summary>
    public static readonly SlotDef[] All =
    {
        new SlotDef("Helmet", "helmet", null, "m_currentHelmetItemHash", "m_helmetItemInstance", true, false),
        new SlotDef("Chest", "chest", null, "m_currentChestItemHash", "m_chestItemInstances", false, true),
        new SlotDef("Legs", "leg", "legs", "m_currentLegItemHash", "m_legItemInstances", false, false),
        new SlotDef("Cape", "shoulder", "cape", "m_currentShoulderItemHash", "m_shoulderItemInstances", false, false),
        new SlotDef("Utility", "utility", null, "m_currentUtilityItemHash", "m_utilityItemInstances", false, false),
        new SlotDef("Trinket", "trinket", null, "m_currentTrinketItemHash", "m_trinketItemInstances", false, false),
    };

    private static readonly Dictionary<int, string> HashNames = new Dictionary<int, string>();
}
