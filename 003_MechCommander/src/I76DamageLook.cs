/*
 * Switches a vehicle model's numbered parts between up to four damage looks, each registered as
 * its own set of mesh renderers, and mirrors each choice to an optional cockpit view. Register
 * must run for each look before Set, because it sizes the per-part state array. Set and Hide both
 * enable only the renderers whose look matches the part's remembered state, unless everything is
 * hidden. InitTextures reads a VTF resource and .tmt files into per-side texture names.
 * SetSideTexture then swaps animated material frames on parts whose names end in that side's
 * suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class I76DamageLook : MonoBehaviour {
    /// <summary>
    /// Indexed as [look][part index] and holding four looks, so Register with a look of 4 or more
    /// throws.
    /// </summary>
    private readonly List<Renderer>[][] parts = new List<Renderer>[4][];
    private readonly List<string> names = new List<string>();
    /// <summary>
    /// Current look per part index; ShowIntact writes -1 here so that the following Set cannot skip
    /// as unchanged.
    /// </summary>
    private int[] shown = Array.Empty<int>();
    /// <summary>
    /// Side indices line up with SideTextures; sides 1 and 2 share the BDYM suffix, so both act on
    /// the same parts.
    /// </summary>
    private static readonly string[] SideParts = ["BDYF", "BDYM", "BDYM", "BDYB", "BDYT"];
    private static readonly string[][] SideTextures = [["V1 FT FT", "V1 FT LF", "V1 FT RT", "V1 FT TP", "V1 FT UN", "V5 FT TP"], ["V1 MD LF"], ["V1 MD RT"], ["V1 BK BK", "V1 BK LF", "V1 BK RT", "V1 BK TP", "V1 BK UN"], ["V1 TP TP"]];
    private static readonly string[] VtfSides = ["FT", "BK", "RT", "LF", "TP", "UN"];
    /// <summary>
    /// Byte offsets inside the VTFC chunk data, each followed by six 13-byte names in VtfSides
    /// order; for example, MD RT starts at 107 + 2 * 13 = 133.
    /// </summary>
    private static readonly (string Block, int Offset)[] VtfBlocks = [("FT", 29), ("MD", 107), ("BK", 185), ("TP", 263)];
    private readonly HashSet<string>[] sideTextures = new HashSet<string>[5];
    /// <summary>
    /// First-seen materials per renderer, so frame lookups always start from the original material
    /// rather than from a frame already swapped in.
    /// </summary>
    private readonly Dictionary<Renderer, Material[]> built = [];
    private bool hidden;
    public I76CockpitDamage Cockpit;
    private I76WorldBuilder world;

    public bool Hidden { get { return hidden; } }

    private bool Visible(int pSet, int pState) { return !hidden && pSet == pState; }

    public void Register(int pState, Transform pRoot, List<I76Part> pParts) {
        // Case-insensitive, and the first node found keeps a duplicated name; inactive children
        // are included.
        Dictionary<string, Transform> nodes = new(StringComparer.OrdinalIgnoreCase);
        Transform[] all = pRoot.GetComponentsInChildren<Transform>(true);
        foreach (Transform node in all)
            if (node != pRoot && !nodes.ContainsKey(node.name))
                nodes[node.name] = node;
        List<Renderer>[] list = new List<Renderer>[pParts.Count];

        for (int i = 0; i < pParts.Count; i++) {
            list[i] = [];
            string name = pParts[i].Name;
            while (names.Count <= i) names.Add(null);
            if (string.IsNullOrEmpty(name) || name.Equals("NULL", StringComparison.OrdinalIgnoreCase)) continue;
            if (names[i] == null) names[i] = name;
            // Only a MeshRenderer on the matched node itself is collected, not renderers on its
            // children.
            if (nodes.TryGetValue(name, out Transform node) && node.TryGetComponent(out MeshRenderer renderer))
                list[i].Add(renderer);
        }

        parts[pState] = list;
        // Grows to the largest part count registered; new slots start at 0.
        if (shown.Length < pParts.Count) Array.Resize(ref shown, pParts.Count);
    }

    public void ShowIntact() {
        for (int i = 0; i < shown.Length; i++) {
            shown[i] = -1;
            Set(i, 0);
        }
    }

    public void Set(int pIndex, int pState) {
        // Ignores out-of-range indices and a repeat of the current look, so the cockpit is only
        // told about real changes.
        if (pIndex < 0 || pIndex >= shown.Length || shown[pIndex] == pState) return;
        shown[pIndex] = pState;
        if (Cockpit != null) Cockpit.Set(pIndex, pState);
        for (int set = 0; set < parts.Length; set++) {
            if (parts[set] == null || pIndex >= parts[set].Length) continue;
            foreach (Renderer renderer in parts[set][pIndex])
                renderer.enabled = Visible(set, pState);
        }
    }

    public void Hide(bool pHidden) {
        if (hidden == pHidden) return;
        hidden = pHidden;
        // Weapon models are hidden and shown together with the body when that component is
        // present.
        GetComponent<I76WeaponModels>()?.Hide(pHidden);
        for (int set = 0; set < parts.Length; set++)
            if (parts[set] != null)
                for (int i = 0; i < parts[set].Length && i < shown.Length; i++)
                    foreach (Renderer renderer in parts[set][i])
                        renderer.enabled = Visible(set, shown[i]);
    }

    public void InitTextures(I76WorldBuilder pWorld, I76Resources pResources, string pVtf) {
        world = pWorld;
        Dictionary<string, string> catalog = new(StringComparer.OrdinalIgnoreCase);
        byte[] vtf = string.IsNullOrEmpty(pVtf) ? null : pResources.Read(pVtf);
        if (vtf != null)
            foreach ((string tag, int dataOffset, _) in I76Catalog.Chunks(vtf)) {
                if (tag != "VTFC") continue;
                foreach ((string block, int offset) in VtfBlocks)
                    for (int i = 0; i < VtfSides.Length; i++) {
                        int name = dataOffset + offset + i * 13;
                        if (name + 13 <= vtf.Length)
                            catalog["V1 " + block + " " + VtfSides[i]] = I76Catalog.Text(vtf, name, 13);
                    }
            }

        for (int side = 0; side < SideTextures.Length; side++) {
            sideTextures[side] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string request in SideTextures[side]) {
                // Falls back to the request key itself when the catalog has no entry, or its entry
                // is empty or "null".
                string named = catalog.TryGetValue(request, out string value) && value.Length > 0 && !value.Equals("null", StringComparison.OrdinalIgnoreCase) ? value : request;
                string key = Path.GetFileNameWithoutExtension(named) + ".tmt";
                byte[] data = pResources.Exists(key) ? pResources.Read(key) : null;
                // Keeps only .tmt data of at least 72 bytes and collects the 8-byte name at offset
                // 64, which is later compared with an animated material's first texture.
                if (data != null && data.Length >= 72) sideTextures[side].Add(I76Catalog.Text(data, 64, 8));
            }
        }
    }

    public void SetSideTexture(int pSide, int pFrame) {
        // Does nothing until InitTextures has set the world and found at least one texture for
        // this side.
        if (world == null || pSide < 0 || pSide >= SideParts.Length || sideTextures[pSide] == null || sideTextures[pSide].Count == 0) return;
        for (int i = 0; i < names.Count; i++) {
            if (names[i] == null || !names[i].EndsWith(SideParts[pSide], StringComparison.OrdinalIgnoreCase)) continue;
            for (int set = 0; set < parts.Length; set++) {
                if (parts[set] == null || i >= parts[set].Length) continue;
                foreach (Renderer renderer in parts[set][i]) {
                    if (renderer == null) continue;
                    if (!built.TryGetValue(renderer, out Material[] original)) built[renderer] = original = renderer.sharedMaterials;
                    Material[] materials = renderer.sharedMaterials;
                    bool changed = false;
                    for (int j = 0; j < original.Length && j < materials.Length; j++)
                        if (world.AnimatedInfo(original[j], out string[] textures, out _) && textures.Length > 0 && sideTextures[pSide].Contains(textures[0])) {
                            Material next = world.TextureFrame(original[j], pFrame);
                            if (next != null && next != materials[j]) { materials[j] = next; changed = true; }
                        }
                    // Reassigns the array only when a slot actually changed.
                    if (changed) renderer.sharedMaterials = materials;
                }
            }
        }
    }

    public void SetSide(int pSide, int pState) {
        if (pSide < 0 || pSide >= SideParts.Length) return;
        for (int i = 0; i < names.Count; i++)
            if (names[i] != null && names[i].EndsWith(SideParts[pSide], StringComparison.OrdinalIgnoreCase))
                Set(i, pState);
    }

    /// <summary>
    /// Puts every part into look 3, the last of the four look sets.
    /// </summary>
    public void Wreck() { for (int i = 0; i < shown.Length; i++) Set(i, 3); }
}

/// <summary>
/// Shows, per part index, one optional cockpit renderer for each of four damage states, registered
/// through Add with every look renderer starting disabled. Set hides the intact renderer whenever
/// the chosen state has an entry and enables only that state's look.
/// </summary>
public sealed class I76CockpitDamage : MonoBehaviour {
    private readonly Dictionary<int, (Renderer Intact, bool[] Exists, Renderer[] Look)> parts = [];

    public void Add(int pIndex, int pState, Renderer pIntact, Renderer pLook) {
        if (!parts.TryGetValue(pIndex, out (Renderer Intact, bool[] Exists, Renderer[] Look) value)) {
            value = (pIntact, new bool[4], new Renderer[4]);
            parts[pIndex] = value;
        }
        value.Exists[pState] = true;
        value.Look[pState] = pLook;
        if (pLook != null) pLook.enabled = false;
    }

    public void Set(int pIndex, int pState) {
        if (!parts.TryGetValue(pIndex, out (Renderer Intact, bool[] Exists, Renderer[] Look) value) || pState < 0 || pState >= value.Exists.Length) return;
        // An Add call for a state marks it as existing even with a null look, so the intact
        // renderer is hidden for it without anything taking its place.
        if (value.Intact != null) value.Intact.enabled = !value.Exists[pState];
        for (int i = 0; i < value.Look.Length; i++)
            if (value.Look[i] != null) value.Look[i].enabled = i == pState;
    }
}
