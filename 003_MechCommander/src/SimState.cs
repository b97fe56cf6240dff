/*
 * Turns the whole simulation into a stream of numbered values that can be hashed, written to a
 * deflated blob, or read back into the live objects. Hash, Write, Read and RootHashes each collect
 * the roots, number them in a fixed order on a fresh Walker, then run the phase groups in order;
 * one set of walking methods serves all three modes, and the Walker decides whether each value is
 * mixed, written or read. Objects reached by reference get ids in first-visit order, so a write
 * and a later read must meet the same roots and fields in the same order. Field lists and the node
 * and shape orders are cached in static fields shared by every pass.
 */
using System;
using System.Collections.Generic;
using Demech2;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// Snapshots, restores and hashes the simulation, so a reel that has diverged can
/// be put back to an earlier point, or the place where it went wrong found.
///
/// Everything is found by reflection rather than written out.
/// <see cref="Opaque"/>, <see cref="Shallow"/>, <see cref="FreshOnRead"/> and
/// <see cref="Excluded"/> say how the walk treats a type or field.
/// </summary>
public static class SimState
{
	/// <summary>Leaf types that are given back as they were.</summary>
	private static readonly HashSet<string> Opaque = new HashSet<string>
	{
		"TerrainHeight",
		"MapGround",
		"WtbShape",
		"PrjFile",
		"AiScripts+Script",
		"Reel",
		"SceneModel+WorldSettings",
		"GridObject",
		"Formation",
		"SceneModel+Block",
	};

	/// <summary>
	/// Types of which only the primitive, enum and string fields are walked.
	/// </summary>
	private static readonly HashSet<string> Shallow = new HashSet<string>
	{
		"CollisionShape",
		"SimShapeObject",
	};

	/// <summary>
	/// Types made fresh on read, even where an object of the same type is already
	/// in place; the walk then fills in their fields.
	/// </summary>
	private static readonly HashSet<string> FreshOnRead = new HashSet<string>
	{
		"Mech+AiRule",
	};

	/// <summary>
	/// Fields the walk does not touch, as type key and field name.
	/// </summary>
	private static readonly HashSet<string> Excluded = new HashSet<string>
	{
		"MechPilot.liveTwist", "MechPilot.livePitch", "MechPilot.liveTick",
		"MechPilot.liveSyncClock", "MechPilot.liveRunning",
		"SimNode.worldVersion", "SimNode.world", "MotionPlayer.m_isLocal",
		"World.m_starSides", "Team.m_side",
		"SimShapeObject.<Shown>k__BackingField",
		"MechPilot.Sim",
		"Mech.m_host", "Mech.m_terrain", "MotionPlayer.m_soundHost",
		"AmbientSoundTask.sounds", "AmbientSoundTask.m_source", "ColorCycleTask.host",
		"ShapeCollision.g_sceneShapes",
		"Shape.hasPose",
		"CombatSession.Career",
		"SimMain.g_aimedShape",
		"SimMain.g_hitFadePending", "SimMain.g_hitFadeCount",
		"SimMain.g_criticalHeatWarned", "SimMain.g_criticalHeatWarningTime",
		"SimMain.g_localMechDestroyed", "SimMain.g_ejectStarted",
		"SimMain.g_localPlayerId",
		"SimMain.g_terrain", "SimMain.g_world", "SimMain.g_mechs",
		"CombatSession.KillCount",
		"EditionEffects.TitaniumEffectInfo", "EditionEffects.GblEffectInfo", "EditionEffects.MercsEffectInfo",
		"EffectVisuals.CameraEnabled", "EffectVisuals.s_cameraActive",
		"EffectVisuals.s_cameraEffect", "EffectVisuals.s_cameraLight",
		"EffectVisuals.DetailLevel",
		"Effects.g_impactFx",
		"EffectVisuals.s_pending", "EffectVisuals.s_pendingOrder",
		"Shots.g_shots", "Shots.g_lastLocalMissile", "Shots.g_trackedShot",
		"Shots.g_hasTrackedView", "Shots.g_trackedPosition", "Shots.g_trackedHeading",
		"ShotVisuals.s_pending", "ShotVisuals.s_pendingOrder",
		"EffectVisuals.s_templates",
		"EditionEffects.TitaniumEffectRadius",
		"EffectVisuals.s_loggedRadii", "ShotVisuals.TitaniumShotRadius", "ShotVisuals.s_loggedRadii",
		"Targeting.g_inspectResult", "Targeting.s_inspectShown",
		"Mech.g_collisionSoundPlayed",
		"EditionWeapons.g_netWeaponFired",
		"MechPilot.s_block",
		"Mech.g_manualWeaponCycle",
		"StarOrders.s_orderer", "SceneModel.InertDiagEnabled", "SceneModel.s_running",
		"ShapeCollision.g_colliders", "ShapeCollision.g_hitNormal",
		"ShapeCollision.g_segmentNormal", "Mech.g_segmentNormal",
		"MechPilot.remembered",
	};

	/// <summary>The types whose static fields are walked, in this order.</summary>
	private static readonly Type[] StaticTypes = new[]
	{
		typeof(SimMain), typeof(Effects), typeof(Shots), typeof(StarOrders),
		typeof(Targeting), typeof(Mech), typeof(SceneModel), typeof(Objectives),
		typeof(ShapeCollision), typeof(Debris), typeof(MechPilot), typeof(CombatSession),
		typeof(EffectVisuals), typeof(ShotVisuals), typeof(SquadRadio),
	};

	/// <summary>
	/// The world's fields that are walked: on the scene model for
	/// <c>SceneModel</c>, otherwise on its simulated world.
	/// </summary>
	private static readonly (Type type, string field)[] WorldFields = new[]
	{
		(typeof(World), "m_navs"),
		(typeof(World), "m_players"),
		(typeof(SceneModel), "Statics"),
		(typeof(World), "m_gameThings"),
		(typeof(World), "m_teams"),
		(typeof(World), "m_currentObjective"),
		(typeof(World), "m_objectiveAnnounced"),
		(typeof(World), "m_missions"),
		(typeof(World), "m_objectiveCount"),
		(typeof(World), "m_ext"),
	};

	/// <summary>
	/// Cache of FieldsOf results, keyed by exact type; an entry is added on the first walk of a
	/// type and kept for the rest of the process.
	/// </summary>
	private static readonly Dictionary<Type, System.Reflection.FieldInfo[]> s_fields
		= new Dictionary<Type, System.Reflection.FieldInfo[]>();

	/// <summary>
	/// Cached sorted order of the sim nodes and the count it was built for, with -1 meaning no
	/// order yet. Roots rebuilds it only when the count changes, so a swap of nodes that keeps the
	/// count reuses the old order until ResetOrders is called.
	/// </summary>
	private static List<SimNode> s_nodeOrder;
	private static int s_nodeCount = -1;
	/// <summary>
	/// The same caching for collision shapes, keyed by the shape count.
	/// </summary>
	private static List<CollisionShape> s_shapeOrder;
	private static int s_shapeCount = -1;
	/// <summary>
	/// Written first in every blob, and checked first by Read, which rejects a blob that does not
	/// start with it.
	/// </summary>
	private const int Magic = 0x4D4B5353;   // "MKSS"

	/// <summary>
	/// Every type named above, and every field named above, has to name something
	/// now. A rename would otherwise become an exclusion that quietly protects
	/// nothing.
	/// </summary>
	private static void ValidateOnce()
	{
		// The flag is set before the check runs, so the check happens at most once per process
		// however many passes call Roots.
		if (s_validated) return;
		s_validated = true;

		// Each stale key is logged as an error but the walk still goes on; a stale exclusion
		// simply matches no field.
		foreach (string key in UnresolvedKeys())
		{
			Debug.LogError("SimState: key " + key + " names no type or field");
		}
	}

