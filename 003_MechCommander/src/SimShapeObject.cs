/*
 * Wraps one shape object that the simulation positions in its own units. The object is backed by
 * an ECS entity when no Transform was given, or by a Unity Transform otherwise. Entities read and
 * write their LocalTransform component. Transforms registered in SimNodes use the node's world
 * pose. Other transforms go through the static Root, scaled by 100. Every setter calls Touch first
 * so SimInterpolation records the change. Show untracks a hidden object before it enables or
 * disables it.
 */
using UnityEngine;
using Demech2;

/// <summary>
/// One shape object the simulation owns, backed either by an entity or by a transform.
/// Transforms registered as simulation nodes report and take their node's world pose.
/// </summary>
public sealed class SimShapeObject : ISceneObject
{
	public readonly Unity.Entities.Entity Entity;
	public readonly Transform Transform;
	public Vector3 Center;
	public float Radius;
	public bool Fast;

	public bool Shown { get; private set; }

	public SimShapeObject(Unity.Entities.Entity p_entity, Vector3 p_center, float p_radius)
	{
		Entity = p_entity;
		Center = p_center;
		Radius = p_radius;
	}

	public SimShapeObject(Transform p_transform, Vector3 p_center, float p_radius)
	{
		Transform = p_transform;
		Center = p_center;
		Radius = p_radius;
		// Only transform-backed objects start with Shown matching their active state;
		// entity-backed objects start with Shown false until Show is called.
		Shown = p_transform != null && p_transform.gameObject.activeInHierarchy;
	}

	private bool IsEntity => Transform == null;

	/// <summary>
	/// Scene root of the shape objects; simulation units are a hundredth of a scene unit.
	/// </summary>
	public static Transform Root;
	/// <summary>
	/// Example: with no Root, simulation point (250, 0, -100) becomes scene point (2.5, 0, -1).
	/// With a Root, that result is then placed in Root's space. ToUnits below undoes both steps.
	/// </summary>
	private static Vector3 ToUnity(Vector3 p_units)
		=> Root != null ? Root.TransformPoint(p_units / 100f) : p_units / 100f;
	private static Vector3 ToUnits(Vector3 p_world)
		=> (Root != null ? Root.InverseTransformPoint(p_world) : p_world) * 100f;
	private static Quaternion RootRotation => Root != null ? Root.rotation : Quaternion.identity;

