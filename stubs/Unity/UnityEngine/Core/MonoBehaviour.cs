// Stand-in for Unity: UnityEngine.MonoBehaviour. Its messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDisable, OnDestroy) are found by name, public or not, and sent by
// GameObject and PlayerHost.RunFrame in [DefaultExecutionOrder] order; coroutines run after Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        sealed class Messages
        {
            public int Order;
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        }

        static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
        // Live behaviours, stable-sorted by execution order.
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        Messages m_messages;
        bool m_awoken;
        bool m_started;
        bool m_on;
        List<Coroutine> m_coroutines = new List<Coroutine>();

        Messages Found => m_messages ??= MessagesOf(GetType());

        static Messages MessagesOf(Type p_type)
        {
            if (s_messages.TryGetValue(p_type, out Messages found)) return found;
            // Only these eight messages are looked up, so FixedUpdate and the other Unity messages
            // a behaviour declares are never sent by this stub, unlike in Unity.
            found = new Messages
            {
                Order = p_type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0,
                Awake = Find(p_type, "Awake"),
                OnEnable = Find(p_type, "OnEnable"),
                Start = Find(p_type, "Start"),
                Update = Find(p_type, "Update"),
                LateUpdate = Find(p_type, "LateUpdate"),
                OnGUI = Find(p_type, "OnGUI"),
                OnDisable = Find(p_type, "OnDisable"),
                OnDestroy = Find(p_type, "OnDestroy"),
            };
            s_messages[p_type] = found;
            return found;
        }

        static MethodInfo Find(Type p_type, string p_name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = p_type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(p_name, flags, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        object Send(MethodInfo p_method)
        {
            if (p_method == null) return null;
            try
            {
                return p_method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Register(MonoBehaviour p_behaviour)
        {
            int order = p_behaviour.Found.Order;
            int at = s_live.Count;
            while (at > 0 && s_live[at - 1].Found.Order > order) at--;
            s_live.Insert(at, p_behaviour);
        }

        // Awake (once) and OnEnable when the object becomes active; OnDisable when it stops being so.
        internal void ActiveChanged(bool p_active)
        {
            if (p_active)
            {
                if (!m_awoken)
                {
                    m_awoken = true;
                    Send(Found.Awake);
                    if (m_destroyed || !m_gameObject.activeInHierarchy) return;
                }
                SetOn(m_enabled);
            }
            else
            {
                SetOn(false);
                StopAllCoroutines();
            }
        }

        internal void EnabledChanged()
        {
            if (m_awoken && m_gameObject.activeInHierarchy) SetOn(m_enabled);
        }

        // OnEnable or OnDisable, each only when the state changes.
        void SetOn(bool p_on)
        {
            if (m_on == p_on) return;
            m_on = p_on;
            Send(p_on ? Found.OnEnable : Found.OnDisable);
        }

        internal override void Teardown()
        {
            StopAllCoroutines();
            if (m_awoken) Send(Found.OnDestroy);
            s_live.Remove(this);
            m_destroyed = true;
        }

        internal override void ResetCopy()
        {
            m_awoken = false;
            m_started = false;
            m_on = false;
            m_coroutines = new List<Coroutine>();
        }

        // One message phase of a frame over the behaviours live at its start.
        internal static void RunStart()
        {
            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                if (behaviour.m_started || behaviour.m_destroyed || !behaviour.isActiveAndEnabled) continue;
                behaviour.m_started = true;
                if (behaviour.Send(behaviour.Found.Start) is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
        }

        internal static void RunUpdate()
        {
            Run(m => m.Update);
        }

        internal static void RunLateUpdate()
        {
            Run(m => m.LateUpdate);
        }

        internal static void RunOnGUI()
        {
            // OnGUI goes to each behaviour once per call of this method, whereas Unity sends it
            // once per GUI event, typically a Layout and a Repaint call in every frame.
            Run(m => m.OnGUI);
        }

        static void Run(Func<Messages, MethodInfo> p_message)
        {
            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                MethodInfo method = p_message(behaviour.Found);
                if (method == null || !behaviour.m_started || behaviour.m_destroyed || !behaviour.isActiveAndEnabled) continue;
                behaviour.Send(method);
            }
        }

        internal static void RunCoroutines()
        {
            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                foreach (Coroutine coroutine in behaviour.m_coroutines.ToArray())
                {
                    if (behaviour.m_destroyed) break;
                    coroutine.Resume();
                    if (coroutine.IsDone) behaviour.m_coroutines.Remove(coroutine);
                }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(routine);
            m_coroutines.Add(coroutine);
            coroutine.Step();
            if (coroutine.IsDone) m_coroutines.Remove(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in m_coroutines) coroutine.Stop();
            m_coroutines.Clear();
        }
    }
}
