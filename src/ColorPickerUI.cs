/*
 * Runs the picker window. Update toggles it on Numpad *, falls back to the local player when the
 * target goes away, and rebuilds the item list when the target's equipment signature changes.
 * OnGUI centers the window on opening and draws it. Button handlers only store an action in
 * _pending, which runs at the start of the next Layout event. The color being edited is kept in
 * step across the hex field and the sliders. Apply and Reset go through the target's SetTint and
 * ClearTint, and any refusal text they return is shown to the player.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValheimArmorColors
{
    /// <summary>
    /// The color picker window. Numpad * toggles it. It colors the items worn by
    /// the companion or armor stand aimed at when it opens, or your own.
    /// </summary>
    public class ColorPickerUI : MonoBehaviour
    {
        /// <summary>
        /// ItemName is the raw name used to look up the tint; DisplayName is only for the list.
        /// </summary>
        private struct EquippedItem
        {
            public SlotDef Slot;
            public string ItemName;
            public string DisplayName;
        }

        /// <summary>
        /// The size is fixed; the position is centered on the first OnGUI after each opening and
        /// afterwards follows dragging.
        /// </summary>
        private Rect _windowRect = new Rect(0f, 0f, 380f, 610f);
        private bool _visible;
        private bool _windowPositioned;
        private KeyCode _toggleKey = KeyCode.KeypadMultiply;

        private TintTarget _target;
        private string _targetLabel = "";
        private string _note = "";

        private List<EquippedItem> _items = new List<EquippedItem>();
        /// <summary>
        /// -1 means no item is selected, and the editing panel is then hidden.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Equipment signature from the last rebuild; Update compares it each frame to catch gear
        /// changes.
        /// </summary>
        private string _lastEquipSignature = "";

        /// <summary>
        /// The working color, the last stored color shown in the Saved swatch, and the hex text
        /// kept in step with the working color.
        /// </summary>
        private Color _editColor = Color.white;
        private Color _savedColor = Color.white;
        private string _hexInput = "FFFFFFFF";

        /// <summary>A button's action, run at the start of the next Layout event
        /// so the window doesn't change shape between Layout and Repaint.</summary>
        private Action _pending;

        /// <summary>
        /// Built on the first OnGUI, because GUI.skin is only available during GUI calls.
        /// </summary>
        private GUIStyle _selectedStyle;
        private GUIStyle _swatchStyle;
        private GUIStyle _hexFieldStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _noteStyle;
        private Texture2D _selectedTex;
        private Texture2D _swatchTex;

        private void Update()
        {
            try
            {
                if (Input.GetKeyDown(_toggleKey))
                {
                    _visible = !_visible;
                    if (_visible)
                    {
                        // Each opening recenters the window and points it at whatever is aimed at,
                        // falling back to the player.
                        _windowPositioned = false;
                        Retarget(true, false);
                    }
                }

                if (!_visible) return;

                if (_target == null || !_target.IsValid)
                {
                    // The note is shown only when a real target went away, not when none was ever
                    // set.
                    bool lost = _target != null;
                    Retarget(false, false);
                    if (lost) _note = "That is no longer there. Showing your own items.";
                }
                else if (Slots.Signature(_target.Vis) != _lastEquipSignature)
                {
                    RefreshEquippedItems();
                }
            }
            catch (Exception e)
            {
                ArmorColorsPlugin.Log.LogError($"[ColorPickerUI.Update] {e}");
            }
        }

        private void OnGUI()
        {
            if (!_visible) return;

            try
            {
                // IMGUI runs a Layout pass and then later passes that must see the same controls.
                // Changing the list or selection in the middle would give those passes a different
                // set of controls than Layout measured, so queued actions run here, before
                // anything is laid out.
                if (Event.current.type == EventType.Layout && _pending != null)
                {
                    Action action = _pending;
                    _pending = null;
                    action();
                }

                if (!_windowPositioned)
                {
                    // On a 1920 by 1080 screen, the 380 by 610 window lands at (770, 235).
                    _windowRect.x = Screen.width / 2f - _windowRect.width / 2f;
                    _windowRect.y = Screen.height / 2f - _windowRect.height / 2f;
                    _windowPositioned = true;
                }

                if (_selectedStyle == null) BuildStyles();

                string title;
                if (_target == null)
                    title = "  ⚔  Armor Colors";
                else if (_target.Kind == TargetKind.Player)
                    title = "  ⚔  " + _targetLabel + "'s Armor Colors";
                else
                    title = "  ⚔  Coloring: " + _targetLabel;

                // GUI.Window returns the dragged rectangle, which must be stored back or the
                // window snaps back.
                _windowRect = GUI.Window(0, _windowRect, DrawWindow, title);
            }
            catch (Exception e)
            {
                ArmorColorsPlugin.Log.LogError($"[ColorPickerUI.OnGUI] {e}");
                // Hiding the window stops the same error from repeating on every GUI event.
                _visible = false;
            }
        }

        private void OnDestroy()
        {
            // These textures are created in BuildStyles and are not freed any other way.
            if (_selectedTex != null) Destroy(_selectedTex);
            if (_swatchTex != null) Destroy(_swatchTex);
        }

        private void DrawWindow(int id)
        {
            GUILayout.Space(6f);

            // Who is being colored, and how to switch.
            GUILayout.BeginHorizontal();
            GUILayout.Label("COLORING", _headerStyle, GUILayout.Width(62f));
            GUILayout.Label(_target == null ? "-" : KindWord(_target.Kind) + _targetLabel);
            GUILayout.FlexibleSpace();
            // "Me" always shows the player's own items; "Aimed at" tries the crosshair and
            // explains when nothing is there.
            if (GUILayout.Button("Me", GUILayout.Width(40f)))
                _pending = () => Retarget(false, false);
            if (GUILayout.Button("Aimed at", GUILayout.Width(70f)))
                _pending = () => Retarget(true, true);
            GUILayout.EndHorizontal();

            GUILayout.Label(_note, _noteStyle);
            GUILayout.Space(4f);

            // The worn items.
            GUILayout.Label("EQUIPPED ITEMS", _headerStyle);
            GUILayout.Space(2f);

            if (_items.Count == 0)
            {
                GUILayout.Label(_target != null && _target.Kind == TargetKind.Stand
                    ? "  Nothing on this stand."
                    : "  No armor equipped.");
            }
            else
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    EquippedItem item = _items[i];
                    GUIStyle style = i == _selectedIndex ? _selectedStyle : GUI.skin.button;
                    // A filled dot marks an item that already has a stored color with alpha above
                    // zero.
                    string dot = _target != null && _target.GetTint(item.Slot, item.ItemName).a > 0f ? "● " : "○ ";
                    if (GUILayout.Button(dot + "[" + item.Slot.Label + "]  " + item.DisplayName, style))
                    {
                        // A for loop shares one variable across iterations, so the lambda takes a
                        // copy; otherwise it would see i after the loop ended.
                        int index = i;
                        _pending = () => SelectItem(index);
                    }
                }
            }

            GUILayout.Space(10f);

            // The index is bounds-checked, because the list can shrink between frames.
            if (_selectedIndex >= 0 && _selectedIndex < _items.Count)
            {
                GUILayout.Label("EDITING: " + _items[_selectedIndex].DisplayName.ToUpper(), _headerStyle);
                GUILayout.Space(6f);

                // Hex entry.
                GUILayout.BeginHorizontal();
                GUILayout.Label("HEX", GUILayout.Width(36f));
                GUILayout.Label("#", GUILayout.Width(12f));
                GUI.SetNextControlName("HexField");
                string hex = GUILayout.TextField(_hexInput, 8, _hexFieldStyle, GUILayout.Width(100f));
                // The text is stored in uppercase, but the color changes live only at 6 or 8
                // digits: "FF0000" gives opaque red at once, while "FF0" waits.
                if (hex != _hexInput)
                {
                    _hexInput = hex.ToUpper();
                    Color typed;
                    if ((hex.Length == 6 || hex.Length == 8)
                        && ColorUtility.TryParseHtmlString("#" + hex, out typed))
                        _editColor = typed;
                }

                // Return applies whatever the field holds, including the short forms Unity accepts
                // such as "F00"; the event is consumed so no other control acts on it.
                if (Event.current.type == EventType.KeyDown
                    && Event.current.keyCode == KeyCode.Return
                    && GUI.GetNameOfFocusedControl() == "HexField")
                {
                    Color entered;
                    if (ColorUtility.TryParseHtmlString("#" + _hexInput, out entered))
                        _editColor = entered;
                    Event.current.Use();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();

                GUILayout.Space(8f);

                // New and saved swatches side by side.
                GUILayout.Label("PREVIEW", _headerStyle);
                GUILayout.Space(2f);
                GUILayout.BeginHorizontal();
                // The swatch texture is white, so GUI.color gives the swatch its exact color; the
                // old color is restored after each box so later controls are unaffected.
                Color oldGuiColor = GUI.color;

                GUILayout.BeginVertical(GUILayout.Width(160f));
                GUILayout.Label("New", GUILayout.Width(160f));
                GUI.color = _editColor;
                GUILayout.Box(GUIContent.none, _swatchStyle, GUILayout.Width(160f), GUILayout.Height(50f));
                GUI.color = oldGuiColor;
                GUILayout.EndVertical();

                GUILayout.Space(8f);

                GUILayout.BeginVertical(GUILayout.Width(160f));
                GUILayout.Label("Saved", GUILayout.Width(160f));
                GUI.color = _savedColor;
                GUILayout.Box(GUIContent.none, _swatchStyle, GUILayout.Width(160f), GUILayout.Height(50f));
                GUI.color = oldGuiColor;
                GUILayout.EndVertical();

                GUILayout.EndHorizontal();

                GUILayout.Space(8f);

                // Channel sliders.
                GUILayout.Label("SLIDERS", _headerStyle);
                GUILayout.Space(2f);
                float r, g, b, a;
                SliderRow("R", _editColor.r, new Color(1f, 0f, 0f), out r);
                SliderRow("G", _editColor.g, new Color(0f, 1f, 0f), out g);
                SliderRow("B", _editColor.b, new Color(0f, 0f, 1f), out b);
                SliderRow("A", _editColor.a, new Color(1f, 1f, 1f), out a);
                Color slid = new Color(r, g, b, a);
                // The hex text is rewritten only when a slider actually moved. A hex edit made in
                // the same pass feeds the sliders the new color, so they return it unchanged and
                // the partly typed text survives.
                if (slid != _editColor)
                {
                    _editColor = slid;
                    _hexInput = ColorUtility.ToHtmlStringRGBA(_editColor);
                }

                GUILayout.Space(10f);

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Apply", GUILayout.Height(30f)))
                    _pending = ApplyColor;
                if (GUILayout.Button("Reset to Default", GUILayout.Height(30f)))
                    _pending = ResetColor;
                GUILayout.EndHorizontal();
            }

            GUILayout.FlexibleSpace();
            GUILayout.Space(4f);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Numpad * to toggle", GUI.skin.box);
            if (GUILayout.Button("Refresh", GUILayout.Width(70f)))
                _pending = RefreshEquippedItems;
            GUILayout.EndHorizontal();

            // Only the top 24 pixels, the title bar, start a drag.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        private static string KindWord(TargetKind kind)
        {
            switch (kind)
            {
                case TargetKind.Stand:
                    // A stand's label is shown without a prefix.
                    return "";
                case TargetKind.Companion:
                    return "Companion: ";
                default:
                    return "You: ";
            }
        }

        /// <summary>Points the picker at what is aimed at, or at the local player.</summary>
        private void Retarget(bool aimed, bool explain)
        {
            Player localPlayer = Player.m_localPlayer;
            // Pointed may find nothing, and then the target falls back to the local player; with
            // no player at all, _target stays null.
            TintTarget pointed = aimed ? TintTarget.Pointed(localPlayer) : null;
            _target = pointed ?? TintTarget.ForPlayer(localPlayer);
            _targetLabel = _target != null ? _target.Label : "";

            _note = "";
            if (_target != null && _target.Kind == TargetKind.Player)
            {
                _note = explain && aimed
                    ? "Nothing to color in your crosshair. Showing your own items."
                    : "Aim at a companion or armor stand and reopen to color theirs.";
            }

            // The selection is cleared first, so RefreshEquippedItems has nothing to carry over to
            // the new target.
            _selectedIndex = -1;
            RefreshEquippedItems();

            if (_target != null && _target.Kind != TargetKind.Player)
                ArmorColorsPlugin.Log.LogInfo($"[ColorPickerUI] Targeting {_target.Kind} '{_targetLabel}' with {_items.Count} item(s).");
        }

        /// <summary>Rebuilds the item list, keeping the selection when the same
        /// item is still worn in the same slot.</summary>
        private void RefreshEquippedItems()
        {
            SlotDef selectedSlot = null;
            string selectedItem = null;
            // The old slot and item are remembered so that the same item in the same slot stays
            // selected after the rebuild.
            if (_selectedIndex >= 0 && _selectedIndex < _items.Count)
            {
                selectedSlot = _items[_selectedIndex].Slot;
                selectedItem = _items[_selectedIndex].ItemName;
            }

            _items.Clear();
            _selectedIndex = -1;
            // The signature is blanked first, so an early return leaves no stale match for Update
            // to trust.
            _lastEquipSignature = "";

            if (_target == null || !_target.IsValid) return;

            foreach (SlotDef slot in Slots.All)
            {
                string item = slot.ItemName(_target.Vis);
                if (string.IsNullOrEmpty(item)) continue;

                // The slot is compared by reference, and the new index is the position this entry
                // is about to take.
                if (slot == selectedSlot && item == selectedItem) _selectedIndex = _items.Count;
                _items.Add(new EquippedItem { Slot = slot, ItemName = item, DisplayName = Prettify(item) });
            }

            // The signature is taken after the list is built, so it describes what is shown.
            _lastEquipSignature = Slots.Signature(_target.Vis);
        }

        private void SelectItem(int index)
        {
            if (_target == null || index < 0 || index >= _items.Count) return;

            _selectedIndex = index;
            Color current = _target.GetTint(_items[index].Slot, _items[index].ItemName);
            // An item with no stored color starts at opaque white; the saved swatch copies it so
            // both swatches match at first.
            _editColor = current.a > 0f ? current : Color.white;
            _savedColor = _editColor;
            _hexInput = ColorUtility.ToHtmlStringRGBA(_editColor);
        }

        private void ApplyColor()
        {
            if (_target == null || _selectedIndex < 0 || _selectedIndex >= _items.Count) return;

            EquippedItem item = _items[_selectedIndex];
            // A null result means the color was stored; any other string is a message explaining
            // why it was not.
            string refusal = _target.SetTint(item.Slot, item.ItemName, _editColor);
            if (refusal != null)
            {
                Tell(refusal);
                return;
            }

            // Only a stored color updates the Saved swatch.
            _savedColor = _editColor;
            ArmorColorsPlugin.Log.LogInfo($"[ColorPickerUI] Saved color #{ColorUtility.ToHtmlStringRGBA(_editColor)} for {_target.Kind} '{_targetLabel}' {item.Slot.Key} ({item.ItemName})");
        }

        private void ResetColor()
        {
            if (_target == null || _selectedIndex < 0 || _selectedIndex >= _items.Count) return;

            EquippedItem item = _items[_selectedIndex];
            string refusal = _target.ClearTint(item.Slot, item.ItemName);
            if (refusal != null)
            {
                Tell(refusal);
                return;
            }

            // After clearing, the editor falls back to the same white that SelectItem uses for
            // uncolored items.
            _editColor = Color.white;
            _savedColor = Color.white;
            _hexInput = "FFFFFFFF";
            ArmorColorsPlugin.Log.LogInfo($"[ColorPickerUI] Removed color for {_target.Kind} '{_targetLabel}' {item.Slot.Key} ({item.ItemName})");
        }

        /// <summary>Shows a message in the window and in the middle of the screen.</summary>
        private void Tell(string message)
        {
            // The message also goes to the middle of the screen, because the note line is easy to
            // miss.
            _note = message;
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer)
                localPlayer.Message(MessageHud.MessageType.Center, message, 0, null, false);
        }

        private static void SliderRow(string label, float value, Color labelColor, out float newValue)
        {
            GUILayout.BeginHorizontal();
            Color oldContent = GUI.contentColor;
            // Only the letter takes the channel color; the content color is put back before the
            // slider is drawn.
            GUI.contentColor = labelColor;
            GUILayout.Label(label, GUILayout.Width(16f));
            GUI.contentColor = oldContent;
            newValue = GUILayout.HorizontalSlider(value, 0f, 1f);
            // The value is shown on the 0-255 scale with three digits, so 0.2 shows as "051".
            GUILayout.Label(Mathf.RoundToInt(newValue * 255f).ToString("D3"), GUILayout.Width(32f));
            GUILayout.EndHorizontal();
        }

        private void BuildStyles()
        {
            _selectedTex = MakeTex(new Color(0.2f, 0.5f, 1f, 0.7f));
            // The selected button shows a half-transparent blue texture both normally and on
            // hover, so hovering does not hide which item is selected.
            _selectedStyle = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            _selectedStyle.normal.background = _selectedTex;
            _selectedStyle.hover.background = _selectedTex;

            _swatchTex = MakeTex(Color.white);
            _swatchStyle = new GUIStyle(GUI.skin.box) { normal = { background = _swatchTex } };

            _hexFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
            };

            _headerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, fontSize = 10 };
            _headerStyle.normal.textColor = new Color(0.7f, 0.85f, 1f);

            _noteStyle = new GUIStyle(GUI.skin.label) { fontSize = 10, wordWrap = true };
            _noteStyle.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
        }

        private static Texture2D MakeTex(Color col)
        {
            // A 2 by 2 texture filled with one color, stretched by IMGUI as a solid background.
            Texture2D tex = new Texture2D(2, 2);
            tex.SetPixels(new[] { col, col, col, col });
            tex.Apply();
            return tex;
        }

        /// <summary>"ArmorIronChest" -> "Armor Iron Chest".</summary>
        private static string Prettify(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;

            StringBuilder sb = new StringBuilder();
            sb.Append(raw[0]);
            for (int i = 1; i < raw.Length; i++)
            {
                // A space goes before a capital only when the previous character is not a capital,
                // so runs of capitals stay together: "ArmorBMHelm" becomes "Armor BMHelm".
                if (char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1])) sb.Append(' ');
                sb.Append(raw[i]);
            }
            return sb.ToString();
        }
    }
}
