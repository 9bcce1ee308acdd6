// A stand-in for the Unity engine, which does not run here: the objects, components, coroutines and
// helpers that the game's scripts use, doing their work in plain .NET. No renderer, no sound device.
using System.Collections;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Copies a GameObject with its own copies of its components, at the given position.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (var component in original.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }
    }

    public class GameObject : Object
    {
        /// <summary>Every object of the loaded scene; SceneManager.LoadScene drops them.</summary>
        internal static List<GameObject> live = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        public Transform transform = new Transform();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public static GameObject Find(string name) => live.Find(o => o.name == name);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>The stand-in has no child objects, so this looks at the object itself.</summary>
        public T GetComponentInChildren<T>() => GetComponent<T>();

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public Quaternion rotation;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal double due;
    }

    public class MonoBehaviour : Component
    {
        static List<Coroutine> coroutines = new List<Coroutine>();
        static double clock;

        /// <summary>Runs the routine at once up to its first yield; RunFrame resumes it later.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            if (Step(coroutine))
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }

        static bool Step(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                return false;
            }
            coroutine.due = clock + (coroutine.routine.Current is WaitForSeconds wait ? wait.seconds : 0);
            return true;
        }

        /// <summary>
        /// Called by the host, never by the scripts: moves the clock on by dt seconds and resumes, once
        /// at most, each coroutine whose wait is over; one started during this frame waits for the next.
        /// </summary>
        public static void RunFrame(double dt)
        {
            clock += dt;
            foreach (var coroutine in coroutines.ToList())
            {
                if (clock >= coroutine.due && !Step(coroutine))
                {
                    coroutines.Remove(coroutine);
                }
            }
        }

        internal static void StopAll() => coroutines.Clear();
    }

    public class ScriptableObject : Object { }

    public class Camera : Component
    {
        public static Camera main => GameObject.live.Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null);
    }

    public class AudioSource : Component
    {
        public bool mute;

        /// <summary>There is no sound device here: the terminal bell stands for the clip.</summary>
        public void PlayOneShot(AudioClip clip)
        {
            if (!mute)
            {
                Console.Write('\a');
            }
        }
    }

    public class AudioClip : Object { }
    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Color color;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public record struct Color(float r, float g, float b, float a = 1);
    public record struct Vector3(float x, float y, float z);
    public struct Quaternion { }

    public record struct Vector2Int(int x, int y)
    {
        public int this[int index] => index == 0 ? x : y;
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int Min(params int[] values) => values.Min();
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    }

    public static class Random
    {
        static System.Random generator = new System.Random();
        public static void InitState(int seed) => generator = new System.Random(seed);
        /// <summary>The maximum is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);
    }

    public static class Application
    {
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The builders that the host registers, by build index.</summary>
        public static Dictionary<int, Action> scenes = new Dictionary<int, Action>();

        /// <summary>Drops every live object and coroutine and builds the scene again.</summary>
        public static void LoadScene(int sceneBuildIndex)
        {
            GameObject.live.Clear();
            MonoBehaviour.StopAll();
            scenes[sceneBuildIndex]();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : Component { }

    public class Image : Component
    {
        public Sprite sprite;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            public CallbackContext(bool performed) => this.performed = performed;
            public bool performed { get; }
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text;
    }
}
