// Stand-in for the Unity engine (UnityEngine and UnityEngine.UI): a plain object model of game
// objects, components and UI elements, with no rendering, that lets the plug-in's code run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public string name { get; set; }

        /// <summary>
        /// Only null gives false here; in Unity an object that has been destroyed also gives false.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null;

        /// <summary>
        /// Detaches a game object from its parent and calls OnDestroy on its components, as the
        /// engine does.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unlike Unity, which removes objects at the end of the frame along with their
            // children, this only detaches the object and calls OnDestroy. The object stays usable
            // and still counts as true. A component passed here is left as it is.
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                foreach (var component in gameObject.components.ToList())
                {
                    component.GetType().GetMethod("OnDestroy", AnyInstance)?.Invoke(component, null);
                }
            }
        }

        internal static void CallAwake(Component component)
        {
            component.GetType().GetMethod("Awake", AnyInstance)?.Invoke(component, null);
        }
    }

    public struct Scene
    {
        public string name;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        /// <summary>The scene the object lives in; the host sets it for the scene's GUI roots.</summary>
        public Scene scene;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            foreach (var type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only a flag is set here; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component, then calls its Awake. A RectTransform replaces the Transform.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            if (component is Transform newTransform)
            {
                components.Remove(transform);
                transform = newTransform;
            }

            components.Add(component);
            CallAwake(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public new string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }

        /// <summary>The children in the order they were parented.</summary>
        public readonly List<Transform> children = new();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>The stand-in keeps no world position or scale, so worldPositionStays changes nothing.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical,
        }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        /// <summary>
        /// This sets sizeDelta to the size directly. Unity subtracts the parent's span between the
        /// anchors, so the two agree only when the anchors coincide.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// This gives "x, y" with no parentheses or fixed decimals, unlike Unity, which gives "(x,
        /// y)".
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{x}, {y}");
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new(0f, 0f, 0f);

        public static Color white => new(1f, 1f, 1f);
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
    }

    public enum TextAnchor
    {
        UpperCenter,
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Equals, Minus, Space, Tab, Return, Escape,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public static class Input
    {
        /// <summary>Set by the host for one frame: the key released in it.</summary>
        public static KeyCode KeyReleased;

        /// <summary>Set by the host for one frame: the keys held down.</summary>
        public static KeyCode[] KeysHeld = [];

        public static bool GetKeyUp(KeyCode key) => key != KeyCode.None && key == KeyReleased;

        public static bool GetKey(KeyCode key) => KeysHeld.Contains(key);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action listeners;

        public void AddListener(Action call) => listeners += call;

        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T>
    {
        private Action<T> listeners;

        public void AddListener(Action<T> call) => listeners += call;

        public void Invoke(T value) => listeners?.Invoke(value);
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public Color color;
    }

    public class Text : MonoBehaviour
    {
        public string text;
        public TextAnchor alignment;
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new();
    }

    public class Toggle : MonoBehaviour
    {
        private bool value;

        public UnityEvent<bool> onValueChanged { get; } = new();

        /// <summary>Raises onValueChanged when the value changes, as a click on the box does.</summary>
        public bool isOn
        {
            get => value;
            set
            {
                if (this.value == value)
                {
                    return;
                }

                this.value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => this.value = value;
    }
}
