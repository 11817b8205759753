/*
 * The start: a console program that does the mod loader's and the game's part with the stand-ins
 * from stubs/, and no more. It loads the plug-in and builds the scene (Scene), then reads one
 * command a line from standard input until it ends or "quit"; each command runs one frame of the
 * engine stand-in with its input, and "show" prints the picker window and what everyone wears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ArmorColors.Example
{
    /// <summary>
    /// Drives the scene from standard input: Main builds it, Run turns each command into one queued
    /// input or scene change and then runs frames, and Show prints the picker and each outfit.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Commands: key <KeyCode> | click <text> | type <text> | slide <R|G|B|A> <0..1> | aim <stand|companion|nothing>"
            + " | wear <item> | unwear <slot> | ward <on|off> | remove <stand|companion> | remote <item> <hex|reset>"
            + " | prefabs <names> | frames <n> | show | quit";

        public static void Main(string[] args)
        {
            // The first argument names the local player; with no arguments the name is Ragnar.
            var scene = new Scene(args.Length > 0 ? args[0] : "Ragnar");
            Console.WriteLine("Config file: " + scene.ConfigPath);
            Console.WriteLine("Items: " + string.Join(", ", Scene.Items.Keys));
            Console.WriteLine(Usage);

            string line;
            // Stops at the end of input or at a line that reads quit once trimmed; blank lines are
            // skipped without printing the usage text.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0 && !Run(scene, line.Trim())) Console.WriteLine(Usage);
            }
        }

        /// <summary>Runs one command; false when it can't be understood.</summary>
        private static bool Run(Scene scene, string line)
        {
            // Splits at the first space only, so "click Set colour" keeps "Set colour" whole in
            // rest, while args splits rest again for two-word commands such as "slide R 0.5".
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                // When a guard fails, the command falls to default, so a bad argument prints the
                // usage text and runs no frame; Enum.TryParse here ignores case.
                case "key" when Enum.TryParse(rest, true, out KeyCode key):
                    Engine.PressKey(key);
                    break;
                case "click" when rest.Length > 0:
                    Engine.Click(rest);
                    break;
                case "type":
                    Engine.Type(rest);
                    break;
                // The length check keeps "RGBA".Contains from accepting "RG", and the invariant
                // culture makes "0.5" parse the same in every locale.
                case "slide" when args.Length == 2 && "RGBA".Contains(args[0]) && args[0].Length == 1
                    && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value):
                    Engine.Slide(args[0], value);
                    break;
                case "aim" when rest == "stand" || rest == "companion" || rest == "nothing":
                    scene.Aim(rest);
                    break;
                case "wear" when Scene.Items.ContainsKey(rest):
                    scene.Wear(rest);
                    break;
                case "unwear" when rest is "helmet" or "chest" or "legs" or "cape" or "utility" or "trinket":
                    scene.Unwear(rest);
                    break;
                case "ward" when rest == "on" || rest == "off":
                    scene.Ward(rest == "on");
                    break;
                case "remove" when rest == "stand" || rest == "companion":
                    scene.Remove(rest);
                    break;
                // Remote sends the colour inside the guard itself, so the case body has nothing
                // left to do; a hex that does not parse returns false and falls to default.
                case "remote" when args.Length == 2 && scene.Remote(args[0], args[1]):
                    break;
                case "prefabs":
                    scene.CompanionPrefabs(rest);
                    break;
                // Runs its own frames and returns early, so no extra frame follows.
                case "frames" when int.TryParse(rest, out int count) && count > 0:
                    Engine.RunFrames(count);
                    return true;
                case "show":
                    // A frame runs first so that Window holds the lines of the latest Repaint.
                    Engine.RunFrame();
                    Show(scene);
                    return true;
                default:
                    return false;
            }
            // Every other accepted command gets exactly one frame, and that frame consumes its
            // queued input.
            Engine.RunFrame();
            return true;
        }

        private static void Show(Scene scene)
        {
            // An empty Window means the last Repaint drew no lines.
            Console.WriteLine(Engine.Window.Count == 0 ? "(the picker is closed)" : "---- picker ----");
            foreach (string line in Engine.Window) Console.WriteLine("| " + line);
            Outfit(scene.Me.GetPlayerName(), scene.Me);
            Outfit("Armor stand", scene.Stand);
            Outfit("Companion", scene.Companion);
        }

        /// <summary>Each worn piece with its materials' colour and textures, and the body.</summary>
        private static void Outfit(string label, Component owner)
        {
            // These tests use the engine's bool conversion, so a destroyed stand or companion
            // prints (gone) and nothing more.
            Console.WriteLine(label + ":" + (owner ? "" : " (gone)"));
            if (!owner) return;
            var renderers = new List<Renderer>();
            // Collects the owner's own renderers and every renderer below it, so the player's Body
            // renderer is listed too.
            owner.GetComponentsInChildren(true, renderers);
            foreach (var renderer in renderers)
            {
                string item = Utils.GetPrefabName(renderer.gameObject);
                // The slot prefix appears only for a name that Scene.Items knows; the body's line
                // has none.
                string text = "  " + (Scene.Items.TryGetValue(item, out var slot) ? slot + " " : "") + item;
                foreach (var material in renderer.materials)
                {
                    if (material.HasProperty(Scene.ColorId)) text += "  _Color #" + ColorUtility.ToHtmlStringRGBA(material.GetColor(Scene.ColorId));
                    text += Texture(material, Scene.MainTexId, "_MainTex") + Texture(material, Scene.ChestTexId, "_ChestTex");
                }
                Console.WriteLine(text);
            }
        }

        /// <summary>The texture's name and its first pixel.</summary>
        private static string Texture(Material material, int id, string property)
        {
            // Returns empty text when the property holds no Texture2D, so unset textures add
            // nothing to the line.
            if (material.GetTexture(id) is not Texture2D texture) return "";
            // For the textures that Scene builds, pixel 0 has grey 128 + 8 × 0 = 128, which prints
            // as #808080FF while that pixel is unchanged.
            return $"  {property} {texture.name} #{ColorUtility.ToHtmlStringRGBA(texture.GetPixels32()[0])}";
        }
    }
}
