/*
 * Wraps one outfit that can be coloured (a player, an armour stand or a companion) behind a single
 * set of methods that read, set and clear a slot's tint and give a display label. The factory
 * methods find the VisEquipment and ZNetView for each kind, and return null when either is missing
 * or the net view is not valid. IsValid must still be checked later, because those objects can be
 * destroyed after the target is built. SetTint and ClearTint return null on success or a message
 * to show otherwise. For a player they write to three places: the per-player config, the matching
 * inventory item, and an RPC broadcast.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>
/// Something whose worn armour can be tinted piece by piece: a player, an armour stand,
/// or a companion.
/// </summary>
/// <remarks>
/// A player's colours live in the player's own record and on the inventory items; a stand's
/// or companion's colours live on its own ZDO.
/// </remarks>
internal sealed class TintTarget
{
    public readonly TargetKind Kind;
    public readonly VisEquipment Vis;
    public readonly Player Player;
    public readonly ZNetView View;

    private TintTarget(TargetKind kind, VisEquipment vis, Player player, ZNetView view)
    {
        Kind = kind; Vis = vis; Player = player; View = view;
    }

    public bool IsValid =>
        Vis && (Kind == TargetKind.Player ? Player != null && Player : View != null && View && View.IsValid());

    public static TintTarget ForPlayer(Player player)
    {
        // The two tests catch both a true null and a destroyed Unity object.
        if (player == null || !player) return null;
        var ve = player.GetComponent<VisEquipment>();
        return ve ? new TintTarget(TargetKind.Player, ve, player, null) : null;
    }

    public static TintTarget ForStand(ArmorStand stand)
    {
        if (stand == null || !stand) return null;
        // Prefers the stand's assigned VisEquipment, and otherwise takes the first one found in
        // its children.
        var ve = stand.m_visEquipment ? stand.m_visEquipment : stand.GetComponentInChildren<VisEquipment>();
        if (!ve) return null;
        // The net view is looked up in this order: the override, then the stand's own, then a
        // parent's.
        var view = stand.m_netViewOverride ? stand.m_netViewOverride : stand.GetComponent<ZNetView>();
        if (!view) view = stand.GetComponentInParent<ZNetView>();
        return view && view.IsValid() ? new TintTarget(TargetKind.Stand, ve, null, view) : null;
    }

    // VisEquipment's own net view, read by reflection where the field exists.
    private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView = VisViewField();

    private static AccessTools.FieldRef<VisEquipment, ZNetView> VisViewField()
    {
        try
        {
            // Returns null when the field does not exist or cannot be bound, and ForVis then falls
            // back to a parent lookup.
            return AccessTools.Field(typeof(VisEquipment), "m_nview") != null
                ? AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview") : null;
        }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// A stand or companion target reached through its VisEquipment. Players are not
    /// matched here; companions are matched by prefab name.
    /// </summary>
    public static TintTarget ForVis(VisEquipment ve)
    {
        if (ve == null || !ve) return null;
        // A player's visual is not one of these.
        if (ve.GetComponent<Player>()) return null;

        var stand = ve.GetComponentInParent<ArmorStand>();
        // When an ArmorStand sits above, ForStand decides the result, even if it returns null.
        if (stand != null) return ForStand(stand);

        // An armour-stand visual without an ArmorStand above it.
        if (ve.m_isArmorStand)
        {
            // When the reflected field exists, its value is used as it is, with no parent
            // fallback.
            var view = VisView != null ? VisView(ve) : ve.GetComponentInParent<ZNetView>();
            return view != null && view && view.IsValid()
                ? new TintTarget(TargetKind.Stand, ve, null, view) : null;
        }

        if (IsCompanion(ve.gameObject))
        {
            // A companion's net view must be on the same object as its VisEquipment.
            var view = ve.GetComponent<ZNetView>();
            return view && view.IsValid() ? new TintTarget(TargetKind.Companion, ve, null, view) : null;
        }
        return null;
    }

    /// <summary>What is aimed at right now: a hovered stand's visual, or a hovered companion.</summary>
    public static TintTarget Pointed(Player player)
    {
        if (player == null || !player) return null;

        var hover = player.GetHoverObject();
        if (hover)
        {
            // ForStand and ForVis return null for a null argument, so a hover object with neither
            // component falls through to the creature check.
            var stand = TintTarget.ForStand(hover.GetComponentInParent<ArmorStand>());
            if (stand != null) return stand;
            var fromVis = TintTarget.ForVis(hover.GetComponentInParent<VisEquipment>());
            if (fromVis != null) return fromVis;
        }

        var creature = player.GetHoverCreature();
        // A creature more than 20 units from the player is never targeted, nor is one that has no
        // VisEquipment or matches no stand or companion.
        return creature && Vector3.Distance(creature.transform.position, player.transform.position) <= ArmorColorConfig.PointRange
            ? TintTarget.ForVis(creature.GetComponent<VisEquipment>()) : null;
    }

    /// <summary>
    /// Whether the object's prefab name is one of the configured companion prefabs.
    /// </summary>
    public static bool IsCompanion(GameObject go)
        => go && ArmorColorConfig.IsCompanionPrefab(Utils.GetPrefabName(go));

    public string Label
    {
        get
        {
            try
            {
                switch (Kind)
                {
                    case TargetKind.Player:
                    {
                        var name = Player != null ? Player.GetPlayerName() : "";
                        return string.IsNullOrEmpty(name) ? "You" : name;
                    }
                    case TargetKind.Stand:
                    {
                        var stand = Vis.GetComponentInParent<ArmorStand>();
                        var name = stand && !string.IsNullOrEmpty(stand.m_name) && Localization.instance != null
                            ? Localization.instance.Localize(stand.m_name) : "";
                        return string.IsNullOrEmpty(name) ? "Armor Stand" : name;
                    }
                    default:
                    {
                        // A name stored on the ZDO first, else the character's hover name.
                        var zdo = View.GetZDO();
                        var name = zdo.GetString("dhc_name", "");
                        if (name.Length == 0) name = zdo.GetString("HC_Name", "");
                        if (name.Length == 0)
                        {
                            var character = Vis.GetComponent<Character>();
                            if (character) name = character.GetHoverName();
                        }
                        return string.IsNullOrEmpty(name) ? "Companion" : name;
                    }
                }
            }
            catch (System.Exception) { return Kind.ToString(); }
        }
    }

    // -----------------------------------------------------------------
    // Colour lives where the outfit does: a player's own record, or the piece's own ZDO.

    public Color GetTint(SlotDef slot, string itemName)
    {
        // For a player, the inventory item's own colour wins, and the per-player config looked up
        // by player name is the fallback. Color.clear means no tint was found anywhere.
        if (Kind == TargetKind.Player)
        {
            if (Player == null || !Player) return Color.clear;
            var item = FindItem(Player, itemName);
            if (item != null && ItemColorSync.TryGetItemColor(item, out var c)) return c;
            var player = Player.GetPlayerName();
            return string.IsNullOrEmpty(player) ? Color.clear : ArmorColorConfig.GetColor(player, itemName);
        }

        if (View == null || !View || !View.IsValid()) return Color.clear;
        var zdo = View.GetZDO();
        // Stands and companions keep a colour per slot rather than per item, so itemName plays no
        // part here.
        return ZdoColors.TryGet(zdo, slot, out var tint) ? tint : Color.clear;
    }

    public string SetTint(SlotDef slot, string itemName, Color color)
    {
        // Returns null on success, or a message explaining why nothing changed.
        if (!IsValid) return "It is no longer there.";
        if (Kind == TargetKind.Player)
        {
            var player = Player.GetPlayerName();
            if (string.IsNullOrEmpty(player)) return "Your character is not loaded yet.";
            ArmorColorConfig.SetColor(player, itemName, color);

            // Keep the inventory copy in step, or the next refresh paints the old colour
            // over what was just chosen.
            var item = FindItem(Player, itemName);
            if (item != null) ItemColorSync.SetItemColor(item, color);
            // The broadcast is sent even when no matching inventory item was found.
            ItemColorSync.BroadcastColor(Player, itemName, color);
            return null;
        }

        // Refused only ever refuses stands, so companions are not access-checked.
        var refused = Refused();
        if (refused != null) return refused;

        ZdoColors.Set(View, slot, color);
        return null;
    }

    public string ClearTint(SlotDef slot, string itemName)
    {
        if (!IsValid) return "It is no longer there.";
        if (Kind == TargetKind.Player)
        {
            var player = Player.GetPlayerName();
            if (string.IsNullOrEmpty(player)) return "Your character is not loaded yet.";
            ArmorColorConfig.ClearColor(player, itemName);
            var item = FindItem(Player, itemName);
            if (item != null) ItemColorSync.ClearItemColor(item);
            ItemColorSync.BroadcastReset(Player, itemName);
            return null;
        }

        var refused = Refused();
        if (refused != null) return refused;

        ZdoColors.Clear(View, slot);
        return null;
    }

    private string Refused()
    {
        if (Kind != TargetKind.Stand) return null;
        // Access is decided by PrivateArea.CheckAccess at the stand's position. On refusal, the
        // localised no-access text is returned, or "No access" when Localization has no instance.
        if (PrivateArea.CheckAccess(Vis.transform.position, 0f, true, false)) return null;
        return Localization.instance != null ? Localization.instance.Localize("$piece_noaccess") : "No access";
    }

    // -----------------------------------------------------------------
    // Item lookup by prefab name.

    private static ItemDrop.ItemData FindItem(Player player, string itemName)
    {
        var inventory = player.GetInventory();
        if (inventory == null) return null;

        // Equipped first, so the palette edits the piece that is actually worn rather than
        // another one of the same kind in the grid.
        ItemDrop.ItemData first = null;
        foreach (var item in inventory.GetAllItems())
        {
            if (item?.m_dropPrefab == null) continue;
            // Matching is case-insensitive on the drop prefab name, and items without a drop
            // prefab are skipped.
            if (!item.m_dropPrefab.name.Equals(itemName, System.StringComparison.OrdinalIgnoreCase)) continue;
            if (item.m_equipped) return item;
            // Remembers the first unequipped match in inventory order and returns it only if no
            // equipped match turns up; the result is null when nothing matches.
            first ??= item;
        }
        return first;
    }
}
