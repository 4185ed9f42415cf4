// Stand-in for UnityEngine's meshes, renderers, colliders, physics queries, camera, IMGUI and screen capture: plain .NET code that lets the toolkit run without the engine.
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>();
        public Bounds bounds;
        public int subMeshCount = 1;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public void RecalculateBounds()
        {
            bounds = verts.Length == 0 ? default : new(verts[0], Vector3.zero);
            foreach (var v in verts) bounds.Encapsulate(v);
        }
    }

    public class Material : Object
    {
        public Material() { }
    }

    public class PhysicMaterial : Object { }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public void Clear() => values.Clear();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff, receiveShadows = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        // Set by whoever builds a statically batched scene; read-only in the engine.
        public bool isPartOfStaticBatch;
        public int subMeshStartIndex;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        internal virtual Mesh? LocalMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds => LocalMesh is { } m ? m.bounds.Transformed(localToWorldMatrix) : new(transform.position, Vector3.zero);
        /// <summary>
        /// Only clears the block and ignores materialIndex, while Unity copies the values stored on
        /// the renderer for that material into it.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Mesh? LocalMesh => sharedMesh;
    }

    public struct LOD
    {
        /// <summary>
        /// The transition height is dropped and not stored, while Unity's LOD keeps it as
        /// screenRelativeTransitionHeight.
        /// </summary>
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.renderers = renderers;
        }
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = Array.Empty<LOD>();
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
    }

    public class Animator : Behaviour { }

    public class Rigidbody : Component
    {
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public PhysicMaterial sharedMaterial;
        internal abstract Bounds LocalBounds { get; }
        /// <summary>
        /// Always computed from the transform, even when the collider is disabled or its object
        /// inactive; Unity gives an empty box in those cases.
        /// </summary>
        public Bounds bounds => LocalBounds.Transformed(transform.localToWorldMatrix);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * (2 * radius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                float d = 2 * radius, h = MathF.Max(height, d);
                return new(center, new(direction == 0 ? h : d, direction == 1 ? h : d, direction == 2 ? h : d));
            }
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Carries only the collider, while Unity's RaycastHit also reports point, normal and
        /// distance.
        /// </summary>
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // all but "Ignore Raycast"
        public static bool queriesHitTriggers = true;
        public static void SyncTransforms() { } // bounds are read live from the transforms

        // Nearest hit against the world box of every enabled collider active in a loaded scene; a ray starting inside a box misses it.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = default;
            var best = maxDistance;
            var found = false;
            foreach (var c in Object.All().OfType<Collider>())
            {
                if (!c.enabled || !c.gameObject.Live || (c.isTrigger && !queriesHitTriggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // The hit test uses only this axis-aligned world box, so a ray through an empty
                // corner of a sphere's or capsule's box still hits, while Unity tests the
                // collider's actual shape.
                var box = c.bounds;
                if (!box.IntersectRay(ray, out var d) || d < 0 || d > best) continue;
                best = d;
                found = true;
                hitInfo = new RaycastHit { collider = c };
            }
            return found;
        }
    }

    // A perspective camera looking down its transform's forward axis; screen origin bottom-left.
    public class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f;
        public static Camera main => Object.All().OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.Live && c.gameObject.tag == "MainCamera")!;
        public float aspect => (float)Screen.width / Screen.height;
        float TanHalf => MathF.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var t = transform;
            var l = Quaternion.Inverse(t.rotation) * (position - t.position);
            float w = Screen.width, h = Screen.height;
            return new(w / 2 + l.x / (l.z * TanHalf * aspect) * w / 2, h / 2 + l.y / (l.z * TanHalf) * h / 2, l.z);
        }
        // The view direction through a screen point at depth 1 (camera space).
        Vector3 Through(Vector3 p) => new((p.x / Screen.width * 2 - 1) * TanHalf * aspect, (p.y / Screen.height * 2 - 1) * TanHalf, 1);
        public Ray ScreenPointToRay(Vector3 position)
        {
            var d = Through(position);
            var r = transform.rotation;
            return new(transform.position + r * (d * nearClipPlane), r * d);
        }
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new();
        static Material? defaultMaterial;

        // A unit primitive in the active scene: mesh filter, renderer with the default material and a matching collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            if (!primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
            {
                var size = type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                    PrimitiveType.Plane => new Vector3(10, 0, 10),
                    PrimitiveType.Quad => new Vector3(1, 1, 0),
                    _ => Vector3.one
                };
                // The stand-in's geometry is the corners of the primitive's box.
                var corners = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size * .5f, new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                primitiveMeshes[type] = mesh = new Mesh { name = type.ToString(), vertices = corners.ToArray() };
                mesh.RecalculateBounds();
            }
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = new[] { defaultMaterial = defaultMaterial != null ? defaultMaterial : new Material { name = "Default-Material" } };
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule or PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// camera, properties, castShadows and receiveShadows are not passed to the recorded draw
        /// and have no effect here, while Unity uses them to pick the rendering camera, per-draw
        /// material values and shadow behaviour.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null!, int submeshIndex = 0,
            MaterialPropertyBlock properties = null!, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            StandIn.Game.RecordDraw(new(mesh, matrix, material, submeshIndex, layer));
        }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; }
        public int fontSize;
        public bool wordWrap;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new(), box = new();
    }

    // Immediate-mode GUI: each call is recorded in StandIn.Game's list for the frame; nothing is clicked.
    public static class GUI
    {
        static GUISkin? skinAsset;
        public static GUISkin skin { get => skinAsset ??= new GUISkin { name = "GameSkin" }; set => skinAsset = value; }
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        /// <summary>
        /// The style is dropped and only the kind, rect and text are recorded, so font size and
        /// word wrap affect nothing here. Box does the same.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => StandIn.Game.RecordGui("Label", position, text);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => StandIn.Game.RecordGui("Box", position, text);
    }

    // Writes a blank (black) but complete PNG of the screen's size at the end of the frame; there is no renderer.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            StandIn.Game.EndOfFrame(() =>
            {
                try { File.WriteAllBytes(filename, BlankPng(w, h)); }
                catch (Exception e) { Debug.LogError($"Screenshot {filename} failed: {e.Message}"); }
            });
        }

        internal static byte[] BlankPng(int width, int height)
        {
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2; // 8-bit RGB, no interlace
            Chunk(png, "IHDR", header);
            using (var data = new MemoryStream())
            {
                using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
                {
                    var row = new byte[1 + width * 3]; // filter byte 0, then black pixels
                    for (var y = 0; y < height; y++) z.Write(row);
                }
                Chunk(png, "IDAT", data.ToArray());
            }
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            var crc = Crc32(Crc32(0xFFFFFFFF, head.AsSpan(4)), data) ^ 0xFFFFFFFF;
            var tail = new byte[4];
            BigEndian(tail, 0, crc);
            s.Write(tail);
        }

        static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static uint[]? crcTable;
        static uint Crc32(uint crc, ReadOnlySpan<byte> bytes)
        {
            var table = crcTable ??= Enumerable.Range(0, 256).Select(n =>
            {
                var c = (uint)n;
                for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                return c;
            }).ToArray();
            foreach (var b in bytes) crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
