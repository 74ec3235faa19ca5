/*
 * Reads a binary glTF file into flat lists of world-space triangle parts and decoded material
 * parameters. Load reads the whole file, and Read splits it into its JSON and binary chunks. Read
 * then resolves images, texture-to-image links and materials before walking the chosen scene's
 * node tree. Each node's matrix is composed with its parent's, and every triangle primitive under
 * it is copied out through the accessor and buffer-view helpers, which all read from the single
 * binary chunk. The parsed JSON and the binary chunk stay in fields for the object's lifetime, and
 * Image returns embedded image bytes by index afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChaosPolymorph
{
    ///Minimal binary-glTF reader for a static, single-scene model: it bakes every node's world transform into its
    ///vertices, flips the axis and the triangle winding into Unity's left-handed space, and hands out one part
    ///per primitive together with the material's parameters. Images stay as the raw bytes embedded in the file
    ///so the caller can turn them into Textures however the target renderer needs them.
    internal sealed class GltfModel
    {
        ///One renderable primitive: world-space geometry sharing one material.
        public sealed class Part
        {
            /// <summary>
            /// Index into Materials, or -1 when the primitive names none; it is not range-checked
            /// against Materials here.
            /// </summary>
            public int Material;
            public List<Vector3> Positions = new List<Vector3>();
            public List<Vector3> Normals   = new List<Vector3>();
            /// <summary>
            /// Holds exactly one entry per position, set to zero when the primitive has no
            /// TEXCOORD_0, whereas Normals stays empty when NORMAL is absent.
            /// </summary>
            public List<Vector2> Uvs       = new List<Vector2>();
            /// <summary>
            /// Every three entries form one triangle indexing Positions, with the winding already
            /// reversed for the mirrored X axis.
            /// </summary>
            public List<int> Indices       = new List<int>();
        }

        ///The PBR parameters the mod cares about, already decoded to Unity colours/strengths.
        public sealed class MaterialInfo
        {
            public string Name;
            public Color  BaseColor = Color.white;
            /// <summary>
            /// Resolved through the texture's source in TexIndex, so these index the image list
            /// served by Image, not the glTF textures array.
            /// </summary>
            public int    BaseTex = -1;        //image indices, -1 = none
            public int    NormalTex = -1;
            public int    EmissiveTex = -1;
            public Color  Emissive = Color.black;
            /// <summary>
            /// Multiplier taken from the emissive-strength extension; it stays 1 when the extension
            /// is missing.
            /// </summary>
            public float  EmissiveStrength = 1f;
            public bool   DoubleSided;
        }

        /// <summary>
        /// Filled in scene traversal order, so a mesh used by two nodes yields two parts, each
        /// baked with its own node's transform.
        /// </summary>
        public readonly List<Part> Parts = new List<Part>();
        public readonly List<MaterialInfo> Materials = new List<MaterialInfo>();

        private Dictionary<string, object> _json;
        private byte[] _bin;
        /// <summary>
        /// One slot per glTF image, null for images without a bufferView, so positions keep
        /// matching glTF image indices.
        /// </summary>
        private readonly List<byte[]> _images = new List<byte[]>();
        /// <summary>
        /// Maps a glTF texture index to its image index, or -1 when the texture has no source.
        /// </summary>
        private readonly List<int> _textureSource = new List<int>();

        public static GltfModel Load(string path)
        {
            GltfModel m = new GltfModel();
            // Read's InvalidDataException checks propagate out of Load to the caller.
            m.Read(File.ReadAllBytes(path));
            return m;
        }

        private void Read(byte[] d)
        {
            // Twenty bytes is the 12-byte file header plus one 8-byte chunk header, and the first
            // four bytes must match the file magic.
            if (d.Length < 20 || BitConverter.ToUInt32(d, 0) != 0x46546C67u) throw new InvalidDataException("not a .glb file");
            // Chunks start after the 12-byte header; each one is a length, a type, then that many
            // bytes of payload.
            int pos = 12;
            while (pos + 8 <= d.Length)
            {
                int len = BitConverter.ToInt32(d, pos);
                uint type = BitConverter.ToUInt32(d, pos + 4);
                // The JSON chunk is decoded as UTF-8 and parsed into dictionaries and lists, which
                // every later lookup casts back.
                if (type == 0x4E4F534Au) _json = (Dictionary<string, object>)MiniJson.Parse(System.Text.Encoding.UTF8.GetString(d, pos + 8, len));
                else if (type == 0x004E4942u) { _bin = new byte[len]; Buffer.BlockCopy(d, pos + 8, _bin, 0, len); }
                // Chunk types other than the two recognised ones are skipped by their length
                // alone.
                pos += 8 + len;
            }
            // Both chunks are required, because materials, nodes and accessor data are all looked
            // up in them.
            if (_json == null || _bin == null) throw new InvalidDataException("missing JSON or BIN chunk");

            //images/textures/materials first so the primitives can reference them
            foreach (Dictionary<string, object> im in List("images"))
                _images.Add(im.ContainsKey("bufferView") ? View(Int(im["bufferView"])) : null);
            foreach (object o in List("textures"))
            {
                object src;
                _textureSource.Add(((Dictionary<string, object>)o).TryGetValue("source", out src) ? Int(src) : -1);
            }
            // Materials are read in array order, so a primitive's material index addresses
            // Materials directly.
            foreach (object o in List("materials")) Materials.Add(ReadMaterial((Dictionary<string, object>)o));

            List<object> scenes = List("scenes");
            // Without a scene key, scene 0 is used; with no scenes array at all, no parts are
            // produced.
            int scene = _json.TryGetValue("scene", out object hs) ? Int(hs) : 0;
            foreach (object r in scenes.Count > 0 ? (List<object>)((Dictionary<string, object>)scenes[scene])["nodes"] : new List<object>())
                Walk(Int(r), Matrix4x4.identity);
        }

        private MaterialInfo ReadMaterial(Dictionary<string, object> m)
        {
            MaterialInfo mat = new MaterialInfo { Name = m.TryGetValue("name", out object nm) ? nm as string : "" };
            if (m.TryGetValue("pbrMetallicRoughness", out object pbr) && pbr is Dictionary<string, object> p)
            {
                // ToColor gives alpha 1 when a factor has only three entries, e.g. emissive [1,
                // 0.5, 0] becomes (1, 0.5, 0, 1).
                if (p.TryGetValue("baseColorFactor", out object c)) mat.BaseColor = ToColor((List<object>)c);
                if (p.TryGetValue("baseColorTexture", out object bt)) mat.BaseTex = TexIndex(bt);
            }
            if (m.TryGetValue("normalTexture", out object n)) mat.NormalTex = TexIndex(n);
            if (m.TryGetValue("emissiveTexture", out object et)) mat.EmissiveTex = TexIndex(et);
            if (m.TryGetValue("emissiveFactor", out object em)) mat.Emissive = ToColor((List<object>)em);
            // Anything other than a boolean true leaves the material single-sided.
            if (m.TryGetValue("doubleSided", out object ds)) mat.DoubleSided = ds is bool b && b;
            if (m.TryGetValue("extensions", out object x) && x is Dictionary<string, object> ex
                && ex.TryGetValue("KHR_materials_emissive_strength", out object es) && es is Dictionary<string, object> pes
                && pes.TryGetValue("emissiveStrength", out object v)) mat.EmissiveStrength = (float)(double)v;
            return mat;
        }

        private int TexIndex(object texInfo)
        {
            int tex = Int(((Dictionary<string, object>)texInfo)["index"]);
            // A texture index outside the texture list yields -1, the same result as having no
            // texture.
            return tex >= 0 && tex < _textureSource.Count ? _textureSource[tex] : -1;
        }

        ///PNG/JPEG bytes of an image, or null.
        public byte[] Image(int index) { return index >= 0 && index < _images.Count ? _images[index] : null; }

        private void Walk(int nodeIdx, Matrix4x4 parent)
        {
            Dictionary<string, object> node = (Dictionary<string, object>)List("nodes")[nodeIdx];
            // Multiplying parent by local applies the node's own transform first and then every
            // ancestor's, so children inherit the accumulated world matrix passed down the
            // recursion.
            Matrix4x4 world = parent * LocalMatrix(node);
            if (node.TryGetValue("mesh", out object meshIdx))
                foreach (object prim in (List<object>)((Dictionary<string, object>)List("meshes")[Int(meshIdx)])["primitives"])
                    ReadPrimitive((Dictionary<string, object>)prim, world);
            if (node.TryGetValue("children", out object children))
                foreach (object c in (List<object>)children) Walk(Int(c), world);
        }

        private static Matrix4x4 LocalMatrix(Dictionary<string, object> n)
        {
            // An explicit matrix takes precedence; translation, rotation and scale are read only
            // when it is absent, each defaulting to identity.
            if (n.TryGetValue("matrix", out object m))
            {
                float[] v = ((List<object>)m).Select(x => (float)(double)x).ToArray();
                Matrix4x4 r = new Matrix4x4();
                // glTF stores matrices column-major, so element c*4+row fills column c, and the
                // translation at positions 12 to 14 lands in the last column.
                for (int c = 0; c < 4; c++) for (int row = 0; row < 4; row++) r[row, c] = v[c * 4 + row];
                return r;
            }
            Vector3 t = n.TryGetValue("translation", out object tv) ? ToV3((List<object>)tv) : Vector3.zero;
            Quaternion rot = Quaternion.identity;
            if (n.TryGetValue("rotation", out object rv))
            {
                float[] q = ((List<object>)rv).Select(x => (float)(double)x).ToArray();
                // glTF lists rotation as x, y, z, w, the same order Unity's constructor takes.
                rot = new Quaternion(q[0], q[1], q[2], q[3]);
            }
            Vector3 s = n.TryGetValue("scale", out object sv) ? ToV3((List<object>)sv) : Vector3.one;
            return Matrix4x4.TRS(t, rot, s);
        }

        private void ReadPrimitive(Dictionary<string, object> p, Matrix4x4 world)
        {
            // A primitive without a mode counts as triangles; any other mode is skipped entirely.
            if (p.TryGetValue("mode", out object mode) && Int(mode) != 4) return;   //triangles only
            Dictionary<string, object> attrs = (Dictionary<string, object>)p["attributes"];
            // Primitives without positions produce no part.
            if (!attrs.ContainsKey("POSITION")) return;

            float[] pos = Floats(Int(attrs["POSITION"]), out int comps);
            float[] nor = attrs.ContainsKey("NORMAL") ? Floats(Int(attrs["NORMAL"]), out int _) : null;
            float[] uv  = attrs.ContainsKey("TEXCOORD_0") ? Floats(Int(attrs["TEXCOORD_0"]), out int _) : null;
            // comps is the POSITION accessor's component count, while vertices below are read
            // three floats at a time.
            int count = pos.Length / comps;
            // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
            // scale; translation has no effect because MultiplyVector ignores it.
            Matrix4x4 normalMatrix = world.inverse.transpose;

            Part part = new Part { Material = p.TryGetValue("material", out object mi) ? Int(mi) : -1 };
            for (int v = 0; v < count; v++)
            {
                Vector3 wp = world.MultiplyPoint3x4(new Vector3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]));
                // Negating X after baking moves the point into Unity's left-handed space.
                part.Positions.Add(new Vector3(-wp.x, wp.y, wp.z));
                if (nor != null)
                {
                    // Normalizing after the transform removes any length change introduced by
                    // scale.
                    Vector3 wn = normalMatrix.MultiplyVector(new Vector3(nor[v * 3], nor[v * 3 + 1], nor[v * 3 + 2])).normalized;
                    part.Normals.Add(new Vector3(-wn.x, wn.y, wn.z));
                }
                part.Uvs.Add(uv != null ? new Vector2(uv[v * 2], 1f - uv[v * 2 + 1]) : Vector2.zero);   //glTF's V runs top-down
            }

            //indices; mirroring X flips winding, so swap the last two of each triangle to keep front faces out
            int[] idx = p.TryGetValue("indices", out object ix) ? Ints(Int(ix)) : Enumerable.Range(0, count).ToArray();
            // Without an indices accessor, vertices are used in order from 0 to count-1. Leftover
            // indices that do not fill a triangle are dropped, and triangle (0, 1, 2) is written
            // as (0, 2, 1).
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                part.Indices.Add(idx[i]);
                part.Indices.Add(idx[i + 2]);
                part.Indices.Add(idx[i + 1]);
            }
            Parts.Add(part);
        }

        private byte[] View(int viewIdx)
        {
            Dictionary<string, object> bv = (Dictionary<string, object>)List("bufferViews")[viewIdx];
            int offset = bv.TryGetValue("byteOffset", out object o) ? Int(o) : 0;
            int length = Int(bv["byteLength"]);
            byte[] bytes = new byte[length];
            // The bytes are copied out, so the returned array does not alias the binary chunk.
            Buffer.BlockCopy(_bin, offset, bytes, 0, length);
            return bytes;
        }

        private void AccessorLayout(int accIdx, out int start, out int count, out int comps, out int compType, out int stride)
        {
            Dictionary<string, object> acc  = (Dictionary<string, object>)List("accessors")[accIdx];
            Dictionary<string, object> view = (Dictionary<string, object>)List("bufferViews")[Int(acc["bufferView"])];
            int viewOffset = view.TryGetValue("byteOffset", out object vo) ? Int(vo) : 0;
            int accOffset  = acc.TryGetValue("byteOffset", out object ao) ? Int(ao) : 0;
            // The accessor's offset is relative to its view, so both offsets are added to get the
            // position inside the binary chunk.
            start = viewOffset + accOffset;
            count = Int(acc["count"]);
            comps = (string)acc["type"] == "SCALAR" ? 1 : (string)acc["type"] == "VEC2" ? 2 : (string)acc["type"] == "VEC3" ? 3 : (string)acc["type"] == "VEC4" ? 4 : 1;
            compType = Int(acc["componentType"]);
            // Component size in bytes is 4 for 5126 and 5125, 2 for 5123 and 5122, and 1
            // otherwise.
            int size = compType == 5126 || compType == 5125 ? 4 : compType == 5123 || compType == 5122 ? 2 : 1;
            // Without byteStride, elements are tightly packed; for example, a float VEC3 gives 4*3
            // = 12 bytes per element.
            stride = view.TryGetValue("byteStride", out object vs) ? Int(vs) : size * comps;
        }

        private float[] Floats(int accIdx, out int comps)
        {
            int start, count, compType, stride;
            AccessorLayout(accIdx, out start, out count, out comps, out compType, out stride);
            if (compType != 5126) throw new InvalidDataException("only float vertex attributes are supported");
            float[] result = new float[count * comps];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < comps; c++) result[i * comps + c] = BitConverter.ToSingle(_bin, start + i * stride + c * 4);
            return result;
        }

        private int[] Ints(int accIdx)
        {
            int start, count, compType, stride, comps;
            AccessorLayout(accIdx, out start, out count, out comps, out compType, out stride);
            int[] result = new int[count];
            for (int i = 0; i < count; i++)
            {
                int o = start + i * stride;
                // Only the first component of each element is read and widened to int; any
                // component type other than the two wider ones is read as a single byte.
                result[i] = compType == 5125 ? (int)BitConverter.ToUInt32(_bin, o)
                          : compType == 5123 ? BitConverter.ToUInt16(_bin, o)
                          : _bin[o];
            }
            return result;
        }

        /// <summary>
        /// A missing top-level array is treated as empty, which keeps images, textures, materials
        /// and scenes optional.
        /// </summary>
        private List<object> List(string key) { return _json.TryGetValue(key, out object v) ? (List<object>)v : new List<object>(); }
        /// <summary>
        /// Convert.ToInt32 accepts whichever boxed numeric type the JSON parser produced.
        /// </summary>
        private static int Int(object o) { return Convert.ToInt32(o); }
        private static Vector3 ToV3(List<object> l) { return new Vector3((float)(double)l[0], (float)(double)l[1], (float)(double)l[2]); }
        private static Color ToColor(List<object> l) { return new Color((float)(double)l[0], (float)(double)l[1], (float)(double)l[2], l.Count > 3 ? (float)(double)l[3] : 1f); }
    }

}
