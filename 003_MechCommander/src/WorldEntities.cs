using System;
using System.Collections.Generic;
using System.Diagnostics;
using Demech2;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Finishes a world's shapes once they are built and optionally draws its static meshes as entities.
/// </summary>
public sealed class WorldEntities : MonoBehaviour
{
	/// <summary>
	/// The shapes are built after Attach, so finishing waits at least this many frames and then
	/// until ShapeEntities reports ready.
	/// </summary>
	private const int FramesToWait = 2;

	private static int s_generation;
	private int generation;
	private SceneModel world;
	public bool DoubleSided; // underwater strikes
	public static bool StaticsAsEntities;
	public bool Converted { get; private set; }

	/// <summary>Non-animated meshes drawn per-entity instead of per renderer; <see cref="StaticsAsEntities"/>.</summary>
	public IReadOnlyDictionary<Renderer, List<Entity>> Entities => byRenderer;

	/// <summary>
	/// Starts a new world generation and resets the shared shape, effect and shot state.
	/// </summary>
	public static void Prepare()
	{
		// OnDestroy resets shared state only when its generation still matches, so destroying an
		// old world after a new one has started leaves the new one alone.
		s_generation++;
		BandRenderer.RemoveObjects();
		ShapeEntities.Reset();
		Demech2.Effects.FirstEffects();
		Demech2.Shots.FirstShots();
		ShapeRegistry.Reset();
	}

	/// <summary>
	/// Attaches to a freshly built world; a few frames later, once the shapes are built, the world
	/// is finished off in <see cref="LateUpdate"/>.
	/// </summary>
	public static WorldEntities Attach(SceneModel p_world)
	{
		SimShapeObject.Root = p_world.transform;
		WorldEntities entities = p_world.gameObject.AddComponent<WorldEntities>();
		entities.generation = s_generation;
		entities.world = p_world;
		return entities;
	}

	private void LateUpdate()
	{
		if (!Converted && (--framesLeft <= 0) && ShapeEntities.Ready)
		{
			foreach (ShapeBands bands in world.GetComponentsInChildren<ShapeBands>())
				if (!bands.EnsureBuilt())
					return;
			Converted = true;
			SoccerArena.Tint(world);
			if (DoubleSided)
				MakeDoubleSided();
			EffectVisuals.BuildPendingShapes();
			ShotVisuals.BuildPendingShapes();
			world.RegisterShapes();
			if (StaticsAsEntities)
				SetStatics(true);
		}
	}

	/// <summary>Turns off backface culling on every material outside the players and the sky.</summary>
	private void MakeDoubleSided()
	{
		List<Transform> skins = new List<Transform>();
		foreach (Player player in world.Players)
			if (player.m_model != null)
				skins.Add(player.m_model.transform);
		if (world.Sky != null) skins.Add(world.Sky);
		if (world.SkyDome != null) skins.Add(world.SkyDome);
		HashSet<Material> done = new HashSet<Material>();
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
		{
			// Players and the sky keep their culling.
			if (skins.Exists(p_root => renderer.transform.IsChildOf(p_root)))
				continue;
			if (renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
				renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
			foreach (Material material in renderer.sharedMaterials)
				if (material != null && done.Add(material) && material.HasProperty("_DoubleSidedEnable"))
				{
					material.SetFloat("_DoubleSidedEnable", 1);
					material.SetFloat("_DoubleSidedNormalMode", 0);
					material.SetFloat("_CullMode", 0);
					material.SetFloat("_CullModeForward", 0);
					WorldFade.Validate(material);
				}
		}
	}

	/// <summary>
	/// Switches the world's non-animated meshes between per-entity and per-renderer drawing.
	/// </summary>
	public void SetStatics(bool p_asEntities)
	{
		if (!Converted || p_asEntities == staticsConverted)
			return;
		staticsConverted = p_asEntities;
		if (!p_asEntities)
		{
			foreach (KeyValuePair<Renderer, List<Entity>> pair in byRenderer)
			{
				ShapeEntities.Destroy(pair.Value);
				// A renderer may already be destroyed; its entities are still released.
				if (pair.Key != null)
					pair.Key.enabled = true;
			}
			byRenderer.Clear();
			return;
		}
		foreach (SceneModel.StaticEntry entry in world.Statics)
			if (entry.Mesh != null && entry.Mesh.gameObject.activeInHierarchy && !FaceColorCycler.Cycled.Contains(entry.Mesh)
				&& !world.IsAnimated(entry.Node)
				&& !(world.Sky != null && entry.Mesh.IsChildOf(world.Sky)))
				ShapeEntities.AddStatic(entry.Mesh, byRenderer);
	}

	/// <summary>
	/// Destroys the entities drawn for the renderers under a mesh.
	/// </summary>
	public void RemoveStatic(Transform p_mesh)
	{
		foreach (Renderer renderer in p_mesh.GetComponentsInChildren<Renderer>(true))
			if (byRenderer.TryGetValue(renderer, out List<Entity> list))
			{
				ShapeEntities.Destroy(list);
				byRenderer.Remove(renderer);
			}
	}

	/// <summary>Applies a base colour to every entity drawn for the renderer.</summary>
	public void SetTint(Renderer p_renderer, Color? p_color)
	{
		if (!byRenderer.TryGetValue(p_renderer, out List<Entity> entities))
			return;
		foreach (Entity entity in entities)
			ShapeEntities.SetBaseColor(entity, p_color);
	}

	private void OnDestroy()
	{
		if (generation == s_generation)
		{
			BandRenderer.RemoveObjects();
			ShapeEntities.Reset();
			Demech2.Effects.FirstEffects();
			Demech2.Shots.FirstShots();
			ShapeRegistry.Reset();
			CombatSession.End();
			SimShapeObject.Root = null;
		}
	}

	private int framesLeft = FramesToWait;
	private bool staticsConverted;
	private readonly Dictionary<Renderer, List<Entity>> byRenderer = new Dictionary<Renderer, List<Entity>>();
}
