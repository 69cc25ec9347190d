// Stand-in for Unity (UnityEngine): objects, components and the player loop, just enough for the
// project's scripts and examples/Player to run outside the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool mDestroyed;
        internal bool mKept;

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                // Destroys at once, while Unity defers destruction until after the current Update
                // loop.
                obj.destroy();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            target.mKept = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.mDestroyed;
            bool bNull = (object)b == null || b.mDestroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal virtual void destroy()
        {
            mDestroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        private bool mEnabled = true;

        public bool enabled
        {
            get { return mEnabled; }
            set
            {
                if (mEnabled != value)
                {
                    mEnabled = value;
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        // Unity finds its messages by name, private or protected.
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        internal override void destroy()
        {
            if (mDestroyed)
            {
                return;
            }
            if (mEnabled)
            {
                Send("OnDisable");
            }
            Send("OnDestroy");
            PlayerLoop.Live.Remove(this);
            base.destroy();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            PlayerLoop.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.Stopped = true;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> mComponents = new List<Component>();

        /// <summary>
        /// The name argument is ignored here; Unity keeps it as the object's name.
        /// </summary>
        public GameObject(string name = null)
        {
        }

        public Scene scene
        {
            // Every object not kept reports a fixed scene named SampleScene, where Unity reports
            // the scene it belongs to.
            get { return new Scene(mKept ? "DontDestroyOnLoad" : "SampleScene"); }
        }

        // Creates the component, then sends it Awake and, when enabled, OnEnable.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            mComponents.Add(component);
            var behaviour = component as Behaviour;
            if (behaviour != null)
            {
                PlayerLoop.Live.Add(behaviour);
                behaviour.Send("Awake");
                if (behaviour.enabled)
                {
                    behaviour.Send("OnEnable");
                }
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            return mComponents.OfType<T>().FirstOrDefault();
        }

        internal override void destroy()
        {
            foreach (Component component in mComponents)
            {
                component.destroy();
            }
            base.destroy();
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }

        internal MonoBehaviour Owner { get; private set; }

        internal IEnumerator Routine { get; private set; }

        internal bool Stopped { get; set; }
    }

    /// <summary>
    /// The stand-in's player loop: the Player calls RunFrame for each frame and Application.Quit
    /// at the end.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Behaviour> Live = new List<Behaviour>();
        private static List<Coroutine> mNextFrame = new List<Coroutine>();
        private static List<Coroutine> mEndOfFrame = new List<Coroutine>();

        /// <summary>
        /// Only coroutines are resumed here; Unity's frame also sends Start, Update and LateUpdate
        /// and renders cameras.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            resume(ref mNextFrame);
            resume(ref mEndOfFrame);
        }

        // Runs a routine to its next yield and queues it by what it yielded.
        internal static void Step(Coroutine coroutine)
        {
            if (coroutine.Stopped || coroutine.Owner.mDestroyed || !coroutine.Routine.MoveNext())
            {
                return;
            }
            if (coroutine.Routine.Current is WaitForEndOfFrame)
            {
                mEndOfFrame.Add(coroutine);
            }
            else
            {
                // Any other yielded value, such as a nested IEnumerator, resumes next frame here,
                // where Unity would wait on it.
                mNextFrame.Add(coroutine);
            }
        }

        internal static void Quit()
        {
            foreach (Behaviour behaviour in Live.ToArray())
            {
                behaviour.Send("OnApplicationQuit");
            }
            foreach (Behaviour behaviour in Live.ToArray())
            {
                Object.Destroy(behaviour.gameObject);
            }
            mNextFrame.Clear();
            mEndOfFrame.Clear();
        }

        // Routines queued while these resume wait for the next frame.
        private static void resume(ref List<Coroutine> queue)
        {
            List<Coroutine> resuming = queue;
            queue = new List<Coroutine>();
            foreach (Coroutine coroutine in resuming)
            {
                Step(coroutine);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; private set; }
    }
}
