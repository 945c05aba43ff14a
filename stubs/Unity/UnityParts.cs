// Stand-in for UnityEngine's renderers, 2D colliders and sprites (no drawing, no physics).
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        // Plain bounds: a 5 cm box around the object's world position.
        public Bounds bounds => new Bounds(transform.position, new Vector3(0.05f, 0.05f, 0.05f));
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class Sprite : Object
    {
    }

    public class Collider2D : Behaviour
    {
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; }

        public Vector2 offset { get; set; }
    }
}

namespace UnityEngine.UI
{
    internal static class Marker
    {
    }
}

namespace UnityEngine.EventSystems
{
    internal static class Marker
    {
    }
}
