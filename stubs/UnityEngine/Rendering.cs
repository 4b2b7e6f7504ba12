// Stand-in for UnityEngine's rendering types (Unity engine, not available here): cameras, textures, lines, meshes, colliders, lights, materials.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // A perspective camera with Unity's default view angle and clear colour.
        private const float FieldOfView = 60f;
        private static readonly Color Background = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled, active camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var root in EngineHost.roots)
                    foreach (var cam in root.GetComponentsInChildren<Camera>())
                        if (cam.isEnabled && cam.go.tag == "MainCamera") return cam;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// <summary>Screen pixels (z = distance from the camera) to world space.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            // The view angle is fixed at 60 degrees and the mapping is always perspective, unlike
            // Unity, where fieldOfView can be changed and an orthographic camera maps points by
            // orthographicSize, which this stub stores but never reads.
            float nx = p.x / pixelWidth * 2f - 1f, ny = p.y / pixelHeight * 2f - 1f;
            float halfH = p.z * (float)Math.Tan(FieldOfView * Mathf.Deg2Rad / 2f);
            var local = new Vector3(nx * halfH * aspect, ny * halfH, p.z);
            return transform.position + transform.rotation * local;
        }

        /// <summary>Nothing of the scene is drawn here: the target is cleared to the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture.clearColor = Background;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class RenderTexture : Texture
    {
        internal Color clearColor = Color.clear;
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Texture
    {
        private byte[] rgba;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            rgba = new byte[width * height * 4];
        }

        /// <summary>Copies the rectangle of the active render target (its cleared colour) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var c = RenderTexture.active != null ? RenderTexture.active.clearColor : Color.black;
            byte[] px = { ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a) };
            for (int y = destY; y < Math.Min(height, destY + (int)source.height); y++)
                for (int x = destX; x < Math.Min(width, destX + (int)source.width); x++)
                    Buffer.BlockCopy(px, 0, rgba, (y * width + x) * 4, 4);
        }

        private static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        /// <summary>
        /// Apply does nothing here because ReadPixels already writes into the byte array, while
        /// Unity needs Apply to upload changed pixels to the GPU copy of the texture.
        /// </summary>
        public void Apply() { }

        /// <summary>A real PNG (RGBA, 8 bits) of the texture; rows are stored bottom-up as in Unity.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    z.Write(rgba, y * width * 4, width * 4);
                }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)width);
            BigEndian(ihdr, 4, (uint)height);
            ihdr[8] = 8;
            ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (var part in new[] { new ArraySegment<byte>(head, 4, 4), new ArraySegment<byte>(data) })
                foreach (var b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            var tail = new byte[4];
            BigEndian(tail, 0, ~crc);
            s.Write(tail);
        }
    }

    public class LineRenderer : Component
    {
        [SerializeField] private Vector3[] positions = new Vector3[0];
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 p) => positions[index] = p;

        public int GetPositions(Vector3[] target)
        {
            int n = Math.Min(target.Length, positions.Length);
            Array.Copy(positions, target, n);
            return n;
        }

        /// <summary>Drops points that lie within tolerance of the line between their neighbours (Ramer-Douglas-Peucker).</summary>
        public void Simplify(float tolerance)
        {
            if (positions.Length < 3) return;
            var keep = new bool[positions.Length];
            keep[0] = keep[positions.Length - 1] = true;
            Mark(0, positions.Length - 1, tolerance, keep);
            var list = new List<Vector3>();
            for (int i = 0; i < positions.Length; i++)
                if (keep[i]) list.Add(positions[i]);
            positions = list.ToArray();
        }

        private void Mark(int first, int last, float tolerance, bool[] keep)
        {
            if (last - first < 2) return;
            int index = -1;
            float max = tolerance;
            var a = positions[first];
            var ab = positions[last] - a;
            for (int i = first + 1; i < last; i++)
            {
                var ap = positions[i] - a;
                float d = ab.sqrMagnitude == 0 ? ap.magnitude : Vector3.Cross(ab, ap).magnitude / ab.magnitude;
                if (d > max) { max = d; index = i; }
            }
            if (index < 0) return;
            keep[index] = true;
            Mark(first, index, tolerance, keep);
            Mark(index, last, tolerance, keep);
        }

        /// <summary>A strip of quads of the line's width along its points (in the XY plane).</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform)
        {
            // The camera argument is never read and the width is always laid out in the XY plane,
            // whereas Unity's BakeMesh turns the strip to face the given camera.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i < positions.Length; i++)
            {
                var p = useTransform ? transform.TransformPoint(positions[i]) : positions[i];
                var dir = positions[Math.Min(i + 1, positions.Length - 1)] - positions[Math.Max(i - 1, 0)];
                var side = new Vector3(-dir.y, dir.x, 0).normalized * (widthMultiplier / 2f);
                verts.Add(p + side);
                verts.Add(p - side);
                if (i > 0) tris.AddRange(new[] { 2 * i - 2, 2 * i - 1, 2 * i, 2 * i - 1, 2 * i + 1, 2 * i });
            }
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    /// <summary>Plays one clip (set by the host with SetClip) in game time while active and enabled; at its end the
    /// clip's animation event is sent to the object. A trigger plays it again from the start.</summary>
    public class Animator : Behaviour
    {
        internal static readonly List<Animator> playing = new List<Animator>();
        private float length, elapsed;
        private string endEvent;
        private bool fired;

        public bool keepAnimatorControllerStateOnDisable { get; set; }

        /// <summary>Host: the clip's length in seconds and the animation event at its end.</summary>
        public void SetClip(float length, string endEvent)
        {
            this.length = length;
            this.endEvent = endEvent;
            Restart();
            if (!playing.Contains(this)) playing.Add(this);
        }

        /// <summary>
        /// The trigger's name is ignored and any trigger restarts the clip, unlike Unity, where a
        /// trigger is a named parameter that only moves the state machine along transitions using
        /// it.
        /// </summary>
        public void SetTrigger(string name) => Restart();

        private void Restart()
        {
            elapsed = 0f;
            fired = false;
        }

        internal void Tick(float dt)
        {
            if (!isActiveAndEnabled)
            {
                if (!keepAnimatorControllerStateOnDisable) Restart();
                return;
            }
            elapsed += dt;
            if (fired || elapsed < length) return;
            fired = true;
            if (!string.IsNullOrEmpty(endEvent)) EngineHost.SendMessage(go, endEvent);
        }
    }

    /// <summary>
    /// Find here gives a new shader for any name, unlike Unity, which returns null when no shader
    /// of that name exists.
    /// </summary>
    public class Shader : Object
    {
        /// <summary>Shaders are not compiled here: the named shader is a handle carrying its name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            name = shader != null ? shader.name : "";
        }

        public void SetInt(string property, int value) => ints[property] = value;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
}
