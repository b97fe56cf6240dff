/*
 * Steps animated textures on a timer and repaints renderer slots with the current frame. Add
 * records a slot and starts a clock for its first material only if none exists yet. Update
 * advances each due clock, catching up over missed intervals, then asks the slot's world builder
 * for that frame's material and swaps it into each slot whose clock moved.
 */
using System.Collections.Generic;

using UnityEngine;

public sealed class I76TextureAutoplay : MonoBehaviour
{
	// One entry per renderer slot. Clocks are keyed by the slot's first material, so every
	// slot that shares a first material steps together; each entry re-paints its own renderer
	private readonly List<(I76WorldBuilder World, Renderer Renderer, int Slot, Material First)> shown
		= new List<(I76WorldBuilder World, Renderer Renderer, int Slot, Material First)>();

	private readonly Dictionary<Material, (float interval, int frames, float next, int frame)> clocks
		= new Dictionary<Material, (float interval, int frames, float next, int frame)>();

	public void Add(I76WorldBuilder p_world, Renderer p_renderer, int p_slot, Material p_first,
		float p_interval, int p_frames)
	{
		shown.Add((p_world, p_renderer, p_slot, p_first));
		if (clocks.ContainsKey(p_first) == false)
		{
			// A later Add with the same first material keeps the existing interval and frame
			// count.
			clocks[p_first] = (p_interval, p_frames, Time.time + p_interval, 0);
		}
	}

	private void Update()
	{
		// Keys are copied because the loop writes back into the dictionary.
		List<Material> steppers = new List<Material>(clocks.Keys);
		HashSet<Material> advanced = null;
		foreach (Material entry in steppers)
		{
			(float step, int total, float next, int frame) = clocks[entry];
			if (Time.time < next == false)
			{
				// With interval 0.1, next 1.0 and time 1.25, this steps three times, leaving next
				// 1.3.
				while (next <= Time.time)
				{
					next += step;
					frame = (frame < total - 1 ? frame + 1 : 0);
				}
				clocks[entry] = (step, total, next, frame);
				(advanced ?? (advanced = new HashSet<Material>())).Add(entry);
			}
		}
		if (advanced == null)
		{
			return;
		}
		// Walks backwards so removing destroyed renderers does not skip entries.
		for (int index = shown.Count - 1; index >= 0; --index)
		{
			var (world, target, slot, first) = shown[index];
			if (target == null)
			{
				shown.RemoveAt(index);
				continue;
			}
			if (advanced.Contains(first) == false)
			{
				continue;
			}
			Material frame = world.TextureFrame(first, clocks[first].frame);
			if (frame == null)
			{
				continue;
			}
			// Unity hands back a copy, so the edited array must be assigned back.
			Material[] materials = target.sharedMaterials;
			if (slot < materials.Length)
			{
				materials[slot] = frame;
			}
			target.sharedMaterials = materials;
		}
	}
}
