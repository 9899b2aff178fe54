// Plain stand-in for the Unity player's frame loop: Awake, Start, Update, coroutines, LateUpdate,
// OnGUI, deferred Destroy and scene loading. The host (the Player program or a test) calls Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Component> components = new List<Component>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>The code given to Application.Quit, or null while the game runs.</summary>
        public static int? QuitCode { get; internal set; }

        /// <summary>
        /// Steps one frame with the given deltaTime: Start, Update, coroutines, LateUpdate, OnGUI,
        /// then the frame's Destroy calls.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);

            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.started && behaviour.awoken && behaviour.isActiveAndEnabled)
                {
                    behaviour.started = true;
                    object result = Send(behaviour, "Start");
                    if (result is IEnumerator routine)
                    {
                        behaviour.StartCoroutine(routine);
                    }
                }
            }

            // No FixedUpdate or physics step exists in this stub, unlike the Unity loop.
            Broadcast("Update");
            RunCoroutines();
            Broadcast("LateUpdate");

            GUI.BeginFrame();
            // OnGUI is sent once per frame here, while Unity calls it several times a frame, once
            // for each GUI event such as layout and repaint.
            Broadcast("OnGUI");
            GUI.EndFrame();

            FlushDestroyed();
            InputSystem.InputState.EndFrame();
        }

        /// <summary>
        /// Loads a scene: destroys every object not kept with DontDestroyOnLoad, names the active
        /// scene and lets the builder create the scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName, Action build)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null && !go.persistent)
                {
                    ScheduleDestroy(go);
                }
            }
            FlushDestroyed();
            // The old scene's objects are gone and the new ones built before this call returns. A
            // Unity LoadScene call completes only in the next frame.
            SceneManager.activeScene = new Scene(sceneName);
            build?.Invoke();
        }

        /// <summary>Destroys everything, kept objects included, and starts time and input afresh.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray())
            {
                ScheduleDestroy(go);
            }
            FlushDestroyed();
            coroutines.Clear();
            QuitCode = null;
            Time.Restart();
            InputSystem.InputState.Clear();
            GUI.Clear();
        }

        /// <summary>Calls every static method marked [RuntimeInitializeOnLoadMethod] of that load type in the assembly.</summary>
        public static void RunInitializers(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    RuntimeInitializeOnLoadMethodAttribute attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == loadType)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        internal static void Register(Component component)
        {
            components.Add(component);
        }

        internal static IEnumerable<Component> LiveComponents()
        {
            foreach (Component component in components.ToArray())
            {
                if (!component.isDestroyed)
                {
                    yield return component;
                }
            }
        }

        internal static void Awaken(Component component)
        {
            if (!component.awoken)
            {
                component.awoken = true;
                Send(component, "Awake");
            }
            if (component is Behaviour behaviour && behaviour.isActiveAndEnabled && !behaviour.enableCalled)
            {
                behaviour.enableCalled = true;
                Send(behaviour, "OnEnable");
            }
        }

        internal static void Deactivated(Component component)
        {
            if (component is Behaviour behaviour && behaviour.enableCalled)
            {
                behaviour.enableCalled = false;
                Send(behaviour, "OnDisable");
            }
            if (component is MonoBehaviour mono)
            {
                StopCoroutines(mono);
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (behaviour.owner == null || !behaviour.owner.activeInHierarchy)
            {
                return;
            }
            if (behaviour.enabled)
            {
                Awaken(behaviour);
            }
            else if (behaviour.enableCalled)
            {
                behaviour.enableCalled = false;
                Send(behaviour, "OnDisable");
            }
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (!(obj is null) && !obj.isDestroyed && !destroyQueue.Contains(obj))
            {
                destroyQueue.Add(obj);
            }
        }

        private static void FlushDestroyed()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                if (obj is GameObject go)
                {
                    DestroyGameObject(go);
                    go.transform.SetParent(null, false);
                }
                else if (obj is Component component && !(component is Transform))
                {
                    DestroyComponent(component);
                    component.owner.components.Remove(component);
                }
                else
                {
                    // A Transform also ends up here and is only flagged destroyed, leaving its
                    // object and other components in place, whereas Unity refuses to destroy a
                    // Transform.
                    obj.isDestroyed = true;
                }
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            if (go.isDestroyed)
            {
                return;
            }
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                DestroyGameObject(go.transform.GetChild(i).gameObject);
            }
            foreach (Component component in go.components.ToArray())
            {
                DestroyComponent(component);
            }
            go.isDestroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component component)
        {
            if (component.isDestroyed)
            {
                return;
            }
            if (component.owner.activeInHierarchy)
            {
                Deactivated(component);
            }
            if (component is MonoBehaviour mono)
            {
                StopCoroutines(mono);
            }
            if (component.awoken)
            {
                Send(component, "OnDestroy");
            }
            component.isDestroyed = true;
            components.Remove(component);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in coroutines)
            {
                if (coroutine.owner == (object)owner)
                {
                    coroutine.stopped = true;
                }
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.stopped || coroutine.done || !IsReady(coroutine))
                {
                    continue;
                }
                Advance(coroutine);
            }
            coroutines.RemoveAll(c => c.stopped || c.done);
        }

        private static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.waitingFor)
            {
                case WaitForSeconds _:
                    return Time.time >= coroutine.resumeAt;
                case AsyncOperation operation:
                    return operation.isDone;
                // Any other yielded value, such as null, a nested Coroutine or a WaitUntil,
                // resumes on the next frame. Unity instead waits for a nested coroutine to finish
                // and checks a custom instruction's keepWaiting.
                default:
                    return Time.frameCount > coroutine.yieldedFrame;
            }
        }

        /// <summary>Runs the coroutine to its next yield and records what it waits for.</summary>
        private static void Advance(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    coroutine.done = true;
                    return;
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                coroutine.done = true;
                return;
            }

            coroutine.waitingFor = coroutine.routine.Current;
            coroutine.yieldedFrame = Time.frameCount;
            if (coroutine.waitingFor is WaitForSeconds wait)
            {
                coroutine.resumeAt = Time.time + wait.seconds;
            }
        }

        private static void Broadcast(string message)
        {
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour behaviour && behaviour.started && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, message);
                }
            }
        }

        /// <summary>Calls a message method (public or private, most derived first) if the component has one.</summary>
        internal static object Send(Component component, string message, params object[] args)
        {
            MethodInfo method = FindMessage(component.GetType(), message);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(component, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
            {
                foreach (MethodInfo method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == message && !method.IsAbstract && method.GetParameters().Length <= 1)
                    {
                        found = method;
                        break;
                    }
                }
            }
            messages[(type, message)] = found;
            return found;
        }
    }
}
