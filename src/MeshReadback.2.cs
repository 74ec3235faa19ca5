/*
 * Produces a CPU-readable mesh from a mesh whose data is not readable. ReadableCopy copies each
 * vertex stream and the index buffer from the GPU. It decodes positions, normals and first UVs
 * through Read3 and Read2, which call Comp for every component, then rebuilds the sub-meshes. When
 * the data is missing, empty or in an unsupported layout, it returns null and puts the reason in
 * how.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChaosPolymorph
{
    // a character's skinned mesh is often non-readable.  a readable copy is
    // rebuilt from the mesh's GPU vertex and index buffers.
    internal static class MeshReadback
    {
        public static Mesh ReadableCopy(Mesh src, out string how)
        {
            // A mesh that is already readable is returned itself, not copied.
            if (src.isReadable) { how = "readable"; return src; }

            Mesh m = null;
            try
            {
                int n = src.vertexCount;
                var attrs = src.GetVertexAttributes();

                // Each vertex stream is fetched once, even when several attributes share it; its
                // byte array is count times stride long.
                var streams = new System.Collections.Generic.Dictionary<int, byte[]>();
                foreach (var a in attrs)
                    if (!streams.ContainsKey(a.stream))
                        using (GraphicsBuffer gb = src.GetVertexBuffer(a.stream))
                        {
                            var b = new byte[gb.count * gb.stride];
                            gb.GetData(b);
                            streams[a.stream] = b;
                        }

                var positions = Read3(src, VertexAttribute.Position, n, streams);
                if (positions == null) { how = "GPU read-back: no positions"; return null; }
                // All-zero or NaN positions are treated as a failed read rather than as a real
                // mesh.
                if (positions.All(p => p == Vector3.zero) || positions.Any(p => float.IsNaN(p.x)))
                { how = "GPU read-back returned empty data"; return null; }

                var normals = Read3(src, VertexAttribute.Normal, n, streams);
                var uvs = Read2(src, VertexAttribute.TexCoord0, n, streams);

                int[] tris;
                using (GraphicsBuffer gb = src.GetIndexBuffer())
                {
                    if (src.indexFormat == IndexFormat.UInt16)
                    {
                        var s = new ushort[gb.count]; gb.GetData(s);
                        // 16-bit indices are widened so that both formats share one int array.
                        tris = s.Select(x => (int)x).ToArray();
                    }
                    else
                    {
                        tris = new int[gb.count]; gb.GetData(tris);
                    }
                }

                m = new Mesh { name = src.name + "_readback" };
                // Above 65000 vertices, the mesh switches to 32-bit indices, because 16-bit
                // indices cannot address more than 65536 vertices.
                if (n > 65000) m.indexFormat = IndexFormat.UInt32;
                m.vertices = positions;
                if (normals != null) m.normals = normals;
                if (uvs != null) m.uv = uvs;
                m.subMeshCount = src.subMeshCount;

                for (int s = 0; s < src.subMeshCount; s++)
                {
                    var sub = src.GetSubMesh(s);
                    // Only triangle sub-meshes are rebuilt; any other topology discards the new
                    // mesh and fails.
                    if (sub.topology != MeshTopology.Triangles) { how = "GPU read-back: non-triangle submesh"; UnityEngine.Object.Destroy(m); return null; }
                    var t = new int[sub.indexCount];
                    for (int i = 0; i < sub.indexCount; i++)
                        t[i] = tris[sub.indexStart + i] + sub.baseVertex;
                    m.SetTriangles(t, s);
                }
                // Normals are computed from the triangles only when the source has none; bounds
                // are always recomputed for the new vertices.
                if (normals == null) m.RecalculateNormals();
                m.RecalculateBounds();
                how = "copied from the GPU (" + n + " vertices)";
                return m;
            }
            catch (Exception e)
            {
                // A half-built mesh is destroyed before returning null, so it does not linger.
                if (m != null) UnityEngine.Object.Destroy(m);
                how = "GPU read-back failed: " + e.Message;
                return null;
            }
        }

        private static Vector3[] Read3(Mesh m, VertexAttribute attr, int count, System.Collections.Generic.Dictionary<int, byte[]> streams)
        {
            if (!m.HasVertexAttribute(attr)) return null;
            int stream = m.GetVertexAttributeStream(attr);
            int offset = m.GetVertexAttributeOffset(attr);
            int stride = m.GetVertexBufferStride(stream);
            var fmt = m.GetVertexAttributeFormat(attr);
            var d = streams[stream];
            var o = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Vertex i starts at i times the stream stride plus the attribute offset: with
                // stride 40 and offset 12, vertex 3 reads from byte 132.
                int at = i * stride + offset;
                o[i] = new Vector3(Comp(d, at, fmt, 0), Comp(d, at, fmt, 1), Comp(d, at, fmt, 2));
            }
            return o;
        }

        private static Vector2[] Read2(Mesh m, VertexAttribute attr, int count, System.Collections.Generic.Dictionary<int, byte[]> streams)
        {
            if (!m.HasVertexAttribute(attr)) return null;
            int stream = m.GetVertexAttributeStream(attr);
            int offset = m.GetVertexAttributeOffset(attr);
            int stride = m.GetVertexBufferStride(stream);
            var fmt = m.GetVertexAttributeFormat(attr);
            var d = streams[stream];
            var o = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int at = i * stride + offset;
                o[i] = new Vector2(Comp(d, at, fmt, 0), Comp(d, at, fmt, 1));
            }
            return o;
        }

        private static float Comp(byte[] d, int o, VertexAttributeFormat fmt, int c)
        {
            switch (fmt)
            {
                // Component c sits c times the format width past the attribute start: 4 bytes for
                // Float32, 2 for the 16-bit formats and 1 for the 8-bit ones.
                case VertexAttributeFormat.Float32: return BitConverter.ToSingle(d, o + c * 4);
                case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(BitConverter.ToUInt16(d, o + c * 2));
                // Signed normalised values are divided by the positive maximum, so the lowest raw
                // value (-32768, about -1.00003) is clamped to -1.
                case VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(d, o + c * 2) / 32767f, -1f);
                case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(d, o + c * 2) / 65535f;
                case VertexAttributeFormat.SNorm8:  return Mathf.Max((sbyte)d[o + c] / 127f, -1f);
                case VertexAttributeFormat.UNorm8:  return d[o + c] / 255f;
                // Any other format throws, which ReadableCopy catches and reports as a failed
                // read-back.
                default: throw new NotSupportedException("vertex format " + fmt);
            }
        }
    }
}
