/*
 * The rules that the jobs rest on, one group a test: how ArmorColorConfig reads and writes colours
 * and companion names, how TintPainter recolours, reverts and frees its copies, how ZdoColors
 * treats the legacy key, how far a companion can be aimed at, and the error streak that stops the
 * colouring.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ArmorColors.Example;
using BepInEx.Configuration;
using UnityEngine;
using ValheimArmorColors;
using Xunit;

namespace ArmorColors.Tests
{
    /// <summary>
    /// The group runs one after another with the job tests, since some tests start the full scene
    /// and others reset the engine state themselves.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Config_parses_with_or_without_alpha_clamps_and_reads_back_what_it_writes()
        {
            // Three parts give alpha 1; the bytes 232,190,37 become 232/255, 190/255 and 37/255.
            Assert.Equal(new Color(232f / 255f, 190f / 255f, 37f / 255f, 1f), ArmorColorConfig.Parse("232,190,37"));
            Assert.Equal(new Color(0f, 0f, 0f, 0f), ArmorColorConfig.Parse("0,0,0,0"));
            // Fewer than three parts give Color.clear.
            Assert.Equal(Color.clear, ArmorColorConfig.Parse("12,34"));
            // Text that is no number is a full channel; numbers outside 0-255 are clamped.
            Assert.Equal(new Color(1f, 0f, 1f, 1f), ArmorColorConfig.Parse("x, -5 ,300"));

            // Serialize always writes four parts; 0.5 × 255 = 127.5 comes out as 128.
            Assert.Equal("255,128,0,255", ArmorColorConfig.Serialize(new Color(1f, 0.5f, 0f, 1f)));
            var color = new Color(10f / 255f, 20f / 255f, 30f / 255f, 40f / 255f);
            // A colour on exact 1/255 steps survives the round trip unchanged.
            Assert.Equal(color, ArmorColorConfig.Parse(ArmorColorConfig.Serialize(color)));
        }

        [Fact]
        public void Companion_names_ignore_spaces_empty_entries_and_case()
        {
            var config = new ConfigFile(Path.Combine(Directory.CreateTempSubdirectory().FullName, "c.cfg"), false);
            ArmorColorConfig.Init(config);
            // Binding the same section and key gives the entry Init bound, so setting its Value
            // changes what IsCompanionPrefab reads.
            config.Bind("General", "CompanionPrefabs", "", "").Value = " a_Comp, ,,B ";

            Assert.True(ArmorColorConfig.IsCompanionPrefab("A_comp"));
            Assert.True(ArmorColorConfig.IsCompanionPrefab("b"));
            // Empty entries are dropped, so an empty name never matches.
            Assert.False(ArmorColorConfig.IsCompanionPrefab(""));
            // List entries are trimmed, but the name asked about is not, so a leading space fails.
            Assert.False(ArmorColorConfig.IsCompanionPrefab(" a_Comp"));
        }

        [Fact]
        public void Recolour_keeps_each_pixels_luminance_and_alpha_and_takes_the_tints_hue()
        {
            var source = new Texture2D(2, 1, TextureFormat.RGBA32, false);
            source.SetPixels32(new[] { new Color32(100, 100, 100, 200), new Color32(30, 90, 60, 255) });
            // The tint's channels stand 1 : 3 : 2, which the recoloured pixels must keep.
            var tint = new Color(0.2f, 0.6f, 0.4f);

            var pixels = TintPainter.Recolour(source, tint).GetPixels32();

            foreach (var (before, after) in source.GetPixels32().Zip(pixels))
            {
                // Each pixel's brightness stays within 1 of the source, measured with the weights
                // in Luma.
                Assert.InRange(Luma(after) - Luma(before), -1f, 1f);
                Assert.Equal(before.a, after.a);
                // 0.6 / 0.2 = 3 and 0.4 / 0.2 = 2, so every output pixel takes the tint's ratios
                // even where the source was grey.
                Assert.InRange(after.g / (float)after.r, 2.9f, 3.1f);
                Assert.InRange(after.b / (float)after.r, 1.9f, 2.1f);
            }
        }

        /// <summary>
        /// Rec. 601 luma weights on 0–255 channels.
        /// </summary>
        private static float Luma(Color32 c) => 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;

        [Fact]
        public void End_reverts_what_a_pass_did_not_renew_but_not_a_colour_set_since_by_another()
        {
            // The owner only groups a pass's changes; any Object can serve as one.
            var owner = new Material(Shader.Find("Owner"));
            var mine = NewMaterial(null);
            var theirs = NewMaterial(null);
            var painter = new TintPainter(message => { });
            Paint(painter, owner, (mine, new Color(1f, 0f, 0f)), (theirs, new Color(1f, 0f, 0f)));
            // Setting theirs after the first pass plays another party changing the colour the
            // painter set.
            theirs.SetColor(Scene.ColorId, new Color(0f, 1f, 0f));

            // An empty pass leaves nothing renewed, so End reverts mine to its grey but keeps
            // theirs, whose colour no longer matches the one painted.
            Paint(painter, owner);

            Assert.Equal(new Color(0.5f, 0.5f, 0.5f), mine.GetColor(Scene.ColorId));
            Assert.Equal(new Color(0f, 1f, 0f), theirs.GetColor(Scene.ColorId));
            // After End reverts, the owner has no changes left on record.
            Assert.Equal(0, painter.ChangeCount(owner));
        }

        [Fact]
        public void A_copy_shared_by_materials_is_destroyed_only_once_none_uses_it()
        {
            var owner = new Material(Shader.Find("Owner"));
            var source = new Texture2D(2, 2);
            var (first, second) = (NewMaterial(source), NewMaterial(source));
            var red = new Color(1f, 0f, 0f);
            var painter = new TintPainter(message => { });

            Paint(painter, owner, (first, red), (second, red));
            var copy = first.GetTexture(Scene.MainTexId);
            // Two materials with the same source and tint share one copy.
            Assert.Same(copy, second.GetTexture(Scene.MainTexId));
            Assert.Equal(1, painter.CopyCount);

            Paint(painter, owner, (first, red));
            // Even with 0f, the copy survives because the first material still uses it; only the
            // second goes back to the source.
            painter.DestroyUnused(0f);
            Assert.Same(source, second.GetTexture(Scene.MainTexId));
            Assert.True(copy);

            Paint(painter, owner);
            painter.DestroyUnused(0f);
            Assert.Same(source, first.GetTexture(Scene.MainTexId));
            // With no material using it, the copy is destroyed and the count drops to 0.
            Assert.False(copy);
            Assert.Equal(0, painter.CopyCount);
        }

        [Fact]
        public void A_texture_that_fails_to_recolour_is_left_as_it_is_and_not_tried_again()
        {
            var owner = new Material(Shader.Find("Owner"));
            // A 0×0 texture makes the recolour fail.
            var broken = new Texture2D(0, 0) { name = "broken" };
            var material = NewMaterial(broken);
            var errors = new List<string>();
            var painter = new TintPainter(errors.Add);

            Paint(painter, owner, (material, new Color(1f, 0f, 0f)));
            // The second pass with a new tint does not retry, so only one error is logged and the
            // texture stays as it was.
            Paint(painter, owner, (material, new Color(0f, 1f, 0f)));

            Assert.Same(broken, material.GetTexture(Scene.MainTexId));
            Assert.Equal(new[] { "Could not recolor texture 'broken': A 0x0 render texture can't be made." }, errors);
        }

        [Fact]
        public void Zdo_colours_fall_back_to_the_legacy_key_and_clear_empties_both()
        {
            // This test builds its view directly rather than through Started, so it resets the
            // engine state itself before and after.
            Engine.Reset();
            var view = new GameObject("stand").AddComponent<ZNetView>();
            var legs = Slots.All.Single(slot => slot.Key == "leg");
            var zdo = view.GetZDO();

            // Only the plural legacy key is set, so TryGet must find it there.
            zdo.Set("ArmorColor_legs", "0,0,255,255");
            Assert.True(ZdoColors.TryGet(zdo, legs, out var legacy));
            Assert.Equal(new Color(0f, 0f, 1f), legacy);

            ZdoColors.Set(view, legs, new Color(1f, 0f, 0f));
            // The value Set wrote is what TryGet returns now, not the legacy blue.
            Assert.True(ZdoColors.TryGet(zdo, legs, out var current));
            Assert.Equal(new Color(1f, 0f, 0f), current);

            ZdoColors.Clear(view, legs);
            // After Clear, TryGet fails on both keys and gives Color.clear.
            Assert.False(ZdoColors.TryGet(zdo, legs, out var none));
            Assert.Equal(Color.clear, none);
            Engine.Reset();
        }

        [Fact]
        public void A_companion_is_aimed_at_up_to_twenty_units_away()
        {
            using var s = new Started();
            s.Scene.Aim("companion");
            s.Scene.Companion.transform.position = new Vector3(0f, 0f, 20f);
            // At exactly 20 units the companion still counts; at 20.5 Pointed returns null.
            Assert.Equal(TargetKind.Companion, TintTarget.Pointed(s.Scene.Me).Kind);

            s.Scene.Companion.transform.position = new Vector3(0f, 0f, 20.5f);
            Assert.Null(TintTarget.Pointed(s.Scene.Me));
        }

        [Fact]
        public void Colouring_stops_after_120_failing_frames_in_a_row_only()
        {
            // A name that the config file can't hold as a key fails every frame that paints.
            using var s = new Started("Ole [the Red]");
            // 119 failures in a row, one good frame, then 119 more: the good frame resets the
            // streak, so no stop.
            s.Frames(119);
            s.Scene.Me.m_playerName = "Ole";
            s.Frames();
            s.Scene.Me.m_playerName = "Ole [the Red]";
            s.Frames(119);
            Assert.DoesNotContain("Coloring stopped", s.Log);

            // The 120th failure in a row stops the colouring, and only two exceptions are logged
            // across the 239 failures.
            s.Frames();
            Assert.Contains("[ArmorTintManager] Coloring stopped after repeated errors.", s.Log);
            Assert.Equal(2, Regex.Matches(s.Log, @"\[ArmorTintManager\] System.ArgumentException").Count);

            // Once stopped, colouring stays off even when the name and the stored colour are
            // valid.
            s.Scene.Me.m_playerName = "Ole";
            ArmorColorConfig.SetColor("Ole", "ArmorIronChest", new Color(1f, 0f, 0f));
            s.Frames();
            Assert.NotEqual(new Color(1f, 0f, 0f), Started.Worn(s.Scene.Me, "ArmorIronChest").GetColor(Scene.ColorId));
        }

        /// <summary>A grey material with the texture as its _MainTex.</summary>
        private static Material NewMaterial(Texture texture)
        {
            var material = new Material(Shader.Find("Custom/Creature"));
            // A grey of 0.5 lets a revert be told apart from a tint.
            material.SetColor(Scene.ColorId, new Color(0.5f, 0.5f, 0.5f));
            if (texture != null) material.SetTexture(Scene.MainTexId, texture);
            return material;
        }

        /// <summary>One pass of the owner: each material's colour and texture tinted.</summary>
        private static void Paint(TintPainter painter, Object owner, params (Material, Color)[] tints)
        {
            // Begin and End bracket one pass; End reverts whatever earlier passes of the same
            // owner set that this pass did not set again.
            painter.Begin(owner);
            foreach (var (material, tint) in tints)
            {
                painter.Color(material, tint);
                painter.Texture(material, Scene.MainTexId, tint);
            }
            painter.End();
        }
    }
}
