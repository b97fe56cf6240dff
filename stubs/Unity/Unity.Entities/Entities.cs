// Stand-in for Unity: Unity.Entities. No world is made here (World.DefaultGameObjectInjectionWorld
// stays null, and the code checks for one); a world made in code keeps its entities' components in
// a plain store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    public interface IBufferElementData
    {
    }

    public struct Prefab : IComponentData
    {
    }

    public struct Disabled : IComponentData
    {
    }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity lhs, Entity rhs) => lhs.Index == rhs.Index && lhs.Version == rhs.Version;
        public static bool operator !=(Entity lhs, Entity rhs) => !(lhs == rhs);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity other && this == other;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        public Type Type;

        public static implicit operator ComponentType(Type type) => new ComponentType { Type = type };
    }

    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;

        public static implicit operator LinkedEntityGroup(Entity e) => new LinkedEntityGroup { Value = e };
    }

    /// <summary>An entity's buffer of elements; copies of it share the elements.</summary>
    public struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> m_list;

        internal DynamicBuffer(List<T> p_list)
        {
            m_list = p_list;
        }

        public int Length => m_list.Count;

        public T this[int index]
        {
            get => m_list[index];
            set => m_list[index] = value;
        }

        public int Add(T elem)
        {
            m_list.Add(elem);
            return m_list.Count - 1;
        }

        public List<T>.Enumerator GetEnumerator() => m_list.GetEnumerator();
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
    }

    public abstract class SystemBase : ComponentSystemBase
    {
        protected abstract void OnUpdate();
    }

    public class World : IDisposable
    {
        private readonly List<ComponentSystemBase> m_systems = new List<ComponentSystemBase>();

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager(new EntityStore());
            IsCreated = true;
        }

        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }
        public bool IsCreated { get; private set; }
        public EntityManager EntityManager { get; }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase
        {
            foreach (ComponentSystemBase system in m_systems)
            {
                if (system is T found)
                    return found;
            }
            return null;
        }

        public T CreateSystemManaged<T>() where T : ComponentSystemBase, new()
        {
            // Unlike Unity, this World has no update, so nothing ever calls a system's OnUpdate.
            T system = new T { World = this };
            m_systems.Add(system);
            return system;
        }

        public void Dispose()
        {
            // Unlike Unity, which destroys the world's systems and entities on Dispose, this only
            // clears IsCreated, and the EntityManager keeps answering from its store.
            IsCreated = false;
            if (DefaultGameObjectInjectionWorld == this)
                DefaultGameObjectInjectionWorld = null;
        }
    }

    // Each entity's components by type; a buffer is kept as a List of its elements.
    internal sealed class EntityStore
    {
        internal readonly Dictionary<Entity, Dictionary<Type, object>> m_entities = new Dictionary<Entity, Dictionary<Type, object>>();
        internal int m_next;
    }

    public struct EntityManager
    {
        private readonly EntityStore m_store;

        internal EntityManager(EntityStore p_store)
        {
            m_store = p_store;
        }

        public bool Exists(Entity entity) => m_store != null && m_store.m_entities.ContainsKey(entity);

        public Entity CreateEntity(params ComponentType[] types)
        {
            // Unlike Unity, which reuses a destroyed entity's index with a higher version, here
            // indexes only grow and every version is 1.
            Entity entity = new Entity { Index = ++m_store.m_next, Version = 1 };
            Dictionary<Type, object> components = new Dictionary<Type, object>();
            foreach (ComponentType type in types)
                components[type.Type] = Activator.CreateInstance(type.Type);
            m_store.m_entities[entity] = components;
            return entity;
        }

        /// <summary>Destroys an entity, and with it the entities of its linked group.</summary>
        public void DestroyEntity(Entity entity)
        {
            if (!m_store.m_entities.TryGetValue(entity, out Dictionary<Type, object> components))
                return;
            m_store.m_entities.Remove(entity);
            if (components.TryGetValue(typeof(LinkedEntityGroup), out object group))
            {
                foreach (LinkedEntityGroup link in (List<LinkedEntityGroup>)group)
                    DestroyEntity(link.Value);
            }
        }

        public bool HasComponent<T>(Entity entity) => Components(entity, false)?.ContainsKey(typeof(T)) ?? false;

        public bool HasBuffer<T>(Entity entity) where T : struct => HasComponent<T>(entity);

        public T GetComponentData<T>(Entity entity) where T : struct
        {
            if (!Components(entity, true).TryGetValue(typeof(T), out object value))
                throw new ArgumentException($"{entity} has no {typeof(T).Name}");
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
            Dictionary<Type, object> components = Components(entity, true);
            if (!components.ContainsKey(typeof(T)))
                throw new ArgumentException($"{entity} has no {typeof(T).Name}");
            components[typeof(T)] = componentData;
        }

        public bool AddComponentData<T>(Entity entity, T componentData) where T : struct
        {
            Dictionary<Type, object> components = Components(entity, true);
            bool added = !components.ContainsKey(typeof(T));
            components[typeof(T)] = componentData;
            return added;
        }

        public bool AddComponent<T>(Entity entity)
        {
            Dictionary<Type, object> components = Components(entity, true);
            if (components.ContainsKey(typeof(T)))
                return false;
            components[typeof(T)] = Activator.CreateInstance(typeof(T));
            return true;
        }

        public bool RemoveComponent<T>(Entity entity) => Components(entity, true).Remove(typeof(T));

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            List<T> list = new List<T>();
            Components(entity, true)[typeof(T)] = list;
            return new DynamicBuffer<T>(list);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct
        {
            if (!Components(entity, true).TryGetValue(typeof(T), out object list))
                throw new ArgumentException($"{entity} has no buffer of {typeof(T).Name}");
            return new DynamicBuffer<T>((List<T>)list);
        }

        /// <summary>Switches an entity and its linked group on or off (a Disabled component).</summary>
        public void SetEnabled(Entity entity, bool enabled)
        {
            Dictionary<Type, object> components = Components(entity, true);
            List<Entity> all = new List<Entity> { entity };
            if (components.TryGetValue(typeof(LinkedEntityGroup), out object group))
                all.AddRange(((List<LinkedEntityGroup>)group).ConvertAll(link => link.Value));
            foreach (Entity member in all)
            {
                if (enabled)
                    RemoveComponent<Disabled>(member);
                else if (Exists(member))
                    AddComponent<Disabled>(member);
            }
        }

        /// <summary>A copy of an entity, or of its whole linked group, with links among them pointed at the copies.</summary>
        public Entity Instantiate(Entity srcEntity)
        {
            Dictionary<Type, object> source = Components(srcEntity, true);
            List<Entity> originals = new List<Entity> { srcEntity };
            if (source.TryGetValue(typeof(LinkedEntityGroup), out object group))
            {
                foreach (LinkedEntityGroup link in (List<LinkedEntityGroup>)group)
                {
                    if (!originals.Contains(link.Value))
                        originals.Add(link.Value);
                }
            }
            Dictionary<Entity, Entity> map = new Dictionary<Entity, Entity>();
            foreach (Entity original in originals)
                map[original] = CreateEntity();
            foreach (Entity original in originals)
            {
                Dictionary<Type, object> copy = m_store.m_entities[map[original]];
                foreach (KeyValuePair<Type, object> pair in Components(original, true))
                {
                    if (pair.Key != typeof(Prefab))
                        copy[pair.Key] = Remapped(pair.Value, map);
                }
            }
            return map[srcEntity];
        }

        private Dictionary<Type, object> Components(Entity p_entity, bool p_required)
        {
            if (m_store != null && m_store.m_entities.TryGetValue(p_entity, out Dictionary<Type, object> components))
                return components;
            if (p_required)
                throw new ArgumentException($"{p_entity} does not exist");
            return null;
        }

        // A component value (or a buffer's list) copied, with its Entity fields mapped to the copies.
        private static object Remapped(object p_value, Dictionary<Entity, Entity> p_map)
        {
            if (p_value is IList list)
            {
                IList copy = (IList)Activator.CreateInstance(p_value.GetType());
                foreach (object element in list)
                    copy.Add(Remapped(element, p_map));
                return copy;
            }
            p_value = RuntimeHelpers.GetObjectValue(p_value);
            foreach (FieldInfo field in p_value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(Entity) && p_map.TryGetValue((Entity)field.GetValue(p_value), out Entity mapped))
                    field.SetValue(p_value, mapped);
            }
            return p_value;
        }
    }
}
