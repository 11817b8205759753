/*
 * Callers bracket each repaint of an owner with Begin and End, calling Color and Texture for each
 * material property in between. Begin raises the owner's pass number, each call stamps its record
 * with that pass, and End reverts whatever the pass did not touch. Recoloured copies are shared
 * between all owners, keyed by source texture and 8-bit tint, with a user count that Texture
 * raises and Release lowers. Owners that disappear are cleaned up through ForgetExcept, and copies
 * with no users through DestroyUnused; Dispose does both at once. _current is only set between
 * Begin and End, so the painting calls work on one owner at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimArmorColors;

/// <summary>
/// Paints equipment by swapping recoloured copies of its textures into its materials and
/// by setting material colours, recording every change per owner so it can be undone.
/// </summary>
/// <remarks>
/// Recolouring keeps each pixel's luminance and takes its hue from the tint
/// (out = tint * lum / lum(tint)), so grey stays a flat neutral under a white material colour.
///
/// Changes are recorded per owner and pass; anything not renewed in a pass is reverted by
/// <see cref="End"/>, and copies nothing uses any more are destroyed after a grace period
/// by <see cref="DestroyUnused"/>.
/// </remarks>
internal sealed class TintPainter
{
    private readonly System.Action<string> _logError;
    /// <summary>
    /// Defaults to Object.Destroy, but a different delegate can be passed in to change how copies
    /// are disposed of.
    /// </summary>
    private readonly System.Action<Object> _destroy;

    public TintPainter(System.Action<string> logError, System.Action<Object> destroy = null)
    {
        _logError = logError;
        _destroy = destroy ?? Object.Destroy;
    }

    /// <summary>
    /// Set by Begin and cleared by End; Color and Texture do nothing while it is null, so calls
    /// outside a Begin/End pair are ignored.
    /// </summary>
    private OwnerState _current;
    /// <summary>
    /// Holds one record per owner passed to Begin, and each entry stays until ForgetExcept or
    /// ForgetAll drops it.
    /// </summary>
    private readonly Dictionary<Object, OwnerState> _owners = new Dictionary<Object, OwnerState>();

    private sealed class Tinted
    {
        public TintKey Key;
        public Texture Source;
        public Texture2D Tex;
        /// <summary>
        /// Users counts the material slots currently showing Tex. UnusedSince is stamped when that
        /// count falls to zero, and DestroyUnused reads it.
        /// </summary>
        public int Users;
        public float UnusedSince;
    }

    private readonly Dictionary<TintKey, Tinted> _tinted = new Dictionary<TintKey, Tinted>();
    /// <summary>
    /// Maps a copy's own instance ID back to its record, so a texture found in a material can be
    /// recognised as one of these copies and traced to its source.
    /// </summary>
    private readonly Dictionary<int, Tinted> _byTexture = new Dictionary<int, Tinted>();
    /// <summary>
    /// Holds the instance IDs of source textures whose recolour threw, which TintedFor never tries
    /// again.
    /// </summary>
    private readonly HashSet<int> _failed = new HashSet<int>();

    private static readonly int ColorId = Shader.PropertyToID("_Color");

    // Structs rather than strings: GetHashCode must not build a new string on every tint.
    private readonly struct TintKey : System.IEquatable<TintKey>
    {
        private readonly int _source;
        private readonly int _rgb;

        public TintKey(Texture source, Color tint)
        {
            Color32 c = tint; // quantised to 8 bits, cache hits land on the drawn colour
            _source = source.GetInstanceID();
            // Alpha is dropped, so tints that differ only in alpha share a copy. For example, tint
            // (1, 0.2, 0) becomes (255, 51, 0) and packs to 0xFF3300.
            _rgb = (c.r << 16) | (c.g << 8) | c.b;
        }

        public bool Equals(TintKey other) => _source == other._source && _rgb == other._rgb;
        public override bool Equals(object obj) => obj is TintKey t && Equals(t);
        public override int GetHashCode() => (_source * 397) ^ _rgb;
    }

    private sealed class Change
    {
        public Material Mat;
        public int Prop;
        public Color Tint;
        public int Pass;
        public Color OldColor;
        public bool IsTexture;
        public Texture Source;
        public Tinted Tinted;
    }

    /// <summary>
    /// A scratch list reused by End, so changes can be removed after the dictionary has been fully
    /// enumerated.
    /// </summary>
    private readonly List<long> _keys = new List<long>();

    private sealed class OwnerState
    {
        /// <summary>
        /// Incremented by each Begin; a change whose Pass lags behind this at End was not renewed
        /// in the current pass.
        /// </summary>
        public int Pass;
        public readonly Dictionary<long, Change> Changes = new Dictionary<long, Change>();
    }

    public int CopyCount => _tinted.Count;

    /// <summary>Properties currently recorded against an owner.</summary>
    public int ChangeCount(Object owner) =>
        _owners.TryGetValue(owner, out var o) ? o.Changes.Count : 0;

    public void Begin(Object owner)
    {
        if (!_owners.TryGetValue(owner, out var state))
            _owners[owner] = state = new OwnerState();
        state.Pass++;
        _current = state;
    }

    public void End()
    {
        var state = _current;
        _current = null;
        if (state == null) return;

        _keys.Clear();
        foreach (var pair in state.Changes)
            if (pair.Value.Pass != state.Pass) _keys.Add(pair.Key);
        for (int i = 0; i < _keys.Count; i++)
        {
            Revert(state.Changes[_keys[i]]);
            state.Changes.Remove(_keys[i]);
        }
    }

    /// <summary>
    /// The material's instance ID fills the upper 32 bits and the property ID the lower 32. Casting
    /// prop to uint stops a negative ID from sign-extending over the upper half.
    /// </summary>
    private static long KeyOf(Material mat, int prop)
        => ((long)mat.GetInstanceID() << 32) | (uint)prop;

    public void Color(Material mat, Color tint)
    {
        var state = _current;
        if (state == null || !mat.HasProperty(ColorId)) return;

        long key = KeyOf(mat, ColorId);
        if (!state.Changes.TryGetValue(key, out var change))
            state.Changes[key] = change = new Change { Mat = mat, Prop = ColorId, OldColor = mat.GetColor(ColorId) };
        change.Pass = state.Pass;
        change.Tint = tint;
        // Writing only on a difference avoids a redundant set when the same tint is repainted
        // every pass.
        if (mat.GetColor(ColorId) != tint) mat.SetColor(ColorId, tint);
    }

    public void Texture(Material mat, int prop, Color tint)
    {
        var state = _current;
        if (state == null || !mat.HasProperty(prop)) return;

        long key = KeyOf(mat, prop);
        state.Changes.TryGetValue(key, out var change);

        var now = mat.GetTexture(prop);
        Texture source;
        if (change != null && change.Tinted != null && now && now == change.Tinted.Tex)
        {
            // Still ours - never record our own copy as the new source, or each pass would
            // recolour its own result again. Switching tints works from the source.
            source = change.Source;
            if (change.Tint == tint || !source) { change.Pass = state.Pass; return; }
        }
        else
        {
            // If the slot holds one of our copies, read the texture BEHIND it, so the copy
            // is retired rather than recolouring itself.
            source = now;
            if (now && _byTexture.TryGetValue(now.GetInstanceID(), out var old)) source = old.Source;
        }

        // A white tint or a missing source produces no copy and falls into the restore branch
        // below.
        var tinted = source && tint != UnityEngine.Color.white ? TintedFor(source, tint) : null;

        // Only now let go of the previous copy, so a source change can never drop it to
        // zero and destroy it out from under its own replacement.
        if (change?.Tinted != null) Release(change.Tinted);

        if (tinted == null)
        {
            // Puts the source back only when the slot currently shows one of the copies; a texture
            // set by something else is left alone.
            if (source && now && now != source && _byTexture.ContainsKey(now.GetInstanceID()))
                mat.SetTexture(prop, source);
            // The record is dropped without Revert, because its copy was already released above.
            if (change != null) state.Changes.Remove(key);
            return;
        }

        if (now != tinted.Tex) mat.SetTexture(prop, tinted.Tex);
        // The count is raised after the release above, so re-selecting the same copy leaves its
        // count unchanged.
        tinted.Users++;
        if (change == null)
            state.Changes[key] = change = new Change { Mat = mat, Prop = prop, IsTexture = true };
        change.Source = source;
        change.Tinted = tinted;
        change.Tint = tint;
        change.Pass = state.Pass;
    }

    private static void Revert(Change change)
    {
        var mat = change.Mat;
        if (mat)
        {
            if (!change.IsTexture)
            {
                // Only if we still own the slot - anything else that has since set another
                // colour on the same material is not ours to undo.
                if (mat.GetColor(change.Prop) == change.Tint)
                    mat.SetColor(change.Prop, change.OldColor);
            }
            else if (change.Tinted != null && change.Source &&
                     mat.GetTexture(change.Prop) == change.Tinted.Tex)
            {
                mat.SetTexture(change.Prop, change.Source);
            }
        }
        // The copy is released whether or not the material was restored, and Tinted is then
        // cleared so a second Revert cannot release it again.
        if (change.Tinted != null) Release(change.Tinted);
        change.Tinted = null;
    }

    private static void Release(Tinted tinted)
    {
        tinted.Users--;
        // For example, with keepUnused at 30 and a count that reaches zero at 100 s, DestroyUnused
        // keeps the copy until 130 s.
        if (tinted.Users <= 0) tinted.UnusedSince = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Reverts and forgets every owner that is gone or that <paramref name="keep"/> rejects.
    /// </summary>
    public void ForgetExcept(System.Func<Object, bool> keep)
    {
        List<Object> gone = null;
        foreach (var owner in _owners.Keys)
            if (!owner || !keep(owner)) (gone ?? (gone = new List<Object>())).Add(owner);
        if (gone == null) return;

        foreach (var owner in gone)
        {
            foreach (var change in _owners[owner].Changes.Values) Revert(change);
            _owners.Remove(owner);
        }
    }

    /// <summary>
    /// Rejects every owner, so every recorded change is reverted and every owner record is dropped.
    /// </summary>
    public void ForgetAll() => ForgetExcept(static _ => false);

    public void DestroyUnused(float keepUnused)
    {
        List<Tinted> dying = null;
        float now = Time.realtimeSinceStartup;
        foreach (var tinted in _tinted.Values)
        {
            if (tinted.Users > 0) continue;
            // A copy whose source has been destroyed is removed at once, since no material can be
            // restored to that source; any other unused copy waits keepUnused seconds.
            if (now - tinted.UnusedSince < keepUnused && tinted.Source) continue;
            (dying ?? (dying = new List<Tinted>())).Add(tinted);
        }
        if (dying == null) return;

        foreach (var tinted in dying)
        {
            _tinted.Remove(tinted.Key);
            if (tinted.Tex) { _byTexture.Remove(tinted.Tex.GetInstanceID()); _destroy(tinted.Tex); }
        }
    }

    public void Dispose()
    {
        ForgetAll();
        // Destroys every copy regardless of its user count, after ForgetAll has restored the
        // materials.
        foreach (var tinted in _tinted.Values) if (tinted.Tex) _destroy(tinted.Tex);
        _tinted.Clear();
        _byTexture.Clear();
    }

    private Tinted TintedFor(Texture source, Color tint)
    {
        var key = new TintKey(source, tint);
        if (_tinted.TryGetValue(key, out var tinted))
        {
            // A cached copy whose texture was destroyed elsewhere is discarded and rebuilt.
            if (tinted.Tex) return tinted;
            _tinted.Remove(key);
        }

        int id = source.GetInstanceID();
        if (_failed.Contains(id)) return null;

        try
        {
            var tex = Recolour(source, tint);
            tex.name = "tinted_" + source.name;
            // The copy starts with zero users, and Texture increments the count right after this
            // returns.
            tinted = new Tinted { Key = key, Source = source, Tex = tex, UnusedSince = Time.realtimeSinceStartup };
            _tinted[key] = tinted;
            _byTexture[tex.GetInstanceID()] = tinted;
            return tinted;
        }
        catch (System.Exception e)
        {
            // Compressed formats, unreadable textures and so on - leave the piece natural.
            _failed.Add(id);
            _logError($"Could not recolor texture '{source.name}': {e.Message}");
            return null;
        }
    }

    public static Texture2D Recolour(Texture source, Color tint)
    {
        int w = source.width, h = source.height;
        bool mips = source.mipmapCount > 1;

        // Blitting into an ARGB32 render texture and reading it back gives a CPU-readable copy.
        // ReadPixels reads from RenderTexture.active, so that is switched to the temporary here
        // and restored in the finally block.
        var temp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
        var previous = RenderTexture.active;
        Texture2D tex;
        try
        {
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            tex = new Texture2D(w, h, TextureFormat.ARGB32, mips);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
        }

        var pixels = tex.GetPixels32();
        // Uses Rec. 601 luma weights. For example, tint (1, 0, 0) has tintLum 0.299; a grey pixel
        // of 128 has lum of about 0.502 and a scale of about 1.68, and it comes out as (255, 0, 0)
        // after clamping.
        float tintLum = 0.299f * tint.r + 0.587f * tint.g + 0.114f * tint.b;
        for (int i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            float lum = (0.299f * px.r + 0.587f * px.g + 0.114f * px.b) / 255f;
            // A near-black tint, with luma at most 0.001, gives a scale of 0, so every pixel
            // becomes black with its alpha kept.
            float scale = tintLum > 0.001f ? lum / tintLum : 0f;
            pixels[i] = new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.r * scale) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.g * scale) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(tint.b * scale) * 255f),
                px.a);
        }
        tex.SetPixels32(pixels);
        tex.Apply(mips, false);     // rebuild mips only where the source has them
        tex.filterMode = source.filterMode;
        tex.wrapMode = source.wrapMode;
        tex.anisoLevel = source.anisoLevel;
        return tex;
    }
}
