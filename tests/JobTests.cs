/*
 * One test for each job in the jobs list, through the plug-in as ArmorColorsPlugin joins it in the
 * example's scene: frames run by the engine stand-in, input given as a user gives it, and the
 * result read where the user would find it: the window's lines, the config file, the ZDO, the
 * inventory item and the materials.
 */
using System.Collections.Generic;
using System.Linq;
using ArmorColors.Example;
using HarmonyLib;
using UnityEngine;
using ValheimArmorColors;
using Xunit;

namespace ArmorColors.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Three-argument Color leaves alpha at 1, so this matches the parsed colours of entries
        /// stored with alpha 255.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0f, 0f);

        /// <summary>
        /// Load runs inside Started, so the assertions check the state right after the scene is
        /// built, with no frame run yet.
        /// </summary>
        [Fact]
        public void Load_patches_binds_the_setting_attaches_the_parts_and_unpatches_when_destroyed()
        {
            // The using declaration disposes at the end of the test, which resets the engine and
            // restores the console for the next test.
            using var s = new Started();
            var awake = AccessTools.Method(typeof(Player), "Awake");

            // The plug-in's GUID among the patch owners of Player.Awake shows that Load applied
            // its Harmony patches.
            Assert.Contains(ArmorColorsPlugin.PluginGUID, Harmony.GetPatchInfo(awake).Owners);
            // ConfigText strips carriage returns, so the section is matched with bare newlines on
            // any platform.
            Assert.Contains("[General]\nCompanionPrefabs = dhack_companion,HC_Companion\n", s.ConfigText);
            Assert.True(s.Scene.Plugin.GetComponent<ColorPickerUI>());
            Assert.True(s.Scene.Plugin.GetComponent<ArmorTintManager>());
            Assert.Contains("ArmorColors 1.2.0 loaded. Numpad * = color picker;", s.Log);

            Object.Destroy(s.Scene.Plugin.gameObject);
            // With no patches left, GetPatchInfo can return null, so an empty list stands in and
            // DoesNotContain still holds.
            Assert.DoesNotContain(ArmorColorsPlugin.PluginGUID, Harmony.GetPatchInfo(awake)?.Owners ?? (IEnumerable<string>)new string[0]);
        }

        [Fact]
        public void Numpad_star_opens_the_window_on_your_worn_pieces_and_closes_it()
        {
            using var s = new Started();
            // Press gives the key and then runs one frame, so the window's lines are already drawn
            // when read.
            s.Press(KeyCode.KeypadMultiply);

            Assert.Equal("⚔  Ragnar's Armor Colors", s.Window[0]);
            Assert.Equal("COLORING  You: Ragnar  [Me]  [Aimed at]", s.Window[1]);
            // The three piece lines are the ones right after the EQUIPPED ITEMS header; ○ marks a
            // piece with no stored colour, and the later tests see ● after Apply.
            Assert.Equal(new[] { "[○ [Chest]  Armor Iron Chest]", "[○ [Legs]  Armor Iron Legs]", "[○ [Cape]  Cape Deer Hide]" },
                s.Window.SkipWhile(line => line != "EQUIPPED ITEMS").Skip(1).Take(3));

            foreach (string slot in new[] { "chest", "legs", "cape" }) s.Scene.Unwear(slot);
            // Unwear runs no frame, so one frame is needed before the window shows the empty list.
            s.Frames();
            Assert.Contains("  No armor equipped.", s.Window);

            // Emptying both worn slots leaves the stand with nothing, and the window says so
            // instead of listing pieces.
            s.Scene.Stand.m_visEquipment.Wear("helmet", null);
            s.Scene.Stand.m_visEquipment.Wear("legs", null);
            s.Scene.Aim("stand");
            // Click runs two frames, one for the press and one whose Layout carries out the
            // button's action.
            s.Click("Aimed at");
            Assert.Contains("  Nothing on this stand.", s.Window);

            // A second Numpad * closes the window, so no lines are drawn at all.
            s.Press(KeyCode.KeypadMultiply);
            Assert.Empty(s.Window);
        }

        [Fact]
        public void Targets_follow_the_crosshair_me_and_aimed_at_and_fall_back_when_gone()
        {
            using var s = new Started();
            // Aiming before opening makes the window open on the stand rather than on your own
            // pieces.
            s.Scene.Aim("stand");
            s.Press(KeyCode.KeypadMultiply);
            Assert.Equal("⚔  Coloring: Armor stand", s.Window[0]);
            Assert.Equal("COLORING  Armor stand  [Me]  [Aimed at]", s.Window[1]);
            Assert.Contains("[ColorPickerUI] Targeting Stand 'Armor stand' with 2 item(s).", s.Log);

            s.Click("Me");
            Assert.Equal("⚔  Ragnar's Armor Colors", s.Window[0]);
            Assert.Equal("Aim at a companion or armor stand and reopen to color theirs.", s.Window[2]);

            s.Scene.Aim("nothing");
            s.Click("Aimed at");
            Assert.Equal("Nothing to color in your crosshair. Showing your own items.", s.Window[2]);

            s.Scene.Aim("companion");
            s.Click("Aimed at");
            Assert.Equal("⚔  Coloring: Sigrid", s.Window[0]);
            Assert.Equal("COLORING  Companion: Sigrid  [Me]  [Aimed at]", s.Window[1]);

            // Once the companion being colored is removed, a single frame is enough for the window
            // to fall back to the player.
            s.Scene.Remove("companion");
            s.Frames();
            Assert.Equal("⚔  Ragnar's Armor Colors", s.Window[0]);
            Assert.Equal("That is no longer there. Showing your own items.", s.Window[2]);
        }

        [Fact]
        public void The_editor_starts_at_the_stored_colour_and_follows_the_hex_field_and_sliders()
        {
            using var s = new Started();
            // The colour is stored before the window opens, so the editor must take its starting
            // value from the config.
            ArmorColorConfig.SetColor("Ragnar", "ArmorIronLegs", new Color(0f, 0f, 1f));
            s.Press(KeyCode.KeypadMultiply);
            s.Click("Legs");
            // The hex field shows RGBA, so pure blue with full alpha reads 0000FFFF.
            Assert.Contains("HEX  #  0000FFFF", s.Window);

            s.Click("Chest");
            // A piece with no stored colour starts at white in both New and Saved.
            Assert.Contains("New  ■ #FFFFFFFF  Saved  ■ #FFFFFFFF", s.Window);

            // Live at six or eight digits only; Return also takes a short form.
            s.Type("FF0000");
            Assert.Contains("New  ■ #FF0000FF  Saved  ■ #FFFFFFFF", s.Window);
            // Three digits are not applied while typing, so New stays red until Return expands FF0
            // to FFFF00FF, each digit doubled and alpha set to FF.
            s.Type("FF0");
            Assert.Contains("HEX  #  FF0", s.Window);
            Assert.Contains("New  ■ #FF0000FF  Saved  ■ #FFFFFFFF", s.Window);
            s.Press(KeyCode.Return);
            Assert.Contains("New  ■ #FFFF00FF  Saved  ■ #FFFFFFFF", s.Window);
            // Eight digits carry alpha, and lower case is accepted: 00ff0080 gives alpha 0x80.
            s.Type("00ff0080");
            Assert.Contains("New  ■ #00FF0080  Saved  ■ #FFFFFFFF", s.Window);

            // Sliding R to 0.2 gives 0.2 × 255 = 51 = 0x33, so the hex becomes 33FF0080 and the R
            // row shows 0.200 and 051.
            s.Slide("R", 0.2f);
            Assert.Contains("HEX  #  33FF0080", s.Window);
            Assert.Contains("R  0.200  051", s.Window);
        }

        [Fact]
        public void Apply_to_your_piece_stores_it_in_the_config_the_item_and_a_broadcast()
        {
            using var s = new Started();
            // A second view sharing the player's ZDO plays another client, and its handler catches
            // whatever the broadcast sends.
            var copy = new GameObject("Ragnar on another client").AddComponent<ZNetView>();
            copy.Share(s.Scene.Me.GetComponent<ZNetView>().GetZDO());
            string sent = null;
            copy.Register<string>("ArmorColors_Sync", (sender, payload) => sent = payload);

            s.Press(KeyCode.KeypadMultiply);
            s.Click("Chest");
            s.Type("FF0000");
            s.Click("Apply");

            // The config key is the player name and item prefab joined by ::, with the colour as
            // r,g,b,a bytes.
            Assert.Contains("[ItemColors]\nRagnar::ArmorIronChest = 255,0,0,255\n", s.ConfigText);
            var item = s.Scene.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "ArmorIronChest");
            Assert.Equal("FF0000FF", item.m_customData["ArmorColor"]);
            // The broadcast payload is the prefab name and the hex colour, split by |.
            Assert.Equal("ArmorIronChest|FF0000FF", sent);
            // After Apply the piece's marker turns from ○ to ● and Saved matches New.
            Assert.Contains("[● [Chest]  Armor Iron Chest]", s.Window);
            Assert.Contains("New  ■ #FF0000FF  Saved  ■ #FF0000FF", s.Window);
            Assert.Contains("Saved color #FF0000FF for Player 'Ragnar' chest (ArmorIronChest)", s.Log);
        }

        [Fact]
        public void Apply_to_a_stand_or_companion_stores_it_on_its_zdo_and_a_ward_refuses_only_the_stand()
        {
            using var s = new Started();
            s.Scene.Aim("stand");
            s.Press(KeyCode.KeypadMultiply);
            s.Click("Legs");
            s.Type("00FF00");
            s.Click("Apply");
            // A frame runs so the repaint reads the stand's ZDO and tints the worn material.
            s.Frames();
            var standZdo = s.Scene.Stand.GetComponent<ZNetView>().GetZDO();
            // A stand's colour is stored on its ZDO under the slot key leg, not in the config.
            Assert.Equal("0,255,0,255", standZdo.GetString("ArmorColor_leg"));
            Assert.Equal(new Color(0f, 1f, 0f), Started.Worn(s.Scene.Stand, "ArmorIronLegs").GetColor(Scene.ColorId));
            Assert.Contains("[● [Legs]  Armor Iron Legs]", s.Window);

            s.Scene.Ward(true);
            s.Type("0000FF");
            s.Click("Apply");
            Assert.Equal("0,255,0,255", standZdo.GetString("ArmorColor_leg"));
            Assert.Equal("You have no access here.", s.Window[2]);
            Assert.Contains("[MessageHud Center] You have no access here.", s.Log);

            // The ward covers the companion too, but only stands are access-checked.
            s.Scene.Aim("companion");
            s.Click("Aimed at");
            s.Click("Chest");
            s.Type("FFFF00");
            s.Click("Apply");
            s.Frames();
            // The companion's colour is written to its ZDO even though the ward is still up.
            Assert.Equal("255,255,0,255", s.Scene.Companion.GetComponent<ZNetView>().GetZDO().GetString("ArmorColor_chest"));
            Assert.Equal(new Color(1f, 1f, 0f), Started.Worn(s.Scene.Companion, "ArmorLeatherChest").GetColor(Scene.ColorId));
        }

        [Fact]
        public void Reset_removes_the_colour_where_apply_stored_it_and_puts_the_piece_back()
        {
            using var s = new Started();
            var chest = Started.Worn(s.Scene.Me, "ArmorIronChest");
            var body = Started.Worn(s.Scene.Me, "Body");
            // The untinted colour, the main texture and the body's chest texture are kept so the
            // reset can be checked against them.
            var (color, texture, chestTexture) = (chest.GetColor(Scene.ColorId), chest.GetTexture(Scene.MainTexId), body.GetTexture(Scene.ChestTexId));
            s.Press(KeyCode.KeypadMultiply);
            s.Click("Chest");
            s.Type("FF0000");
            s.Click("Apply");
            s.Frames();
            Assert.Equal(Red, chest.GetColor(Scene.ColorId));

            s.Click("Reset to Default");
            s.Frames();
            // Reset writes 0,0,0,0, which Parse reads as Color.clear, instead of removing the
            // config entry.
            Assert.Contains("Ragnar::ArmorIronChest = 0,0,0,0\n", s.ConfigText);
            var item = s.Scene.Me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "ArmorIronChest");
            // The colour is removed from the inventory item's custom data, not blanked.
            Assert.False(item.m_customData.ContainsKey("ArmorColor"));
            Assert.Contains("HEX  #  FFFFFFFF", s.Window);
            Assert.Equal(color, chest.GetColor(Scene.ColorId));
            // Assert.Same shows the very texture objects come back, not copies of them.
            Assert.Same(texture, chest.GetTexture(Scene.MainTexId));
            Assert.Same(chestTexture, body.GetTexture(Scene.ChestTexId));
        }

        [Fact]
        public void Repaint_colours_worn_pieces_and_the_body_reverts_removed_ones_and_drops_unused_copies()
        {
            using var s = new Started();
            var body = Started.Worn(s.Scene.Me, "Body");
            var bodyTexture = body.GetTexture(Scene.ChestTexId);
            // The colour is stored straight into the config, so the repaint alone has to find it
            // without the window.
            ArmorColorConfig.SetColor("Ragnar", "ArmorIronChest", Red);
            // A stand's colour stored by an older version, under the legacy key.
            s.Scene.Stand.GetComponent<ZNetView>().GetZDO().Set("ArmorColor_legs", "0,0,255,255");
            s.Frames();

            var chest = Started.Worn(s.Scene.Me, "ArmorIronChest");
            // The tinted texture is a new copy named with the tinted_ prefix; the source texture
            // is left as it was.
            var copy = (Texture2D)chest.GetTexture(Scene.MainTexId);
            Assert.Equal(Red, chest.GetColor(Scene.ColorId));
            Assert.Equal("tinted_ArmorIronChest_tex", copy.name);
            Assert.Equal(new Color32(255, 0, 0, 255), copy.GetPixels32()[0]);
            // Wearing a coloured chest also tints the body's chest texture with a copy.
            Assert.Equal("tinted_PlayerBody_tex", body.GetTexture(Scene.ChestTexId).name);
            Assert.Equal(new Color(0f, 0f, 1f), Started.Worn(s.Scene.Stand, "ArmorIronLegs").GetColor(Scene.ColorId));
            // The player's own legs have no colour, so they keep their source texture even though
            // the stand's legs are tinted.
            Assert.Equal("ArmorIronLegs_tex", Started.Worn(s.Scene.Me, "ArmorIronLegs").GetTexture(Scene.MainTexId).name);

            s.Scene.Unwear("chest");
            s.Frames();
            // Unwearing the chest puts the body's original texture back on the next frame.
            Assert.Same(bodyTexture, body.GetTexture(Scene.ChestTexId));
            // The copy no longer in use is still alive after 60 × 29 more frames and destroyed
            // within 60 × 2 more; a destroyed UnityEngine.Object tests false.
            s.Frames(60 * 29);
            Assert.True(copy);
            s.Frames(60 * 2);
            Assert.False(copy);
        }

        [Fact]
        public void Another_clients_colour_and_reset_are_stored_under_their_name_and_your_own_is_ignored()
        {
            using var s = new Started();
            // Remote delivers a message as another client would and returns true; the colour is
            // stored under that client's player name.
            Assert.True(s.Scene.Remote("ArmorIronChest", "00FF00"));
            Assert.Contains("Harald::ArmorIronChest = 0,255,0,255\n", s.ConfigText);
            // A reset message is stored as 0,0,0,0 under the same key rather than removing it.
            Assert.True(s.Scene.Remote("ArmorIronChest", "reset"));
            Assert.Contains("Harald::ArmorIronChest = 0,0,0,0\n", s.ConfigText);

            // A broadcast from your own player is not stored when it arrives, so no entry is made
            // under your name.
            ItemColorSync.BroadcastColor(s.Scene.Me, "HelmetBronze", Red);
            Assert.DoesNotContain("Ragnar::HelmetBronze", s.ConfigText);
        }

        [Fact]
        public void The_list_follows_what_is_worn_keeping_the_selection_of_the_same_piece()
        {
            using var s = new Started();
            s.Press(KeyCode.KeypadMultiply);
            s.Click("Chest");

            s.Scene.Unwear("legs");
            s.Frames();
            // Removing another piece drops its line without clearing the chest's selection, and
            // Refresh keeps it too.
            Assert.DoesNotContain(s.Window, line => line.Contains("[Legs]"));
            Assert.Contains("EDITING: ARMOR IRON CHEST", s.Window);
            s.Click("Refresh");
            Assert.Contains("EDITING: ARMOR IRON CHEST", s.Window);

            // A different chest in the same slot counts as a different piece, so the selection is
            // dropped.
            s.Scene.Wear("ArmorLeatherChest");
            s.Frames();
            Assert.Contains("[○ [Chest]  Armor Leather Chest]", s.Window);
            Assert.DoesNotContain(s.Window, line => line.StartsWith("EDITING"));
        }

        [Fact]
        public void Companion_prefabs_are_read_again_on_change_and_colours_come_back_at_the_next_start()
        {
            // Without using, the first start can be disposed partway through and a second one
            // started on the same folder.
            var s = new Started();
            // With the list cut down to one name, aiming at the companion opens your own items, so
            // the change is read at once.
            s.Scene.CompanionPrefabs("dhack_companion");
            s.Scene.Aim("companion");
            s.Press(KeyCode.KeypadMultiply);
            Assert.Equal("⚔  Ragnar's Armor Colors", s.Window[0]);

            ArmorColorConfig.SetColor("Ragnar", "ArmorIronChest", Red);
            s.Dispose();
            // The same folder holds the same config file, so a colour stored before the restart is
            // painted after one frame.
            using var again = new Started("Ragnar", s.Folder);
            again.Frames();
            Assert.Equal(Red, Started.Worn(again.Scene.Me, "ArmorIronChest").GetColor(Scene.ColorId));
            Assert.Contains("CompanionPrefabs = dhack_companion\n", again.ConfigText);
        }
    }
}
