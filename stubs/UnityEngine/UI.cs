// Stand-in for the Unity engine: uGUI (Canvas, Image, Button, raycasters), UnityEvent, Camera, Light2D, Tilemap/Grid and 2D physics.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public int eventMask { get; set; } = -1;
        public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera; this stub ignores tags and
        /// returns the first enabled camera of any kind, or null when none is enabled.
        /// </summary>
        public static Camera main { get { return allCameras.FirstOrDefault(); } }
    }

    public sealed class Grid : Behaviour { }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public RigidbodyType2D bodyType { get; set; }
    }

    public struct RaycastHit2D
    {
        internal bool hit;
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public static implicit operator bool(RaycastHit2D h) { return h.hit; }
    }

    public static partial class Physics2D
    {
        public static Func<Vector2, bool> GroundAt;
        /// <summary>
        /// Empty here, while Unity pushes pending Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        // Walks the ray in 0.05 steps; hits the first point inside ground (only the "Ground" layer is solid).
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask)
        {
            Vector2 d = direction.normalized;
            if (GroundAt == null || (layerMask & LayerMask.GetMask("Ground")) == 0 || d == Vector2.zero) return new RaycastHit2D();
            for (int i = 0; i * 0.05f <= distance; i++)
            {
                float t = i * 0.05f;
                Vector2 p = origin + d * t;
                // Unity reports the contact point on the collider surface; here point and distance
                // are the first sample found inside ground, so they can lie up to 0.05 past the
                // surface.
                if (GroundAt(p)) return new RaycastHit2D { hit = true, point = p, distance = t };
            }
            return new RaycastHit2D();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke()
        {
            foreach (UnityAction a in calls.ToArray())
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
        internal override UnityEventBase Copy()
        {
            var e = (UnityEvent)MemberwiseClone();
            e.calls = new List<UnityAction>(calls);
            return e;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
    public abstract class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : EventSystems.BaseRaycaster { }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace UnityEngine.Tilemaps
{
    public sealed class Tilemap : Behaviour { }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Light2D : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float falloffIntensity { get; set; } = 0.5f;
        public bool volumeIntensityEnabled { get; set; }
        public float volumeIntensity { get; set; } = 1f;
        public float pointLightOuterRadius { get; set; } = 1f;
    }
}