	/// <summary>
	/// One entry per <see cref="Opaque"/>, <see cref="Shallow"/>,
	/// <see cref="FreshOnRead"/>, <see cref="Excluded"/> and
	/// <see cref="WorldFields"/> member that names no loaded type or field.
	/// Lookup runs over the game's assemblies and the importer's, by type key.
	/// </summary>
	private static List<string> UnresolvedKeys()
	{
		// Maps a simple type key to every loaded type with that key; it holds a list because two
		// namespaces can hold types with the same simple or nested name.
		Dictionary<string, List<Type>> types = new Dictionary<string, List<Type>>();

		// True when any type under the key declares the field itself, static or instance, of any
		// visibility; DeclaredOnly matches the way FieldsOf and WalkStatics build their keys from
		// the declaring type.
		bool HasField(string p_type, string p_field)
		{
			List<Type> sibling;
			if (!types.TryGetValue(p_type, out sibling)) return false;
			foreach (Type t in sibling)
			{
				if (t.GetField(p_field, System.Reflection.BindingFlags.Public
					| System.Reflection.BindingFlags.NonPublic
					| System.Reflection.BindingFlags.Instance
					| System.Reflection.BindingFlags.Static
					| System.Reflection.BindingFlags.DeclaredOnly) != null) return true;
			}
			return false;
		}

		// Types from the importer's assembly count too, so names such as PrjFile can appear in the
		// opaque set.
		foreach (System.Reflection.Assembly assembly in new[] { typeof(SimState).Assembly, typeof(Mech).Assembly, typeof(MWImporter.PrjFile).Assembly })
		{
			Type[] loaded;
			// When some types fail to load, the ones that did load are still used; the failed ones
			// come back as null and are skipped below.
			try { loaded = assembly.GetTypes(); }
			catch (System.Reflection.ReflectionTypeLoadException error) { loaded = error.Types; }
			foreach (Type t in loaded)
			{
				if (t == null) continue;
				string name = TypeKey(t);
				List<Type> list;
				if (!types.TryGetValue(name, out list)) types[name] = list = new List<Type>();
				list.Add(t);
			}
		}

		List<string> unresolved = new List<string>();
		// For these three sets a type under the key is enough.
		foreach (HashSet<string> set in new[] { Opaque, Shallow, FreshOnRead })
		{
			foreach (string name in set)
			{
				if (!types.ContainsKey(name)) unresolved.Add(name);
			}
		}

		foreach (string key in Excluded)
		{
			// The key is split at its first dot into type key and field name; a key with no dot,
			// or one that starts with a dot, is reported as unresolved.
			int dot = key.IndexOf('.');
			if (dot <= 0 || !HasField(key.Substring(0, dot), key.Substring(dot + 1))) unresolved.Add(key);
		}

		foreach ((Type type, string field) in WorldFields)
		{
			// WorldFields entries are reported with a suffix so they can be told apart from
			// exclusions.
			if (!HasField(TypeKey(type), field)) unresolved.Add(TypeKey(type) + "." + field + " (WorldFields)");
		}

		// Ordinal sorting keeps the logged order the same from run to run.
		unresolved.Sort(StringComparer.Ordinal);
		return unresolved;
	}
	private static bool s_validated;

	/// <summary>The number of phase groups the state is walked in.</summary>
	public const int GroupCount = 9;

	/// <summary>The names of the phase groups, by index.</summary>
	public static readonly string[] GroupNames = new string[]
	{
		"clock+random", "statics", "world", "mechs",
		"shots", "effects", "motion+tasks", "shapes",
		"nodes",
	};

	/// <summary>
	/// Every Nth step given to <see cref="Hash"/> also walks the groups the other
	/// steps skip (<see cref="IsFullOnly"/>).
	/// </summary>
	public const int FullEvery = 10;

	/// <summary>
	/// Whether a phase group is walked by <see cref="Hash"/> only on every
	/// <see cref="FullEvery"/>th step.
	/// </summary>
	private static bool IsFullOnly(int p_group)
	{
		// Groups 2, 7 and 8 are world, shapes and nodes in GroupNames.
		return p_group == 2 || p_group == 7 || p_group == 8;
	}

	/// <summary>A type's simple name, with its declaring type's for a nested one.</summary>
	private static string TypeKey(Type p_type)
	{
		// A nested type gets a key such as "Mech+AiRule", matching the entries in the sets above;
		// for deeper nesting only the innermost declaring type is kept.
		if (!p_type.IsNested) return p_type.Name;
		return p_type.DeclaringType.Name + "+" + p_type.Name;
	}

	/// <summary>The instance fields walked for a type, base types included, in a fixed order.</summary>
	private static System.Reflection.FieldInfo[] FieldsOf(Type p_type)
	{
		System.Reflection.FieldInfo[] cached;
		// Keyed by the exact type, so a derived type gets its own list that includes its bases'
		// fields.
		if (s_fields.TryGetValue(p_type, out cached)) return cached;

		List<System.Reflection.FieldInfo> fields = new List<System.Reflection.FieldInfo>();
		// Shallow is decided by the walked type's key and then applies to the fields of its base
		// types as well.
		bool shallow = Shallow.Contains(TypeKey(p_type));
		// Climbs the base chain but stops at object, ValueType and MonoBehaviour, so the engine's
		// own fields on a MonoBehaviour are never walked.
		for (Type t = p_type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ValueType); t = t.BaseType)
		{
			foreach (System.Reflection.FieldInfo field in t.GetFields(System.Reflection.BindingFlags.DeclaredOnly
				| System.Reflection.BindingFlags.Instance
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic))
			{
				// Exclusions are keyed by the declaring type, so an entry for a base-class field
				// hides it in every derived type too.
				if (Excluded.Contains(TypeKey(t) + "." + field.Name)) continue;
				// In a shallow type, struct, class, array and collection fields are left out; only
				// primitives, enums and strings remain.
				if (shallow && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum && field.FieldType != typeof(string)) continue;
				if (Skipped(field.FieldType)) continue;
				fields.Add(field);
			}
		}

