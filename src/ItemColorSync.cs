/*
 * Stores a colour per inventory item as hex text in the item's custom data, and relays colour
 * changes between clients over a string RPC registered on every player's net view. The sender
 * calls BroadcastColor or BroadcastReset with "itemName|hex" or "itemName|RESET". Each receiving
 * copy of that player writes or clears the entry in ArmorColorConfig under the player's name, then
 * has its VisEquipment rebuild. The local player's own copy ignores the message, because the
 * sending side has already stored the colour itself.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>
/// Syncs equipped item colors directly across the server via RPC and stores them in inventory metadata.
/// </summary>
public static class ItemColorSync
{
    private const string CustomDataKey = "ArmorColor";
    private const string RpcName = "ArmorColors_Sync";

    public static bool TryGetItemColor(ItemDrop.ItemData item, out Color color)
    {
        color = Color.white;
        if (item?.m_customData == null) return false;

        // The stored value has no leading '#', so one is added back before parsing.
        if (item.m_customData.TryGetValue(CustomDataKey, out var hex))
        {
            return ColorUtility.TryParseHtmlString("#" + hex, out color);
        }
        return false;
    }

    public static void SetItemColor(ItemDrop.ItemData item, Color color)
    {
        if (item?.m_customData == null) return;
        // The RGBA form keeps alpha, so a stored value is eight hex digits.
        item.m_customData[CustomDataKey] = ColorUtility.ToHtmlStringRGBA(color);
    }

    public static void ClearItemColor(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item.m_customData != null)
            item.m_customData.Remove(CustomDataKey);
    }

    public static void BroadcastColor(Player player, string itemName, Color color)
    {
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;

        // The payload uses '|' as its only separator, and the receiver drops any payload that does
        // not split into exactly two parts.
        nview.InvokeRPC(ZNetView.Everybody, RpcName, $"{itemName}|{ColorUtility.ToHtmlStringRGBA(color)}");
    }

    public static void BroadcastReset(Player player, string itemName)
    {
        var nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;

        nview.InvokeRPC(ZNetView.Everybody, RpcName, $"{itemName}|RESET");
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class PlayerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null) return;

            // This is registered in Awake for every Player instance, so the handler closes over
            // that one player and files colours arriving on its net view under its name.
            nview.Register<string>(RpcName, (sender, payload) =>
            {
                try
                {
                    if (__instance == Player.m_localPlayer) return;

                    string[] parts = payload.Split('|');
                    if (parts.Length != 2) return;

                    string itemName = parts[0];
                    string hexColor = parts[1];
                    string playerName = __instance.GetPlayerName();

                    if (hexColor == "RESET")
                    {
                        ArmorColorConfig.ClearColor(playerName, itemName);
                    }
                    else if (ColorUtility.TryParseHtmlString("#" + hexColor, out var color))
                    {
                        ArmorColorConfig.SetColor(playerName, itemName, color);
                    }

                    var visEquipment = __instance.GetComponent<VisEquipment>();
                    // The method is looked up by reflection with both public and non-public flags.
                    // If it is absent, the null-conditional skips the call, and an exception
                    // thrown inside it lands in the catch below.
                    typeof(VisEquipment).GetMethod("UpdateLodgroup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(visEquipment, null);
                }
                catch (System.Exception e)
                {
                    ArmorColorsPlugin.Log.LogError($"[ItemColorSync] RPC error: {e.Message}");
                }
            });
        }
    }
}
