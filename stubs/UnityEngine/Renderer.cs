// Stand-in for Unity's rendering types (Renderer, MeshRenderer, SkinnedMeshRenderer, Mesh, Material, Shader).
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        // Relative to the transform's position; bounds is the same box in world space.
        public Bounds localBounds { get; set; }

        public Bounds bounds
        {
            get => new Bounds(transform.position + localBounds.center, localBounds.size);
            set => localBounds = new Bounds(value.center - transform.position, value.size);
        }

        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Unlike Unity, which gives null for a shader it cannot find, this stub always returns a
        /// new shader with the name given.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source) : this(source.shader)
        {
            name = source.name;
        }

        public Shader shader { get; set; }
    }
}
