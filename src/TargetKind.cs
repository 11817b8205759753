/*
 * Names the three kinds of outfit that a TintTarget wraps. The kind decides where a colour is kept
 * (a player's own record, or the ZDO of a stand or a companion), how the picker's title and
 * COLORING line read, and, through ToString, how the target is named in the log.
 */
namespace ValheimArmorColors;

/// <summary>Whose outfit a <see cref="TintTarget"/> colours.</summary>
internal enum TargetKind
{
    /// <summary>The local player; colours live in the config, the inventory items and the RPC.</summary>
    Player,
    /// <summary>An armour stand; colours live on its ZDO, and a ward can refuse changes.</summary>
    Stand,
    /// <summary>A companion listed in CompanionPrefabs; colours live on its ZDO.</summary>
    Companion,
}
