/*
 * Chooses how a face's material id and its frame's texture become transparency, based on the
 * archive version: MWVersion1 gets the software rules and every other version the card rules. Both
 * Texture methods build an RGBA32 copy of the source once, with colours bled into the clear
 * pixels, carry over its filter, wrap and aniso settings and logical size, and cache the copy
 * keyed by the source texture. The two shared instances are static, so their caches persist across
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;
using Demech2;
using MWImporter;
using MWImporter.BWD;
using static MWImporter.MWArchive;

public abstract class TransparentFaceRules {
  public abstract bool IsTransparent(int p_materialId);
  public abstract Texture2D Texture(BWDBmpj p_frame);

  public static readonly TransparentFaceRules Software = new SoftwareTransparentFaceRules();
  public static readonly TransparentFaceRules Card = new CardTransparentFaceRules();

  public static TransparentFaceRules For(ArchiveVersion p_version) =>
      p_version == ArchiveVersion.MWVersion1 ? Software : Card;

  public static void BleedIntoClear(Color32[] p_pixels, int p_width, int p_height) => CelPixels.BleedIntoClear(p_pixels, p_width, p_height);
}

/// <summary>Software rules: pixels marked clear in the frame's index pixels get zero alpha.</summary>
public sealed class SoftwareTransparentFaceRules : TransparentFaceRules {
  private const byte Clear = 255;

  /// <summary>
  /// Bits 4 to 6 must all be set: 0x75 is transparent, while 0x65 is not.
  /// </summary>
  public override bool IsTransparent(int p_materialId) => (p_materialId & 0b01110000) == 0b01110000;

  public override Texture2D Texture(BWDBmpj p_frame) {
    var reference = p_frame.TextureReference;
    bool replaced = reference.replaced;
    // A replaced reference already carries its transparency, so the index mask below is skipped
    // for it.
    Texture2D source = replaced ? reference.transparentTexture : reference.texture;
    byte[] xel = reference.xelPixels;
    // With no mask and no replacement, the source is returned unchanged; a null source gives null.
    if (source == null || (xel == null && !replaced)) return source;
    // A cached copy that has since been destroyed compares equal to null and is built again.
    if (keyed.TryGetValue(source, out Texture2D clear) && clear != null) return clear;
    Color32[] pixels = source.GetPixels32();
    // Index 255 clears alpha; the loop stops at whichever of the pixels and the mask is shorter.
    for (int i = 0; !replaced && i < pixels.Length && i < xel.Length; ++i)
      if (xel[i] == Clear) pixels[i].a = 0;
    // Bilinear across the edge would smear the clear colour's own hue with the mask's zero alpha
    TransparentFaceRules.BleedIntoClear(pixels, source.width, source.height);
    clear = new Texture2D(source.width, source.height, TextureFormat.RGBA32, source.mipmapCount > 1) { name = source.name + " clear" };
    clear.filterMode = source.filterMode;
    clear.wrapMode = source.wrapMode;
    clear.anisoLevel = source.anisoLevel;
    clear.SetPixels32(pixels);
    clear.Apply();
    TextureMods.CopyLogicalSize(source, clear);
    keyed[source] = clear;
    return clear;
  }

  private readonly Dictionary<Texture2D, Texture2D> keyed = new Dictionary<Texture2D, Texture2D>();
}

/// <summary>Card rules: material ids 128-191 are translucent.</summary>
public sealed class CardTransparentFaceRules : TransparentFaceRules {
  /// <summary>
  /// The range is ids 128 to 191; each one outside it counts as opaque.
  /// </summary>
  public override bool IsTransparent(int p_materialId) => p_materialId >= 128 && p_materialId < 192;

  /// <summary>The frame's transparent texture with its colours bled into the clear pixels.</summary>
  public override Texture2D Texture(BWDBmpj p_frame) {
    Texture2D source = p_frame.TextureReference.transparentTexture;
    if (source == null) return null;
    // Cached per source texture, so each transparent texture is bled only once while its copy
    // survives.
    if (bled.TryGetValue(source, out Texture2D bleed) && bleed != null) return bleed;
    Color32[] pixels = source.GetPixels32();
    TransparentFaceRules.BleedIntoClear(pixels, source.width, source.height);
    bleed = new Texture2D(source.width, source.height, TextureFormat.RGBA32, source.mipmapCount > 1) { name = source.name + " bled" };
    bleed.filterMode = source.filterMode;
    bleed.wrapMode = source.wrapMode;
    bleed.anisoLevel = source.anisoLevel;
    bleed.SetPixels32(pixels);
    bleed.Apply();
    TextureMods.CopyLogicalSize(source, bleed);
    bled[source] = bleed;
    return bleed;
  }

  private readonly Dictionary<Texture2D, Texture2D> bled = new Dictionary<Texture2D, Texture2D>();
}
