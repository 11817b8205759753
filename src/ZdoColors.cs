/*
 * Keeps the colours of an armour stand or a companion on its own ZDO, one text value per slot in
 * the "r,g,b,a" form of ArmorColorConfig. A value stored under a slot's legacy key by an older
 * version is still read when the current key holds nothing, and clearing empties both keys, so an
 * old value can't come back.
 */
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>A slot's colour on a networked object's ZDO.</summary>
internal static class ZdoColors
{
    /// <summary>
    /// The colour stored for the slot, under its key or else its legacy key; false, with
    /// Color.clear, when neither holds text.
    /// </summary>
    public static bool TryGet(ZDO zdo, SlotDef slot, out Color color)
    {
        string text = zdo.GetString(slot.ZdoKey, "");
        if (text.Length == 0 && slot.LegacyZdoKey != null) text = zdo.GetString(slot.LegacyZdoKey, "");

        color = text.Length > 0 ? ArmorColorConfig.Parse(text) : Color.clear;
        return text.Length > 0;
    }

    public static void Set(ZNetView view, SlotDef slot, Color color)
        => view.GetZDO().Set(slot.ZdoKey, ArmorColorConfig.Serialize(color));

    /// <summary>Empties the key and the legacy key, since TryGet falls back to the latter.</summary>
    public static void Clear(ZNetView view, SlotDef slot)
    {
        ZDO zdo = view.GetZDO();
        zdo.Set(slot.ZdoKey, "");
        if (slot.LegacyZdoKey != null) zdo.Set(slot.LegacyZdoKey, "");
    }
}
