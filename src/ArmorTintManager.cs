/*
 * Repaints worn equipment every frame with its stored color. Each LateUpdate refreshes the local
 * player's target and paints it. Every ScanInterval frames, it rebuilds the list of other targets
 * from VisEquipment.Instances and tells the painter to forget characters that are no longer wanted
 * and to destroy stale copies. Process brackets each target between the painter's Begin and End
 * and colors every material of every equipped slot. Errors are counted over consecutive frames,
 * and a long enough streak stops coloring for the rest of the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimArmorColors
{
    /// <summary>
    /// Keeps every worn item on the local player, a companion or an armor stand
    /// rendered in its chosen colors.
    ///
    /// The local player is painted every frame. Other characters are found by
    /// walking VisEquipment's instances about once a second; the painter then
    /// forgets everything that is no longer wanted and destroys what has gone unused.
    /// The texture paint runs in LateUpdate.
    /// </summary>
    public class ArmorTintManager : MonoBehaviour
    {
        private const string CreatureShader = "Custom/Creature";

        /// <summary>Full scene scan cadence, about a second at 60 fps, which is
        /// how often one walks the scene for characters.</summary>
        private const int ScanInterval = 60;

        /// <summary>Painted copies untouched for this long are destroyed outright.</summary>
        private const float KeepUnused = 30f;

        /// <summary>
        /// Counts consecutive failing frames; at the cadence noted for ScanInterval, 120 is about
        /// two seconds. One good frame resets the count.
        /// </summary>
        private const int MaxErrorStreak = 120;

        // Prop names precomputed once.
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Slots marked PaintsBody tint this texture on the body model.
        /// </summary>
        private static readonly int ChestTexId = Shader.PropertyToID("_ChestTex");

        private readonly TintPainter _painter = new TintPainter(message =>
            ArmorColorsPlugin.Log.LogError($"[ArmorTintManager] {message}"), null);
        /// <summary>
        /// Maps shader instance id to whether it is Custom/Creature, so each shader's name is
        /// compared only once.
        /// </summary>
        private readonly Dictionary<int, bool> _creatureShaders = new Dictionary<int, bool>();

        private TintTarget _player;
        private readonly List<TintTarget> _others = new List<TintTarget>();

        /// <summary>
        /// Starting at ScanInterval makes the first LateUpdate scan at once, because the increment
        /// takes it to 61, which is at least 60.
        /// </summary>
        private int _scanTimer = ScanInterval;
        private bool _broken;
        private int _errorStreak;

        public static ArmorTintManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            _painter.Dispose();
            // Instance is cleared only if it still points here, so a newer manager is not unset.
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            // After the error streak hits its limit, coloring stays off until restart.
            if (_broken) return;

            try
            {
                Player localPlayer = Player.m_localPlayer;
                if (localPlayer)
                {
                    // A new target is built when the local player object changes or the old target
                    // stops being valid; ForPlayer may return null, which is checked before use.
                    if (_player == null || _player.Player != localPlayer || !_player.IsValid)
                        _player = TintTarget.ForPlayer(localPlayer);
                    if (_player != null) Process(_player);
                }
                else
                {
                    _player = null;
                }

                if (++_scanTimer >= ScanInterval)
                {
                    _scanTimer = 0;
                    Scan();
                }

                // Targets can go stale between scans, so each one is checked before it is painted.
                for (int i = 0; i < _others.Count; i++)
                    if (_others[i].IsValid) Process(_others[i]);

                _errorStreak = 0;
            }
            catch (Exception e)
            {
                _errorStreak++;
                // Only the first error in a streak is logged, which keeps a per-frame failure from
                // flooding the log.
                if (_errorStreak == 1) ArmorColorsPlugin.Log.LogError($"[ArmorTintManager] {e}");
                if (_errorStreak >= MaxErrorStreak)
                {
                    _broken = true;
                    ArmorColorsPlugin.Log.LogError("[ArmorTintManager] Coloring stopped after repeated errors. Restart the game to turn it back on.");
                    // Cleanup runs in its own try, so a failure there cannot escape LateUpdate.
                    try { _painter.ForgetAll(); } catch (Exception) { }
                }
            }
        }

        private void Scan()
        {
            // The list is rebuilt from scratch, so characters that have left the scene drop out.
            // IsWanted then sees only current targets.
            _others.Clear();

            List<IMonoUpdater> instances = VisEquipment.Instances;
            for (int i = 0; i < instances.Count; i++)
            {
                // Entries that are not VisEquipment become null through the cast; whatever ForVis
                // turns down comes back null and is skipped.
                TintTarget target = TintTarget.ForVis(instances[i] as VisEquipment);
                if (target != null) _others.Add(target);
            }

            _painter.ForgetExcept(IsWanted);
            _painter.DestroyUnused(KeepUnused);
        }

        private bool IsWanted(UnityEngine.Object vis)
        {
            // Matching is by VisEquipment reference, against the player and the freshly scanned
            // others.
            if (_player != null && _player.Vis == vis) return true;
            for (int i = 0; i < _others.Count; i++)
                if (_others[i].Vis == vis) return true;
            return false;
        }

        /// <summary>
        /// Shared buffers reused on every call so no lists are allocated per frame; they are
        /// emptied in the finally block, so they hold no objects between frames.
        /// </summary>
        private static readonly List<GameObject> s_instances = new List<GameObject>();
        private static readonly List<Renderer> s_renderers = new List<Renderer>();
        private static readonly List<Material> s_materials = new List<Material>();

        private void Process(TintTarget target)
        {
            VisEquipment vis = target.Vis;
            _painter.Begin(vis);

            try
            {
                foreach (SlotDef slot in Slots.All)
                {
                    string item = slot.ItemName(vis);
                    if (item == null) continue; // nothing equipped

                    Color tint = target.GetTint(slot, item);
                    // Zero alpha means no color has been chosen, so the item keeps its original
                    // look.
                    if (tint.a <= 0f) continue;

                    s_instances.Clear();
                    slot.GetInstances(vis, s_instances);

                    foreach (GameObject instance in s_instances)
                    {
                        // The true argument includes inactive children, so hidden parts of the
                        // item are colored as well.
                        instance.GetComponentsInChildren(true, s_renderers);
                        for (int r = 0; r < s_renderers.Count; r++)
                        {
                            Renderer renderer = s_renderers[r];
                            bool particles = renderer is ParticleSystemRenderer;

                            renderer.GetMaterials(s_materials);
                            for (int m = 0; m < s_materials.Count; m++)
                            {
                                Material mat = s_materials[m];
                                if (!mat) continue;

                                _painter.Color(mat, tint);

                                // Particle renderers get only the color; _MainTex is tinted only
                                // on Custom/Creature materials.
                                if (!particles && IsCreatureShader(mat))
                                    _painter.Texture(mat, MainTexId, tint);
                            }
                        }
                    }

                    // For PaintsBody slots, the chest texture on the character's body model is
                    // tinted as well, provided a body model exists.
                    if (slot.PaintsBody && vis.m_bodyModel)
                    {
                        vis.m_bodyModel.GetMaterials(s_materials);
                        for (int m = 0; m < s_materials.Count; m++)
                            if (s_materials[m])
                                _painter.Texture(s_materials[m], ChestTexId, tint);
                    }
                }
            }
            finally
            {
                // Clearing in finally drops the references even when painting throws partway
                // through.
                s_instances.Clear();
                s_renderers.Clear();
                s_materials.Clear();
            }

            _painter.End();
        }

        /// <summary>True for materials on the Custom/Creature shader, whose
        /// _MainTex is tinted as well.</summary>
        private bool IsCreatureShader(Material mat)
        {
            Shader shader = mat.shader;
            if (!shader) return false;

            int id = shader.GetInstanceID();
            bool result;
            if (!_creatureShaders.TryGetValue(id, out result))
                _creatureShaders[id] = result = shader.name == CreatureShader;
            return result;
        }
    }
}
