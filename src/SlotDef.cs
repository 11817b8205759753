/*
 * Binds one equipment slot to VisEquipment's fields by name, once, as cached field references, so
 * later reads of the worn item's hash and its spawned objects are plain delegate calls. A slot is
 * either single-instance or list-based, and only the matching reference is bound. A field that
 * cannot be bound is stored as null, and every read through it then returns nothing for that slot
 * while the other slots are unaffected.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>
/// Everything the mod needs to know about one visual equipment slot - its label, its
/// config/ZDO keys, where its prefab hash and worn-piece instances live on VisEquipment,
/// and whether its paint should ride along on the body.
/// </summary>
/// <remarks>
/// The reflection is deliberately isolated: if the game renames a field, construction
/// logs an error and leaves that one slot uncoloured while the others keep working.
/// </remarks>
internal sealed class SlotDef
{
    public readonly string Label;
    public readonly string Key;
    public readonly string ZdoKey;
    public readonly string LegacyZdoKey;
    public readonly bool PaintsBody;

    private readonly AccessTools.FieldRef<VisEquipment, int> _hash;
    private readonly AccessTools.FieldRef<VisEquipment, GameObject> _single;
    private readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> _many;

    public SlotDef(string label, string key, string legacyKey, string hashField,
        string instanceField, bool single, bool paintsBody = false)
    {
        Label = label;
        Key = key;
        ZdoKey = "ArmorColor_" + key;
        // A legacy key of "legs" becomes "ArmorColor_legs", and a null legacy key stays null
        // rather than becoming "ArmorColor_".
        LegacyZdoKey = legacyKey == null ? null : "ArmorColor_" + legacyKey;
        PaintsBody = paintsBody;

        _hash = Field<int>(hashField);
        // Only one of the two instance references is ever set, and GetInstances tests them in
        // turn.
        if (single) _single = Field<GameObject>(instanceField);
        else _many = Field<List<GameObject>>(instanceField);
    }

    private static AccessTools.FieldRef<VisEquipment, T> Field<T>(string name)
    {
        try
        {
            // Checking for the field first turns a missing name into a logged null instead of an
            // exception from FieldRefAccess.
            if (AccessTools.Field(typeof(VisEquipment), name) == null)
            {
                ArmorColorsPlugin.Log?.LogError($"VisEquipment.{name} was not found in this game version; that slot cannot be coloured.");
                return null;
            }
            return AccessTools.FieldRefAccess<VisEquipment, T>(name);
        }
        catch (System.Exception e)
        {
            ArmorColorsPlugin.Log?.LogError($"VisEquipment.{name} could not be read ({e.Message}); that slot cannot be coloured.");
            return null;
        }
    }

    /// <summary>The prefab name of what is currently worn in this slot, or null.</summary>
    public string ItemName(VisEquipment ve)
    {
        if (_hash == null || !ve) return null;
        // A hash of 0 means nothing is worn, and it yields null through PrefabName.
        return Slots.PrefabName(_hash(ve));
    }

    /// <summary>
    /// The GameObjects currently worn in this slot. One for single-instance slots; possibly
    /// several for the others. Destroyed or missing instances are skipped.
    /// </summary>
    public void GetInstances(VisEquipment ve, List<GameObject> into)
    {
        // Appends to the caller's list without clearing it, so the caller decides whether results
        // from several slots accumulate.
        if (!ve) return;

        if (_single != null)
        {
            var one = _single(ve);
            if (one) into.Add(one);
        }
        else if (_many != null)
        {
            var many = _many(ve);
            if (many == null) return;
            for (int i = 0; i < many.Count; i++) if (many[i]) into.Add(many[i]);
        }
    }
}