	public Vector3 Position => IsEntity
		? ToUnits(ShapeEntities.Manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity).Position)
		: SimNodes.TryGet(Transform, out SimNode node)
			? node.World.Translation.ToFloat()
			: ToUnits(Transform.position);
	public Quaternion Rotation => IsEntity
		? Quaternion.Inverse(RootRotation) * (Quaternion)ShapeEntities.Manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity).Rotation
		: SimNodes.TryGet(Transform, out SimNode node)
			? node.World.ToQuaternion()
			: Quaternion.Inverse(RootRotation) * Transform.rotation;
	/// <summary>
	/// Unlike Position and Rotation, this matrix is in scene space. For transforms it ignores any
	/// SimNode, and for entities it takes the component pose without applying Root.
	/// </summary>
	public Matrix4x4 WorldMatrix
	{
		get
		{
			if (!IsEntity)
			{
				return Transform.localToWorldMatrix;
			}
			Unity.Transforms.LocalTransform pose = ShapeEntities.Manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
			return Matrix4x4.TRS(pose.Position, pose.Rotation, Vector3.one * pose.Scale);
		}
	}

	public void SetPosition(Vector3 p_units)
	{
		Touch();
		if (!IsEntity)
		{
			if (SimNodes.TryGet(Transform, out SimNode node))
			{
				node.SetWorldPosition(FixVec.FromFloat(p_units));
			}
			else Transform.position = ToUnity(p_units);
			return;
		}
		Unity.Entities.EntityManager manager = ShapeEntities.Manager;
		Unity.Transforms.LocalTransform scenePose = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
		scenePose.Position = ToUnity(p_units);
		manager.SetComponentData(Entity, scenePose);
	}
	public void SetRotation(Quaternion p_rotation)
	{
		// Root's rotation is added only for the scene paths. A SimNode instead receives the
		// simulation-space rotation in both its SimRotation and Quaternion forms, and it keeps its
		// current translation.
		Quaternion sceneRotation = RootRotation * p_rotation;
		Touch();
		if (!IsEntity)
		{
			if (SimNodes.TryGet(Transform, out SimNode node))
			{
				node.SetWorldPose(node.World.Translation, SimRotation.FromQuaternion(p_rotation), p_rotation);
			}
			else Transform.rotation = sceneRotation;
			return;
		}
		Unity.Entities.EntityManager manager = ShapeEntities.Manager;
		Unity.Transforms.LocalTransform scenePose = manager.GetComponentData<Unity.Transforms.LocalTransform>(Entity);
		scenePose.Rotation = sceneRotation;
		manager.SetComponentData(Entity, scenePose);
	}
	public void Move(Vector3 p_units) => SetPosition(Position + p_units);
	/// <summary>
	/// The turn is multiplied on the right, so p_degrees rotate about the object's own axes.
	/// </summary>
	public void Rotate(Vector3 p_degrees) => SetRotation(Rotation * Quaternion.Euler(p_degrees));

	public float GetBounds(out Vector3 p_center)
	{
		// Center is a local offset, so it is rotated into simulation space before being added to
		// Position.
		p_center = Position + Rotation * Center;
		return Radius;
	}

	private void Touch()
	{
		if (IsEntity)
		{
			SimInterpolation.Touch(Entity, false, true);
		}
		else
		{
			SimInterpolation.Touch(Transform, false, true, Fast);
		}
	}

	public void Show(bool p_shown)
	{
		Shown = p_shown;
		if (!p_shown)
		{
			if (IsEntity) SimInterpolation.Untrack(Entity);
			else SimInterpolation.Untrack(Transform);
		}
		if (!IsEntity)
		{
			if (Transform != null) Transform.gameObject.SetActive(p_shown);
			return;
		}
		Unity.Entities.EntityManager manager = ShapeEntities.Manager;
		// The entity is checked for existence first, because it may already be gone.
		if (manager.Exists(Entity)) manager.SetEnabled(Entity, p_shown);
	}

	public void Detach()
	{
		// Only transforms can be reparented. The transform keeps its world position under Root,
		// and then any SimNode registered for it is detached.
		if (IsEntity || Transform == null) return;
		Transform.SetParent(Root, true);
		if (SimNodes.TryGet(Transform, out SimNode node)) node.Detach();
	}

	Transform ISceneObject.Transform => Transform;
	Vector3 ISceneObject.Center => Center;
	float ISceneObject.Radius => Radius;
	Shape ISceneObject.Shape => ShapeRegistry.Of(Transform);

	bool ISceneObject.GetNodePose(out FixVec p_position, out long[] p_rotation)
	{
		// Succeeds only for transforms registered as SimNodes; otherwise it outputs a default
		// position and a null rotation.
		if (Transform != null && SimNodes.TryGet(Transform, out SimNode node))
		{
			SimPose pose = node.World;
			p_position = pose.Translation;
			p_rotation = pose.RotationQ30();
			return true;
		}
		p_position = default(FixVec);
		p_rotation = null;
		return false;
	}

	bool ISceneObject.SetNodePose(FixVec p_position, long[] p_rotation, Quaternion p_turn)
	{
		if (Transform == null || !SimNodes.TryGet(Transform, out SimNode node))
		{
			return false;
		}
		node.SetWorldPose(p_position, p_rotation, p_turn);
		return true;
	}

	/// <summary>
	/// Bounding sphere of a shape ready for spawning: the smallest sphere about the
	/// center of its corner bounds, under the given scale and offset.
	/// </summary>
	public static float ShapeBounds(WtbShape p_shape, Vector3 p_scale, Vector3 p_offset, out Vector3 p_center)
	{
		p_center = Vector3.zero;
		// A null or vertex-less shape gives radius zero and a zero center.
		if (p_shape == null || p_shape.Vertices.Length == 0) return 0;
		System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>(p_shape.Vertices.Length);
		foreach (WtbShape.Vertex vertex in p_shape.Vertices)
		{
			points.Add(Vector3.Scale(new Vector3(vertex.X, vertex.Y, vertex.Z), p_scale) + p_offset);
		}
		// Min and max start from a real point rather than zero, so the bounds stay correct even
		// when every point lies on one side of the origin.
		Vector3 min = points[points.Count - 1];
		Vector3 max = min;
		foreach (Vector3 point in points)
		{
			min = Vector3.Min(min, point);
			max = Vector3.Max(max, point);
		}
		// Example: points (0,0,0), (2,0,0) and (0,4,0) give the center (1,2,0). Each point is the
		// square root of 5 from it, so the radius is about 2.24.
		p_center = (max + min) * 0.5f;
		float squared = 0;
		foreach (Vector3 point in points)
		{
			squared = Mathf.Max(squared, (point - p_center).sqrMagnitude);
		}
		return Mathf.Sqrt(squared);
	}
}
