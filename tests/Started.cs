/*
 * The tests' one helper: starts the plug-in and its scene as the example program does, in a new
 * working folder with the console caught, drives frames with a user's input, and ends it all as a
 * closing game would. The engine stand-in and the plug-in keep static state, so the tests run one
 * after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ArmorColors.Example;
using UnityEngine;
using ValheimArmorColors;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArmorColors.Tests
{
    internal sealed class Started : IDisposable
    {
        private static readonly TextWriter Console0 = Console.Out;
        private readonly StringWriter _log = new StringWriter();

        public readonly Scene Scene;
        public readonly string Folder;

        public Started(string player = "Ragnar", string folder = null)
        {
            Engine.Reset();
            // A new process binds every entry anew; the plug-in caches them per player.
            var bound = typeof(ArmorColorConfig).GetField("Slots", BindingFlags.NonPublic | BindingFlags.Static);
            ((IDictionary)bound.GetValue(null)).Clear();
            Folder = folder ?? Directory.CreateTempSubdirectory("armorcolors").FullName;
            Environment.CurrentDirectory = Folder;
            Console.SetOut(_log);
            Scene = new Scene(player);
        }

        public string Log => _log.ToString();
        public string ConfigText => File.ReadAllText(Scene.ConfigPath).Replace("\r", "");
        public IReadOnlyList<string> Window => Engine.Window;

        public void Press(KeyCode key) => Run(() => Engine.PressKey(key));
        public void Type(string text) => Run(() => Engine.Type(text));
        public void Slide(string label, float value) => Run(() => Engine.Slide(label, value));

        /// <summary>Clicks, then runs the next frame, whose Layout carries out the button's action.</summary>
        public void Click(string caption)
        {
            Run(() => Engine.Click(caption));
            Engine.RunFrame();
        }

        public void Frames(int count = 1) => Engine.RunFrames(count);

        /// <summary>The material of the piece worn by the owner, or of its body.</summary>
        public static Material Worn(Component owner, string item)
        {
            var renderers = new List<Renderer>();
            owner.GetComponentsInChildren(true, renderers);
            return renderers.Find(r => r.name.StartsWith(item)).materials[0];
        }

        public void Dispose()
        {
            Engine.Reset();
            Console.SetOut(Console0);
        }

        private static void Run(Action input)
        {
            input();
            Engine.RunFrame();
        }
    }
}
