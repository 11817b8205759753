/*
 * The host's part of the start: loads ArmorColorsPlugin as the mod loader does, on a GameObject of
 * its own, then builds a small scene as the game would, from the stand-ins in stubs/: armour
 * prefabs in ObjectDB, the local player wearing a chest, legs and a cape, an armour stand, a
 * companion and another client's player. Its methods change the scene as a user playing would:
 * what is aimed at, what is worn, a ward over the stand, and colours sent by the other client.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimArmorColors;

namespace ArmorColors.Example
{
    /// <summary>The plug-in, loaded, and the scene around it.</summary>
    public sealed class Scene
    {
        /// <summary>The armour prefabs, and the slot each is worn in.</summary>
        public static readonly Dictionary<string, string> Items = new Dictionary<string, string>
        {
            ["HelmetBronze"] = "helmet",
            ["ArmorIronChest"] = "chest",
            ["ArmorLeatherChest"] = "chest",
            ["ArmorIronLegs"] = "legs",
            ["CapeDeerHide"] = "cape",
        };

        public static readonly int ColorId = Shader.PropertyToID("_Color");
        public static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        public static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");

        public readonly ArmorColorsPlugin Plugin;
        public readonly Player Me;
        public readonly Player Other;
        public readonly ArmorStand Stand;
        public readonly Character Companion;
        private readonly ObjectDB _db;
        private PrivateArea _ward;

        public Scene(string playerName)
        {
            // The loader's part: the plug-in first, so that its patch sees every player's Awake.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ArmorColorsPlugin>();

            _db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            foreach (string item in Items.Keys) _db.m_items.Add(Prefab(item));
            Localization.instance.AddWord("piece_armorstand", "Armor stand");
            Localization.instance.AddWord("piece_noaccess", "You have no access here.");

            Me = NewPlayer(playerName, new Vector3(0f, 0f, 0f));
            Player.m_localPlayer = Me;
            var body = new GameObject("Body");
            body.transform.SetParent(Me.transform);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.materials = new[] { NewMaterial("Custom/Player", ChestTexId, "PlayerBody") };
            Me.GetComponent<VisEquipment>().m_bodyModel = skin;
            foreach (string item in new[] { "ArmorIronChest", "ArmorIronLegs", "CapeDeerHide" }) Wear(item);

            var stand = new GameObject("ArmorStand(Clone)");
            stand.transform.position = new Vector3(0f, 0f, 4f);
            stand.AddComponent<ZNetView>();
            Stand = stand.AddComponent<ArmorStand>();
            Stand.m_name = "$piece_armorstand";
            var pose = new GameObject("Pose");
            pose.transform.SetParent(stand.transform);
            pose.transform.position = stand.transform.position;
            Stand.m_visEquipment = pose.AddComponent<VisEquipment>();
            Stand.m_visEquipment.m_isArmorStand = true;
            Stand.m_visEquipment.Wear("helmet", "HelmetBronze");
            Stand.m_visEquipment.Wear("legs", "ArmorIronLegs");

            var companion = new GameObject("HC_Companion(Clone)");
            companion.transform.position = new Vector3(3f, 0f, 0f);
            companion.AddComponent<ZNetView>().GetZDO().Set("HC_Name", "Sigrid");
            Companion = companion.AddComponent<Character>();
            companion.AddComponent<VisEquipment>().Wear("chest", "ArmorLeatherChest");

            Other = NewPlayer("Harald", new Vector3(8f, 0f, 0f));
        }

        public string ConfigPath => Plugin.Config.ConfigFilePath;

        /// <summary>Puts on an item of yours: worn, and equipped in your inventory.</summary>
        public void Wear(string item)
        {
            string slot = Items[item];
            Me.GetComponent<VisEquipment>().Wear(slot, item);
            Equip(slot, item);
        }

        public void Unwear(string slot)
        {
            Me.GetComponent<VisEquipment>().Wear(slot, null);
            Equip(slot, null);
        }

        /// <summary>What a settings manager does in the game: changes the CompanionPrefabs entry.</summary>
        public void CompanionPrefabs(string names) => Plugin.Config.Bind("General", "CompanionPrefabs", "", "").Value = names;

        /// <summary>Puts the crosshair on the stand, the companion or nothing.</summary>
        public void Aim(string what)
        {
            Me.m_hovering = what == "stand" ? Stand.gameObject : null;
            Me.m_hoveringCreature = what == "companion" ? Companion : null;
        }

        /// <summary>A ward over the stand that has not given you access, or none.</summary>
        public void Ward(bool on)
        {
            Object.Destroy(_ward);
            _ward = null;
            if (!on) return;
            var stone = new GameObject("guard_stone");
            stone.transform.position = Stand.transform.position;
            _ward = stone.AddComponent<PrivateArea>();
        }

        public void Remove(string what) => Object.Destroy(what == "stand" ? Stand.gameObject : Companion.gameObject);

        /// <summary>The other player's client sends a colour, or "reset", for one of their items.</summary>
        public bool Remote(string item, string color)
        {
            if (color == "reset")
            {
                ItemColorSync.BroadcastReset(Other, item);
                return true;
            }
            if (!ColorUtility.TryParseHtmlString("#" + color, out var parsed)) return false;
            ItemColorSync.BroadcastColor(Other, item, parsed);
            return true;
        }

        /// <summary>Marks the item equipped in your inventory, and any other of its slot not.</summary>
        private void Equip(string slot, string item)
        {
            var items = Me.GetInventory().GetAllItems();
            if (item != null && !items.Exists(i => i.m_dropPrefab.name == item))
                items.Add(new ItemDrop.ItemData { m_dropPrefab = _db.m_items.Find(p => p.name == item) });
            foreach (var owned in items)
                if (Items[owned.m_dropPrefab.name] == slot) owned.m_equipped = owned.m_dropPrefab.name == item;
        }

        private static Player NewPlayer(string name, Vector3 position)
        {
            var go = new GameObject("Player(Clone)");
            go.transform.position = position;
            // The net view comes first: the plug-in's patch on Player.Awake looks for it.
            go.AddComponent<ZNetView>();
            var player = go.AddComponent<Player>();
            player.m_playerName = name;
            go.AddComponent<VisEquipment>();
            return player;
        }

        /// <summary>An item prefab: one renderer on the Custom/Creature shader.</summary>
        private static GameObject Prefab(string item)
        {
            var prefab = new GameObject(item);
            var material = NewMaterial("Custom/Creature", MainTexId, item);
            material.SetColor(ColorId, new Color(0.9f, 0.9f, 0.9f));
            prefab.AddComponent<MeshRenderer>().materials = new[] { material };
            return prefab;
        }

        /// <summary>A material with a small grey texture, lighter towards its top right.</summary>
        private static Material NewMaterial(string shader, int textureId, string name)
        {
            var texture = new Texture2D(4, 4) { name = name + "_tex" };
            var pixels = new Color32[16];
            for (int i = 0; i < 16; i++)
            {
                byte grey = (byte)(128 + 8 * (i % 4 + i / 4));
                pixels[i] = new Color32(grey, grey, grey, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            var material = new Material(Shader.Find(shader)) { name = name };
            material.SetTexture(textureId, texture);
            return material;
        }
    }
}