		// Reflection gives no fixed field order, so fields are sorted by declaring type name and
		// field name; writer and reader then meet them in the same order.
		fields.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.Name + "." + a.Name, b.DeclaringType.Name + "." + b.Name));
		cached = fields.ToArray();
		s_fields[p_type] = cached;
		return cached;
	}

	/// <summary>Types the walk never enters: engine objects, delegates, reflection, pointers and native data.</summary>
	private static bool Skipped(Type p_type)
	{
		// MechPilot and SceneModel are engine objects but are still walked, since they are roots
		// of the state.
		if (typeof(UnityEngine.Object).IsAssignableFrom(p_type) && p_type != typeof(MechPilot) && p_type != typeof(SceneModel)) return true;
		if (typeof(Delegate).IsAssignableFrom(p_type) || typeof(System.Reflection.MemberInfo).IsAssignableFrom(p_type)) return true;
		if (p_type.IsPointer || p_type == typeof(IntPtr) || p_type == typeof(UIntPtr)) return true;

		string space = p_type.Namespace ?? "";
		// Native containers and rendering data are left alone; the prefix test also catches their
		// sub-namespaces.
		if (space.StartsWith("Unity.Collections") || space.StartsWith("Unity.Entities") || space.StartsWith("UnityEngine.Rendering")) return true;
		if (p_type == typeof(MaterialPropertyBlock)) return true;
		return false;
	}

	/// <summary>
	/// Walks one value of the given declared type and returns what the caller should store: the
	/// value passed in for Hash and Write, the value from the stream for Read. The path only labels
	/// mismatch notes.
	/// </summary>
	private static object Walk(Walker p_w, object p_value, Type p_type, string p_path)
	{
		if (p_type.IsEnum)
		{
			// Enums travel as 64-bit integers, and a null enum value counts as 0.
			long number = p_w.Int(p_value != null ? Convert.ToInt64(p_value) : 0L);
			if (p_w.Mode != Mode.Read) return p_value;
			return Enum.ToObject(p_type, number);
		}

		if (p_type.IsPrimitive) return Primitive(p_w, p_value, p_type);
		if (p_type == typeof(string)) return p_w.Str((string)p_value);
		// Decimals are neither hashed nor stored; the current value is kept.
		if (p_type == typeof(decimal)) return p_value;
		// Skipped types keep their value and take no room in the stream.
		if (Skipped(p_type)) return p_value;

		if (p_type.IsValueType)
		{
			Type underlying = Nullable.GetUnderlyingType(p_type);
			if (underlying != null)
			{
				// A presence flag comes first; when it reads false the nullable becomes null and
				// nothing more is read for it.
				if (!p_w.Bool(p_value != null)) return null;
				return Walk(p_w, p_value ?? Activator.CreateInstance(underlying), underlying, p_path);
			}

			// A missing struct is built from its default so its fields can still be walked or
			// filled.
			object boxed = p_value ?? Activator.CreateInstance(p_type);
			foreach (System.Reflection.FieldInfo field in FieldsOf(p_type))
			{
				object value = Walk(p_w, field.GetValue(boxed), field.FieldType, p_path);
				// SetValue on the boxed copy changes the box itself, which is what gets returned;
				// the caller stores it back into its own field or element.
				if (p_w.Mode == Mode.Read) field.SetValue(boxed, value);
			}

			return boxed;
		}

		return Reference(p_w, p_value, p_type, p_path);
	}

	private static object Primitive(Walker p_w, object p_value, Type p_type)
	{
		if (p_type == typeof(float))
		{
			// Floats are stored widened to double and narrowed again on read.
			double value = p_w.Float(p_value != null ? (float)p_value : 0f);
			if (p_w.Mode != Mode.Read) return p_value;
			return (float)value;
		}

		if (p_type == typeof(double))
		{
			double value = p_w.Float(p_value != null ? (double)p_value : 0d);
			if (p_w.Mode != Mode.Read) return p_value;
			return value;
		}

		if (p_type == typeof(bool))
		{
			bool value = p_w.Bool(p_value != null && (bool)p_value);
			if (p_w.Mode != Mode.Read) return p_value;
			return value;
		}

		// Every other primitive travels as a long. A ulong above long.MaxValue becomes a negative
		// long and is cast back to the same ulong on read; a char goes through its code point.
		long raw = p_value == null ? 0L
			: p_type == typeof(ulong) ? (long)(ulong)p_value
			: p_type == typeof(char) ? (char)p_value
			: Convert.ToInt64(p_value);
		long read = p_w.Int(raw);
		if (p_w.Mode != Mode.Read) return p_value;
		if (p_type == typeof(ulong)) return (ulong)read;
		if (p_type == typeof(char)) return (char)read;
		// Covers the remaining integer types by converting the long back to the field's own type.
		return Convert.ChangeType(read, p_type);
	}

	/// <summary>
	/// A reference is written as a tag: 0 null, 1 a new object with its type and
	/// contents, 2 an object already numbered, 3 an object kept as it is.
	/// </summary>
	private static object Reference(Walker p_w, object p_value, Type p_type, string p_path)
	{
		// The key comes from the runtime type when there is a value, so a field declared as a base
		// type still honours Opaque for the actual object; the declared type is checked as well.
		string key = TypeKey(p_value?.GetType() ?? p_type);
		bool opaque = Opaque.Contains(key) || Opaque.Contains(TypeKey(p_type));

		if (p_w.Mode != Mode.Read)
		{
			if (p_value == null)
			{
				// Hash and Write share this branch: Int writes the tag in Write mode and mixes it
				// in Hash mode.
				p_w.Int(0);
				return null;
			}

			if (opaque)
			{
				// Opaque objects put only the tag in the stream; their contents neither affect the
				// hash nor get restored.
				p_w.Int(3);
				return p_value;
			}

			int id;
			// An object seen before, root or not, is written by id, so shared objects and cycles
			// come back as a single object.
			if (p_w.Ids.TryGetValue(p_value, out id))
			{
				p_w.Int(2);
				p_w.Int(id);
				return p_value;
			}

			// An object of a registered type that was not numbered, such as a shot left out of a
			// hash pass, is kept as it is instead of being written as new.
			if (IsRegisteredType(p_value.GetType()))
			{
				p_w.Int(3);
				return p_value;
			}

			// Register runs before Contents so that a reference back to this object from inside
			// its own contents is written as an id; the reader takes its slot at the same point.
			p_w.Int(1);
			p_w.TypeToken(p_value.GetType());
			p_w.Register(p_value);
			Contents(p_w, p_value, p_value.GetType(), p_path);
			return p_value;
		}

		// In Read mode the argument is ignored and the tag comes from the stream.
		long tag = p_w.Int(0);
		if (tag == 0) return null;
		if (tag == 2)
		{
			int index = (int)p_w.Int(0);
			// An id is used only when it is in range and its object fits the declared type;
			// otherwise the current value stays and the mismatch is counted.
			if (index >= 0 && index < p_w.Objects.Count && p_type.IsInstanceOfType(p_w.Objects[index])) return p_w.Objects[index];
			p_w.Note(string.Format("{0}: reference {1} unresolved", p_path, index));
			return p_value;
		}

		// Tag 3 keeps whatever the field holds now.
		if (tag == 3) return p_value;

		// TypeToken reads the index, and also the name the first time a type appears.
		Type type = p_w.TypeOf(p_w.TypeToken(typeof(object)));
		if (type == null)
		{
			p_w.Note(p_path + ": unknown type");
			throw new System.IO.InvalidDataException("SimState: unknown type at " + p_path);
		}

		object target = p_value;
		// The object in place is reused when its type matches exactly; otherwise, or for
		// FreshOnRead types, a new one is made.
		if (target == null || target.GetType() != type || FreshOnRead.Contains(TypeKey(type)))
		{
			target = Make(p_w, type, p_path);
		}

		// The slot is taken before the contents are read, at the same point where the writer
		// numbered the object, so ids inside the contents point at the right slots.
		int slot = p_w.Objects.Count;
		p_w.Objects.Add(target);
		object result = Contents(p_w, target, type, p_path);
		// For arrays Contents can return a different object than the one passed in, so the slot
		// and the id are set from the result.
		p_w.Objects[slot] = result;
		if (result != null) p_w.Ids[result] = slot;
		return result;
	}

	/// <summary>Types whose instances are numbered as roots and never written as new objects.</summary>
	private static bool IsRegisteredType(Type p_type)
	{
		// These are the kinds of object Number registers as roots; an instance of one that was not
		// registered is written as kept, never as new.
		return p_type == typeof(MechPilot) || p_type == typeof(Mech) || p_type == typeof(SceneModel)
			|| p_type == typeof(World) || p_type == typeof(Player) || p_type == typeof(Shot)
			|| p_type == typeof(Effects.Effect) || p_type == typeof(SimNode) || p_type == typeof(MotionPlayer)
			|| p_type == typeof(CollisionShape);
	}

	private static object Make(Walker p_w, Type p_type, string p_path)
	{
		// Arrays are not made here; Contents builds them once it has read their length.
		if (p_type.IsArray) return null;
		// Counts the objects made, for the warning Read logs.
		p_w.Made++;
		try
		{
			System.Reflection.ConstructorInfo constructor = p_type.GetConstructor(System.Reflection.BindingFlags.Instance
				| System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			// A parameterless constructor, public or not, is preferred; without one, or when it
			// throws, the object is made with no constructor run and every field at its default.
			return constructor != null
				? constructor.Invoke(null)
				: System.Runtime.Serialization.FormatterServices.GetUninitializedObject(p_type);
		}
		catch (Exception)
		{
			return System.Runtime.Serialization.FormatterServices.GetUninitializedObject(p_type);
		}
	}

	/// <summary>
	/// Walks an object's contents into the stream or fills them from it, and returns the object to
	/// keep, which for arrays can be a new one.
	/// </summary>
	private static object Contents(Walker p_w, object p_target, Type p_type, string p_path)
	{
		if (p_type.IsArray)
		{
			Type element = p_type.GetElementType();
			Array array = p_target as Array;
			// Arrays of rank 2 and above go to GridContents.
			if (p_type.GetArrayRank() > 1) return GridContents(p_w, array, element, p_type.GetArrayRank(), p_path);

			// The length comes first; in Read mode it is taken from the stream.
			int length = (int)p_w.Int(array?.Length ?? 0);
			// A wrong-sized array is replaced by a new one holding the old prefix: a 4-element
			// array read with length 6 keeps elements 0 to 3 as the current values for their walk
			// and gets two defaults.
			if (p_w.Mode == Mode.Read && (array == null || array.Length != length))
			{
				Array resized = Array.CreateInstance(element, length);
				if (array != null) Array.Copy(array, resized, Math.Min(length, array.Length));
				array = resized;
			}

			for (int i = 0; i < length; i++)
			{
				object value = Walk(p_w, array.GetValue(i), element, p_path);
				if (p_w.Mode == Mode.Read) array.SetValue(value, i);
			}

			return array;
		}

		if (p_type.IsGenericType)
		{
			Type definition = p_type.GetGenericTypeDefinition();
			Type[] arguments = p_type.GetGenericArguments();
			if (definition == typeof(List<>)) return ListContents(p_w, (System.Collections.IList)p_target, arguments[0], p_path);
			if (definition == typeof(Dictionary<,>)) return DictionaryContents(p_w, (System.Collections.IDictionary)p_target, arguments[0], arguments[1], p_path);
			if (definition == typeof(HashSet<>)) return SetContents(p_w, p_target, arguments[0], p_path);
			// Other generic collections from this namespace are kept as they are and counted as
			// mismatches in every mode; their contents are never walked.
			if (definition.Namespace == "System.Collections.Generic")
			{
				p_w.Note(p_path + ": " + p_type.Name + " not covered");
				return p_target;
			}
		}

		// Plain classes and structs are walked field by field, with each field's name added to the
		// path.
		foreach (System.Reflection.FieldInfo field in FieldsOf(p_type))
		{
			object value = Walk(p_w, field.GetValue(p_target), field.FieldType, p_path + "." + field.Name);
			if (p_w.Mode == Mode.Read) field.SetValue(p_target, value);
		}

		return p_target;
	}

	private static object GridContents(Walker p_w, Array p_array, Type p_element, int p_rank, string p_path)
	{
		// Every dimension's length goes into the stream before any element.
		int[] lengths = new int[p_rank];
		bool fits = p_array != null;
		for (int d = 0; d < p_rank; d++)
		{
			lengths[d] = (int)p_w.Int(p_array?.GetLength(d) ?? 0);
			if (p_array != null && p_array.GetLength(d) != lengths[d]) fits = false;
		}

		Array grid = p_array;
		// A grid whose shape differs is replaced by a blank one; unlike one-dimensional arrays,
		// the old elements are not copied.
		if (p_w.Mode == Mode.Read && !fits) grid = Array.CreateInstance(p_element, lengths);

		int[] index = new int[p_rank];
		// An empty or absent grid has no elements, so a zero length is never divided by below.
		int count = grid?.Length ?? 0;
		// Elements go in row-major order with the last index fastest: with lengths 2 by 3, flat 4
		// gives index (1, 1).
		for (int flat = 0; flat < count; flat++)
		{
			int rest = flat;
			for (int d = p_rank - 1; d >= 0; d--)
			{
				index[d] = rest % lengths[d];
				rest /= lengths[d];
			}

			object value = Walk(p_w, grid.GetValue(index), p_element, p_path);
			if (p_w.Mode == Mode.Read) grid.SetValue(value, index);
		}

		return grid;
	}

	private static object ListContents(Walker p_w, System.Collections.IList p_list, Type p_element, string p_path)
	{
		// The count comes first, and a null list writes 0.
		int count = (int)p_w.Int(p_list != null ? p_list.Count : 0);
		// A null list is returned as null.
		if (p_list == null) return null;

		for (int i = 0; i < count; i++)
		{
			// Elements past the current end are walked from null.
			object current = i < p_list.Count ? p_list[i] : null;
			object value = Walk(p_w, current, p_element, p_path + "[" + i.ToString() + "]");
			if (p_w.Mode == Mode.Read)
			{
				// Existing slots are overwritten in place and missing ones appended, so the list
				// object keeps its identity for other references to it.
				if (i < p_list.Count) p_list[i] = value;
				else p_list.Add(value);
			}
		}

		// Extra trailing elements are dropped: a list of 5 read with count 3 loses its last 2.
		if (p_w.Mode == Mode.Read)
		{
			while (p_list.Count > count) p_list.RemoveAt(p_list.Count - 1);
		}

		return p_list;
	}

	/// <summary>Keys in a fixed order where they are comparable, as they come otherwise.</summary>
	private static IEnumerable<object> Sorted(System.Collections.IEnumerable p_keys)
	{
		List<object> keys = new List<object>();
		foreach (object key in p_keys) keys.Add(key);
		// Keys of different types, nulls and non-comparable keys compare as equal and keep no set
		// order; comparable keys are sorted so writer and reader visit them the same way whatever
		// the table's own order.
		keys.Sort((a, b) =>
		{
			IComparable comparable = a as IComparable;
			if (comparable == null || b == null || a.GetType() != b.GetType()) return 0;
			return comparable.CompareTo(b);
		});
		return keys;
	}

	private static object DictionaryContents(Walker p_w, System.Collections.IDictionary p_dict, Type p_key, Type p_value, string p_path)
	{
		// Dictionaries whose keys or values cannot be walked, or whose keys are root objects, are
		// marked with -1 and left alone; in Read mode the same call consumes the marker.
		if (Skipped(p_key) || Skipped(p_value) || IsRegisteredType(p_key))
		{
			p_w.Int(-1);
			return p_dict;
		}

		if (p_w.Mode != Mode.Read)
		{
			// A null dictionary is written with count 0 and no entries.
			p_w.Int(p_dict != null ? p_dict.Count : 0);
			if (p_dict == null) return null;
			foreach (object key in Sorted(p_dict.Keys))
			{
				// Each key is walked before its value, in Sorted order.
				Walk(p_w, key, p_key, p_path);
				Walk(p_w, p_dict[key], p_value, p_path + "[" + key?.ToString() + "]");
			}

			return p_dict;
		}

		// A negative count means the writer skipped the dictionary; a null dictionary here also
		// ends the read.
		int count = (int)p_w.Int(0);
		if (count < 0 || p_dict == null) return p_dict;

		List<ValueTuple<object, object>> entries = new List<ValueTuple<object, object>>();
		for (int i = 0; i < count; i++)
		{
			// Keys are read with no current value, so a reference key comes back as an id or as a
			// new object.
			object key = Walk(p_w, null, p_key, p_path);
			// The value is walked over the entry the dictionary holds now for that key, so an
			// existing value object is filled in place.
			object current = key != null && p_dict.Contains(key) ? p_dict[key] : null;
			entries.Add(ValueTuple.Create(key, Walk(p_w, current, p_value, p_path + "[" + key?.ToString() + "]")));
		}

		// Clearing waits until every entry is read, because the lookups above need the old
		// entries; entries with a null key are dropped.
		p_dict.Clear();
		foreach (ValueTuple<object, object> entry in entries)
		{
			if (entry.Item1 != null) p_dict[entry.Item1] = entry.Item2;
		}

		return p_dict;
	}

	private static object SetContents(Walker p_w, object p_set, Type p_element, string p_path)
	{
		// The same -1 marker as for dictionaries when elements cannot be walked or are root
		// objects.
		if (Skipped(p_element) || IsRegisteredType(p_element))
		{
			p_w.Int(-1);
			return p_set;
		}

		// Clear and Add are called through reflection on the closed set type, since the element
		// type is only known at run time.
		Type setType = typeof(HashSet<>).MakeGenericType(p_element);
		if (p_w.Mode != Mode.Read)
		{
			System.Collections.IEnumerable items = p_set as System.Collections.IEnumerable;
			List<object> ordered = new List<object>();
			if (items != null)
			{
				foreach (object item in Sorted(items)) ordered.Add(item);
			}

			p_w.Int(ordered.Count);
			foreach (object item in ordered) Walk(p_w, item, p_element, p_path);
			return p_set;
		}

		int count = (int)p_w.Int(0);
		// As with dictionaries, a negative count or a null set leaves the set untouched.
		if (count < 0 || p_set == null) return p_set;

		List<object> read = new List<object>();
		for (int i = 0; i < count; i++) read.Add(Walk(p_w, null, p_element, p_path));

		// The set is refilled only after all its elements have been read.
		setType.GetMethod("Clear").Invoke(p_set, null);
		System.Reflection.MethodInfo add = setType.GetMethod("Add");
		foreach (object item in read) add.Invoke(p_set, new object[] { item });
		return p_set;
	}

	private static void WalkStatics(Walker p_w, Type p_type)
	{
		// Only fields declared on the type itself; a base class's statics are walked only if that
		// base is listed in StaticTypes.
		List<System.Reflection.FieldInfo> fields = new List<System.Reflection.FieldInfo>(p_type.GetFields(System.Reflection.BindingFlags.DeclaredOnly
			| System.Reflection.BindingFlags.Static
			| System.Reflection.BindingFlags.Public
			| System.Reflection.BindingFlags.NonPublic));
		// Sorted by name so writer and reader meet the fields in the same order.
		fields.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

		foreach (System.Reflection.FieldInfo field in fields)
		{
			// Constants have no storage to walk, and excluded or skipped fields take no room in
			// the stream.
			if (field.IsLiteral || Excluded.Contains(TypeKey(p_type) + "." + field.Name) || Skipped(field.FieldType)) continue;
			// Auto-property backing fields holding a SceneModel are left out.
			if (field.Name.Contains("k__BackingField") && field.FieldType == typeof(SceneModel)) continue;
			// Under net rules these two fields are left out of the stream altogether, so
			// CombatSession.NetRules must have the same value when a blob is read as when it was
			// written.
			if (p_type == typeof(SimMain) && field.Name == "g_autoEject" && CombatSession.NetRules) continue;
			if (p_type == typeof(Debris) && field.Name == "g_localMechLost" && CombatSession.NetRules) continue;

			object value = Walk(p_w, field.GetValue(null), field.FieldType, TypeKey(p_type) + "." + field.Name);
			// Read-only statics are not reassigned, but the objects they hold have already been
			// filled in place by the walk.
			if (p_w.Mode == Mode.Read && !field.IsInitOnly) field.SetValue(null, value);
		}
	}

	/// <summary>Forgets the cached node and shape orders, so the next walk sorts them again.</summary>
	public static void ResetOrders()
	{
		// Nulling the orders and setting the counts to -1 makes Roots rebuild both on its next
		// call.
		s_nodeOrder = null;
		s_nodeCount = -1;
		s_shapeOrder = null;
		s_shapeCount = -1;
	}

	/// <summary>A transform's path from the root, with each level's sibling index.</summary>
	private static string PathOf(Transform p_transform)
	{
		// A missing transform gives an empty path, so such nodes sort first.
		if (p_transform == null) return "";
		List<string> parts = new List<string>();
		for (Transform t = p_transform; t != null; t = t.parent)
		{
			// The sibling index separates children that share a name, giving paths such as
			// "Root#0/Tank#3".
			parts.Add(t.name + "#" + t.GetSiblingIndex().ToString());
		}
		parts.Reverse();
		return string.Join("/", parts);
	}

	private static RootSet Roots()
	{
		// Runs the key check before the first walk of the process.
		ValidateOnce();
		RootSet roots = new RootSet { World = CombatSession.World };
		// Players come from the world, so with no world the player list stays empty.
		if (roots.World != null) roots.Players.AddRange(roots.World.Players);

		foreach (MechPilot mech in CombatSession.Mechs)
		{
			if (mech != null) roots.Mechs.Add(mech);
		}

		roots.Motions.AddRange(SimLoop.Players);

		int nodeCount = SimNodes.Count;
		// Rebuilt only when the number of nodes changes; sorting by transform path keeps the order
		// independent of the order nodes were added in.
		if (s_nodeOrder == null || nodeCount != s_nodeCount)
		{
			List<ValueTuple<string, SimNode>> keyed = new List<ValueTuple<string, SimNode>>();
			foreach (SimNode node in SimNodes.All) keyed.Add(ValueTuple.Create(PathOf(node.Transform), node));
			keyed.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
			s_nodeOrder = keyed.ConvertAll(k => k.Item2);
			s_nodeCount = nodeCount;
		}

		roots.Nodes = s_nodeOrder;

		List<CollisionShape> shapes = new List<CollisionShape>();
		foreach (CollisionShape shape in ShapeCollision.AllShapes) shapes.Add(shape);
		// Shapes are keyed by mesh path, kind, owner and part id, so shapes on the same mesh are
		// ordered by those values.
		if (s_shapeOrder == null || shapes.Count != s_shapeCount)
		{
			List<ValueTuple<string, CollisionShape>> keyed = new List<ValueTuple<string, CollisionShape>>();
			foreach (CollisionShape shape in shapes)
			{
				keyed.Add(ValueTuple.Create(PathOf(shape.Mesh) + ":" + shape.Kind.ToString() + ":" + shape.Owner.ToString() + ":" + shape.PartId.ToString(), shape));
			}
			keyed.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
			s_shapeOrder = keyed.ConvertAll(k => k.Item2);
			s_shapeCount = shapes.Count;
		}

		roots.Shapes = s_shapeOrder;
		return roots;
	}

	/// <summary>Numbers the roots in a fixed order, so references to them are written as ids.</summary>
	private static void Number(Walker p_w, RootSet p_roots)
	{
		// The scene model and its simulated world take ids 0 and 1 when both exist; Register adds
		// nothing for null or already numbered objects, so later ids shift with what is present.
		p_w.Register(p_roots.World);
		p_w.Register(p_roots.World?.Sim);
		foreach (Player player in p_roots.Players) p_w.Register(player);
		foreach (MechPilot mech in p_roots.Mechs)
		{
			p_w.Register(mech);
			p_w.Register(mech.Sim);
		}

		for (int i = 0; i < Shots.g_shots.Length; i++)
		{
			// A hash pass numbers only the shot slots Shots.Hashed accepts; Write and Read number
			// every shot, and empty slots add nothing.
			if (p_w.Mode != Mode.Hash || Shots.g_shots[i] == null || Shots.Hashed(i)) p_w.Register(Shots.g_shots[i]);
		}

		foreach (Effects.Effect effect in Effects.g_effects) p_w.Register(effect);
		foreach (MotionPlayer motion in p_roots.Motions) p_w.Register(motion);
		foreach (CollisionShape shape in p_roots.Shapes) p_w.Register(shape);
		// Nodes come last; this order must be the same in Write and Read, since ids in the stream
		// are positions in it.
		foreach (SimNode node in p_roots.Nodes) p_w.Register(node);
	}

	private static void WalkGroup(Walker p_w, RootSet p_roots, int p_group)
	{
		switch (p_group)
		{
			case 0:
			{
				// The clock and every entry of the random indexes go in as integers; in Read mode
				// the native array is written back one element at a time.
				int clock = (int)p_w.Int(SimClock.Current);
				if (p_w.Mode == Mode.Read) SimClock.SetCurrent(clock);
				NativeArray<int> indexes = SimRandom.Indexes;
				for (int i = 0; i < indexes.Length; i++)
				{
					int value = (int)p_w.Int(indexes[i]);
					if (p_w.Mode == Mode.Read) indexes[i] = value;
				}

				break;
			}
			case 1:
				foreach (Type type in StaticTypes) WalkStatics(p_w, type);
				break;
			case 2:
			{
				SceneModel world = p_roots.World;
				// The world flag keeps the stream in step when there is no world, in which case
				// nothing else is walked in this group.
				p_w.Bool(world != null);
				if (world == null) break;
				foreach ((Type type, string name) in WorldFields)
				{
					// SceneModel entries are read from the scene model, every other entry from its
					// simulated world.
					object owner = type == typeof(SceneModel) ? (object)world : world.Sim;
					System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Instance
						| System.Reflection.BindingFlags.Public
						| System.Reflection.BindingFlags.NonPublic);
					// A field that no longer exists is skipped silently here; ValidateOnce has
					// already logged it.
					if (field == null) continue;
					object value = Walk(p_w, field.GetValue(owner), field.FieldType, "World." + name);
					if (p_w.Mode == Mode.Read && !field.IsInitOnly) field.SetValue(owner, value);
				}

				break;
			}
			case 3:
				// The count and each player index are part of the stream and of the hash; Read
				// consumes them and relies on the header's mech count for matching.
				p_w.Int(p_roots.Mechs.Count);
				foreach (MechPilot mech in p_roots.Mechs)
				{
					p_w.Int(mech.Sim.m_player.m_index);
					MechContents(p_w, mech, "Mech" + mech.Sim.m_player.m_index.ToString());
					PlayerContents(p_w, mech.Sim.m_player);
				}

				break;
			case 4:
				for (int i = 0; i < Shots.g_shots.Length; i++)
				{
					Shot shot = Shots.g_shots[i];
					// In Hash mode only empty slots and shots that Shots.Hashed accepts are
					// walked, the same ones Number registered; Write and Read walk every slot.
					if (p_w.Mode != Mode.Hash || shot == null || Shots.Hashed(i))
					{
						// In Read mode the current slot, not the flag read here, decides whether
						// contents follow, so the slots must already match the blob, which
						// ShotVisuals.MatchSlots arranges before the walk.
						p_w.Bool(shot != null);
						if (shot != null) Contents(p_w, shot, typeof(Shot), "Shot" + i.ToString());
					}
				}

				break;
			case 5:
				for (int i = 0; i < Effects.g_effects.Length; i++)
				{
					Effects.Effect effect = Effects.g_effects[i];
					// Effects carry the same presence flag per slot, but every slot is walked in
					// every mode.
					p_w.Bool(effect != null);
					if (effect != null) Contents(p_w, effect, typeof(Effects.Effect), "Effect" + i.ToString());
				}

				break;
			case 6:
				p_w.Int(p_roots.Motions.Count);
				foreach (MotionPlayer motion in p_roots.Motions)
				{
					// Motions are walked in SimLoop.Players order, after their count.
					Contents(p_w, motion, typeof(MotionPlayer), "Motion" + motion.m_index.ToString());
				}

				// The detached tasks are walked as one object after all motions.
				Contents(p_w, SimLoop.DetachedTasks, typeof(TimedCallbackList), "DetachedTasks");
				break;
			case 7:
			{
				p_w.Int(p_roots.Shapes.Count);
				for (int i = 0; i < p_roots.Shapes.Count; i++)
				{
					Contents(p_w, p_roots.Shapes[i], typeof(CollisionShape), "Shape" + i.ToString());
				}

				// Only colliders that were numbered are written, by id.
				List<int> colliderIds = new List<int>();
				foreach (CollisionShape shape in ShapeCollision.Colliders)
				{
					int id;
					if (p_w.Ids.TryGetValue(shape, out id)) colliderIds.Add(id);
				}

				// In Read mode the count comes from the stream and each id below resolves against
				// the objects numbered so far; ids out of range or not naming a shape are left
				// out.
				int count = (int)p_w.Int(colliderIds.Count);
				List<CollisionShape> colliders = new List<CollisionShape>();
				for (int i = 0; i < count; i++)
				{
					int id = (int)p_w.Int(i < colliderIds.Count ? colliderIds[i] : 0);
					if (p_w.Mode == Mode.Read && id >= 0 && id < p_w.Objects.Count)
					{
						CollisionShape shape = p_w.Objects[id] as CollisionShape;
						if (shape != null) colliders.Add(shape);
					}
				}

				// The collider list is replaced only on read, after every id has been resolved.
				if (p_w.Mode == Mode.Read) ShapeCollision.RestoreColliders<CollisionShape>(colliders);
				break;
			}
			case 8:
				p_w.Int(p_roots.Nodes.Count);
				for (int i = 0; i < p_roots.Nodes.Count; i++)
				{
					Contents(p_w, p_roots.Nodes[i], typeof(SimNode), "Node" + i.ToString());
				}

				break;
		}
	}

	private static void MechContents(Walker p_w, MechPilot p_mech, string p_path)
	{
		// The pilot's contents go first, then its simulated mech under the ".Sim" path.
		Contents(p_w, p_mech, typeof(MechPilot), p_path);
		Contents(p_w, p_mech.Sim, typeof(Mech), p_path + ".Sim");
	}

	private static void PlayerContents(Walker p_w, Player p_player)
	{
		Contents(p_w, p_player, typeof(Player), "Player" + p_player.m_index.ToString());
	}

	/// <summary>
	/// Hashes each root of a group - each mech with its player, each shot, each
	/// effect, each node, or the group as a whole - with a fresh hash, so a
	/// divergence can be localized to a part of the state.
	/// </summary>
	public static List<ValueTuple<string, ulong>> RootHashes(int p_group)
	{
		// Roots are numbered exactly as in Hash, so the ids mixed into each root's hash match
		// those of a full hash pass.
		Walker w = new Walker { Mode = Mode.Hash };
		RootSet roots = Roots();
		Number(w, roots);
		List<ValueTuple<string, ulong>> result = new List<ValueTuple<string, ulong>>();

		void Run(string label, Action walk)
		{
			// Each root starts from the same seed, so its value does not carry the hashes of the
			// roots before it.
			w.Hash = 14695981039346656037UL;
			walk();
			result.Add(ValueTuple.Create(label, w.Hash));
		}

		// Earlier groups are walked first, so the objects they number keep the
		// ids a full walk gives them.
		for (int i = 0; i < p_group; i++) WalkGroup(w, roots, i);

		switch (p_group)
		{
			case 3:
				foreach (MechPilot mech in roots.Mechs)
				{
					// Each mech is labelled by its player's index and name.
					Run("mech " + mech.Sim.m_player.m_index + " (" + mech.Sim.m_player.m_name + ")", () =>
					{
						MechContents(w, mech, "");
						PlayerContents(w, mech.Sim.m_player);
					});
				}

				break;
			case 4:
				for (int i = 0; i < Shots.g_shots.Length; i++)
				{
					int slot = i;
					if (Shots.g_shots[slot] != null)
					{
						// Empty slots get no entry; each occupied shot is hashed here whether or
						// not Shots.Hashed accepts it.
						Run("shot " + slot, () => Contents(w, Shots.g_shots[slot], typeof(Shot), ""));
					}
				}

				break;
			case 5:
				for (int i = 0; i < Effects.g_effects.Length; i++)
				{
					int slot = i;
					if (Effects.g_effects[slot] != null)
					{
						Run("effect " + slot, () => Contents(w, Effects.g_effects[slot], typeof(Effects.Effect), ""));
					}
				}

				break;
			case 8:
				foreach (SimNode node in roots.Nodes)
				{
					// Nodes without a transform are labelled "?", and nodes sharing a name share a
					// label.
					Run("node " + (node.Transform != null ? node.Transform.name : "?"),
						() => Contents(w, node, typeof(SimNode), ""));
				}

				break;
			default:
				// Groups 0, 1, 2, 6 and 7 give one hash for the whole group.
				Run(GroupNames[p_group], () => WalkGroup(w, roots, p_group));
				break;
		}

		return result;
	}

	/// <summary>
	/// The given root's label and hash as sixteen lowercase hex digits, from
	/// <see cref="RootHashes"/>. Empty when no root has that label.
	/// </summary>
	public static string Describe(int p_group, string p_label)
	{
		System.Text.StringBuilder result = new System.Text.StringBuilder();
		foreach (ValueTuple<string, ulong> root in RootHashes(p_group))
		{
			// Every root with a matching label is appended, so duplicate labels, which nodes can
			// have, come out joined with no separator.
			if (root.Item1 != p_label) continue;
			result.Append(root.Item1).Append(' ').Append(root.Item2.ToString("x16"));
		}

		return result.ToString();
	}

	/// <summary>
	/// Writes the current state to a blob, nothing else changes. The blob is
	/// written uncompressed and deflated once at the end.
	/// </summary>
	public static byte[] Write()
	{
		RootSet roots = Roots();
		using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
		{
			// leaveOpen keeps the memory stream usable after the writer is disposed and flushed,
			// for the compression below.
			using (System.IO.BinaryWriter output = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
			{
				Walker w = new Walker { Mode = Mode.Write, W = output };
				// Header: the magic value, the root counts, the shot slot count, then each slot's
				// shot type with -1 for an empty slot; Read checks these before walking.
				output.Write(Magic);
				output.Write(roots.Mechs.Count);
				output.Write(roots.Nodes.Count);
				output.Write(roots.Shapes.Count);
				output.Write(Shots.g_shots.Length);
				foreach (Shot shot in Shots.g_shots) output.Write(shot != null ? shot.m_type : -1);
				// The roots are numbered before any contents are written.
				Number(w, roots);
				// Each group opens with a marker holding its index in the low bits, which Read
				// checks to find where the stream went out of step.
				for (int group = 0; group < GroupCount; group++)
				{
					output.Write(0x47000000 | group);   // group marker
					WalkGroup(w, roots, group);
				}
			}

			using (System.IO.MemoryStream compressed = new System.IO.MemoryStream())
			{
				using (System.IO.Compression.DeflateStream deflate =
					new System.IO.Compression.DeflateStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true))
				{
					// Disposing the deflate stream before ToArray flushes the last compressed
					// block; leaveOpen keeps the target stream readable for that.
					stream.WriteTo(deflate);
				}

				return compressed.ToArray();
			}
		}
	}

	/// <summary>
	/// Restores a blob written by <see cref="Write"/>, or says why it cannot be:
	/// the roots no longer match, or the stream no longer describes the objects.
	/// Prefabs and scene data are restored in place, so this only makes sense within
	/// one load of a map.
	/// </summary>
	public static bool Read(byte[] p_snapshot, out string p_problem)
	{
		p_problem = null;
		RootSet roots = Roots();
		using (System.IO.MemoryStream stream = new System.IO.MemoryStream(p_snapshot))
		using (System.IO.Compression.DeflateStream inflate =
			new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress))
		using (System.IO.MemoryStream plain = new System.IO.MemoryStream())
		{
			// The whole blob is inflated into memory before any parsing, so a corrupt deflate
			// stream fails here, before anything is restored.
			inflate.CopyTo(plain);
			plain.Position = 0;
			using (System.IO.BinaryReader input = new System.IO.BinaryReader(plain))
			{
				if (input.ReadInt32() != Magic)
				{
					p_problem = "not a snapshot";
					return false;
				}

				int mechCount = input.ReadInt32();
				int nodeCount = input.ReadInt32();
				int shapeCount = input.ReadInt32();
				// Only mech, node and shape counts are compared; shot slots are handled by
				// MatchSlots below.
				if (mechCount != roots.Mechs.Count || nodeCount != roots.Nodes.Count || shapeCount != roots.Shapes.Count)
				{
					p_problem = string.Format("roots differ: mechs {0}/{1}, nodes {2}/{3}, shapes {4}/{5}",
						mechCount, roots.Mechs.Count, nodeCount, roots.Nodes.Count, shapeCount, roots.Shapes.Count);
					return false;
				}

				int[] shotTypes = new int[input.ReadInt32()];
				for (int i = 0; i < shotTypes.Length; i++) shotTypes[i] = input.ReadInt32();
				// Before the walk, so the shot slots are matched to the saved types.
				ShotVisuals.MatchSlots(shotTypes);

				Walker w = new Walker { Mode = Mode.Read, R = input };
				// Numbering comes after MatchSlots, so the shots registered are the matched ones,
				// in the writer's order.
				Number(w, roots);
				try
				{
					for (int group = 0; group < GroupCount; group++)
					{
						int marker = input.ReadInt32();
						// A wrong marker means the previous group read more or less than was
						// written.
						if (marker != (0x47000000 | group))
						{
							throw new System.IO.InvalidDataException("group " + group + " out of step");
						}

						WalkGroup(w, roots, group);
					}
				}
				catch (Exception error) when (error is System.IO.InvalidDataException
					|| error is System.IO.EndOfStreamException || error is InvalidCastException)
				{
					// The stream no longer describes these objects. Say so
					// rather than running on from a half-restored world.
					p_problem = error.Message;
					return false;
				}

				// Runs only once every group has been read without error.
				SimNodes.Version++;
				foreach (SimNode node in roots.Nodes) node.Show();

				foreach (MechPilot mech in roots.Mechs) mech.AfterSnapshot();

				// Mismatches are the notes counted during the walk, such as unresolved references;
				// the load still returns true.
				if (w.Mismatches > 0)
				{
					Debug.LogWarning("SimState: snapshot loaded with " + w.Mismatches
						+ " mismatches (first: " + w.FirstMismatch + "), " + w.Made + " objects made");
				}

				return true;
			}
		}
	}

	/// <summary>
	/// One 64-bit FNV-1a value for the whole simulated state, and when
	/// <paramref name="p_groups"/> is given, the value of each group in
	/// <see cref="GroupNames"/> that it folds in.
	/// </summary>
	public static ulong Hash(int p_step, ulong[] p_groups)
	{
		RootSet roots = Roots();
		Walker w = new Walker { Mode = Mode.Hash };
		Number(w, roots);
		// Steps divisible by FullEvery walk every group: step 20 walks all nine, while step 23
		// leaves out world, shapes and nodes.
		bool full = p_step % FullEvery == 0;
		ulong total = 14695981039346656037UL;
		for (int i = 0; i < GroupCount; i++)
		{
			ulong hash = 0;
			// Groups not walked on this step are folded in as 0.
			if (full || !IsFullOnly(i))
			{
				// The seed differs per group, so two groups with the same contents still give
				// different values.
				w.Hash = 14695981039346656037UL + (ulong)i;
				WalkGroup(w, roots, i);
				hash = w.Hash;
			}

			// Only as many entries as the array holds are filled, and skipped groups get 0.
			if (p_groups != null && i < p_groups.Length) p_groups[i] = hash;
			// Group hashes are folded into the total one FNV step each, in group order.
			unchecked { total = (total ^ hash) * 1099511628211UL; }
		}
		return total;
	}

	/// <summary>Compares objects by identity.</summary>
	private sealed class RefComparer : IEqualityComparer<object>
	{
		public static readonly RefComparer Instance = new RefComparer();

		public bool Equals(object a, object b)
		{
			// Reference equality, so objects that override Equals are still numbered once per
			// instance.
			return a == b;
		}

		public int GetHashCode(object o)
		{
			// The identity hash ignores any GetHashCode override, matching Equals above.
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
		}
	}

	/// <summary>One pass over the state: hashing, writing or reading it.</summary>
	private sealed class Walker
	{
		/// <summary>
		/// Mode decides whether each call mixes, writes or reads; W is set only for Write and R
		/// only for Read.
		/// </summary>
		public Mode Mode;
		public System.IO.BinaryWriter W;
		public System.IO.BinaryReader R;
		/// <summary>
		/// The FNV-1a offset basis; Hash and RootHashes reset it for each group or root.
		/// </summary>
		public ulong Hash = 14695981039346656037UL;
		public int Made;
		public int Mismatches;
		public string FirstMismatch;
		/// <summary>
		/// Object to id; Objects is the reverse map, and an id is a position in it.
		/// </summary>
		public readonly Dictionary<object, int> Ids = new Dictionary<object, int>(RefComparer.Instance);
		public readonly List<object> Objects = new List<object>();
		/// <summary>
		/// Type names by token, plus the reverse lookup used when writing.
		/// </summary>
		public readonly List<string> Types = new List<string>();
		public readonly Dictionary<string, int> TypeIndex = new Dictionary<string, int>();

		public void Mix(ulong p_value)
		{
			// One FNV-1a step over the whole 64-bit value at once, not one per byte.
			Hash ^= p_value;
			Hash *= 1099511628211UL;
		}

		public void Note(string p_what)
		{
			Mismatches++;
			if (FirstMismatch == null) FirstMismatch = p_what;
		}

		public int Register(object p_object)
		{
			// Null and already numbered objects are ignored and give -1.
			if (p_object == null || Ids.ContainsKey(p_object)) return -1;
			Ids[p_object] = Objects.Count;
			Objects.Add(p_object);
			return Objects.Count - 1;
		}

		public long Int(long p_value)
		{
			switch (Mode)
			{
				case Mode.Hash:
					// Negative values are mixed as their two's-complement bit pattern.
					Mix((ulong)p_value);
					return p_value;
				case Mode.Write:
					W.Write(p_value);
					return p_value;
				default:
					// In Read mode the argument is ignored and the next 64-bit value of the stream
					// is returned.
					return R.ReadInt64();
			}
		}

		public bool Bool(bool p_value)
		{
			// A bool takes a full 64-bit integer in the stream; on read any nonzero value counts
			// as true.
			return Int(p_value ? 1 : 0) != 0;
		}

		public double Float(double p_value)
		{
			switch (Mode)
			{
				case Mode.Hash:
					// Floating values are returned without being mixed, so they leave the hash
					// unchanged.
					return p_value;
				case Mode.Write:
					W.Write(p_value);
					return p_value;
				default:
					return R.ReadDouble();
			}
		}

		public string Str(string p_value)
		{
			switch (Mode)
			{
				case Mode.Hash:
					if (p_value == null)
					{
						// Null mixes its own marker and then a length of -1, so it hashes apart
						// from any string.
						Mix(0xFFFFFFFFUL);
					}
					else
					{
						foreach (char c in p_value) Mix(c);
					}

					Mix((ulong)(p_value?.Length ?? -1));
					return p_value;
				case Mode.Write:
					// A presence flag first, then the string as BinaryWriter writes it,
					// length-prefixed in UTF-8.
					W.Write(p_value != null);
					if (p_value != null) W.Write(p_value);
					return p_value;
				default:
					if (!R.ReadBoolean()) return null;
					return R.ReadString();
			}
		}

		/// <summary>
		/// A type's index in the stream; the first time a type is written its name
		/// follows, flagged by a negative index.
		/// </summary>
		public int TypeToken(Type p_type)
		{
			string name = p_type.AssemblyQualifiedName ?? p_type.FullName;
			// Types do not affect the hash and write nothing.
			if (Mode == Mode.Hash) return 0;

			if (Mode == Mode.Write)
			{
				int index;
				if (!TypeIndex.TryGetValue(name, out index))
				{
					index = Types.Count;
					Types.Add(name);
					TypeIndex[name] = index;
					// The first sighting writes -1 - index and then the name, so index 0 goes out
					// as -1 and index 1 as -2; later sightings write the index itself.
					W.Write(-1 - index);
					W.Write(name);
				}
				else
				{
					W.Write(index);
				}

				return index;
			}

			int token = R.ReadInt32();
			// A negative token introduces the next new name; the reader appends names in the order
			// the writer first met them, so indices agree without using the token's value.
			if (token < 0)
			{
				Types.Add(R.ReadString());
				return Types.Count - 1;
			}

			return token;
		}

		public Type TypeOf(int p_token)
		{
			if (p_token < 0 || p_token >= Types.Count) return null;
			// Returns null for an unknown index or for a name no loaded type has; Reference then
			// stops the read.
			return Type.GetType(Types[p_token], false);
		}
	}

	private sealed class RootSet
	{
		/// <summary>
		/// Nodes and Shapes are the cached order lists themselves, shared between passes until
		/// ResetOrders or a count change.
		/// </summary>
		public SceneModel World;
		public List<SimNode> Nodes;
		public List<CollisionShape> Shapes;
		public readonly List<MechPilot> Mechs = new List<MechPilot>();
		public readonly List<Player> Players = new List<Player>();
		public readonly List<MotionPlayer> Motions = new List<MotionPlayer>();
	}

	private enum Mode
	{
		Hash = 0,
		Write = 1,
		Read = 2,
	}
}
