/*
 * Returns a mesh whose vertex data the CPU can read. A readable source is returned as is.
 * Otherwise each vertex stream and the index buffer are read back from the GPU as raw bytes, and a
 * new mesh is built from them. Read3 and Read2 walk a stream's bytes by stride and offset, and
 * Comp decodes each component according to the attribute's format. Triangles are rebuilt per
 * submesh. Any failure returns null, and the out string always states which path was taken or why
 * it stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ChaosPolymorph
{
    internal static class MeshReadback
    {
        /// <summary>
        /// A plain CPU-readable copy of any mesh: the mesh itself when readable, else rebuilt from a
        /// GPU read-back — positions, normals and uvs, with the submesh indices kept.
        /// </summary>
        public static Mesh ReadableCopy(Mesh src, out string how)
        {
            if (src.isReadable)
            {
                how = "readable";
                // The caller receives src itself, not a copy, so changes to the result change the
                // source mesh.
                return src;
            }
            Mesh m = null;
            try
            {
                // raw CPU copies of every vertex stream; uvs go through the attribute format,
                // which covers float UVs and the compressed formats these meshes ship with
                int count = src.vertexCount;
                var inAttrs = src.GetVertexAttributes();
                // Keyed by stream index. Several attributes usually share one stream, so the
                // ContainsKey check copies each stream only once.
                var streams = new Dictionary<int, byte[]>();
                foreach (var a in inAttrs)
                    if (!streams.ContainsKey(a.stream))
                    {
                        using var buf = src.GetVertexBuffer(a.stream);
                        // Total bytes in the stream: vertices times bytes per vertex, e.g. 100
                        // vertices at stride 32 give 3200 bytes.
                        var data = new byte[buf.count * buf.stride];
                        buf.GetData(data);
                        streams[a.stream] = data;
                    }
                Vector3[] verts = Read3(src, VertexAttribute.Position, count, streams);
                if (verts == null)                       // no positions in a copied stream
                {
                    how = "GPU read-back: no positions";
                    return null;
                }
                // A read-back where every position is zero, or any x is NaN, is treated as having
                // returned nothing usable.
                if (verts.All(p => p == Vector3.zero) || verts.Any(p => float.IsNaN(p.x)))
                {
                    how = "GPU read-back returned empty data";
                    return null;
                }
                Vector3[] nrm = Read3(src, VertexAttribute.Normal, count, streams);
                // Normals and the first uv set are optional; both are null when the mesh lacks
                // that attribute.
                Vector2[] uv  = Read2(src, VertexAttribute.TexCoord0, count, streams);
                // the index buffer, widened to int indices
                int[] tris;
                using (var ib = src.GetIndexBuffer())
                {
                    // A 16-bit index buffer is read as ushort and widened, so the submesh loop
                    // below works on one int array for both formats.
                    if (src.indexFormat == IndexFormat.UInt16)
                    {
                        var raw16 = new ushort[ib.count];
                        ib.GetData(raw16);
                        tris = raw16.Select(x => (int)x).ToArray();
                    }
                    else
                    {
                        tris = new int[ib.count];
                        ib.GetData(tris);
                    }
                }
                m = new Mesh { name = src.name + "_readback" };
                // The default 16-bit index format cannot address more than 65535 vertices; larger
                // meshes switch to 32-bit indices before the vertices are assigned.
                if (count > 65000) m.indexFormat = IndexFormat.UInt32;   // 64k vertex limit
                m.vertices = verts;
                if (nrm != null) m.normals = nrm;
                if (uv != null) m.uv = uv;
                m.subMeshCount = src.subMeshCount;
                for (int i = 0; i < src.subMeshCount; i++)
                {
                    var sm = src.GetSubMesh(i);
                    if (sm.topology != MeshTopology.Triangles)
                    {
                        how = "GPU read-back: non-triangle submesh";
                        UnityEngine.Object.Destroy(m);
                        return null;
                    }
                    var st = new int[sm.indexCount];
                    for (int k = 0; k < sm.indexCount; k++)
                        st[k] = tris[sm.indexStart + k] + sm.baseVertex;
                    m.SetTriangles(st, i);
                }
                // Normals are recomputed from the triangles only when the source had none; this
                // must follow SetTriangles.
                if (nrm == null) m.RecalculateNormals();
                m.RecalculateBounds();
                how = $"copied from the GPU ({count} vertices)";
                return m;
            }
            catch (Exception e)
            {
                // Any exception lands here and yields null, including the NotSupportedException
                // Comp throws for an unhandled vertex format; a half-built copy is destroyed.
                if (m != null) UnityEngine.Object.Destroy(m);
                how = "GPU read-back failed: " + e.Message;
                return null;
            }
        }

        /// <summary>Components from the attribute's stream, converted however the format packs them.</summary>
        private static Vector3[] Read3(Mesh m, VertexAttribute attr, int count,
                                       Dictionary<int, byte[]> streams)
        {
            // An absent attribute yields null, which callers treat as "not present".
            if (!m.HasVertexAttribute(attr)) return null;
            int s = m.GetVertexAttributeStream(attr), off = m.GetVertexAttributeOffset(attr);
            int stride = m.GetVertexBufferStride(s);
            var fmt = m.GetVertexAttributeFormat(attr);
            var data = streams[s];
            var r = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                // Byte offset of vertex i's attribute within the stream. For example, stride 32,
                // offset 12 and vertex 2 give byte 76.
                int o = i * stride + off;
                r[i] = new Vector3(Comp(data, o, fmt, 0), Comp(data, o, fmt, 1), Comp(data, o, fmt, 2));
            }
            return r;
        }

        private static Vector2[] Read2(Mesh m, VertexAttribute attr, int count,
                                       Dictionary<int, byte[]> streams)
        {
            if (!m.HasVertexAttribute(attr)) return null;
            int s = m.GetVertexAttributeStream(attr), off = m.GetVertexAttributeOffset(attr);
            int stride = m.GetVertexBufferStride(s);
            var fmt = m.GetVertexAttributeFormat(attr);
            var data = streams[s];
            var r = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                int o = i * stride + off;
                r[i] = new Vector2(Comp(data, o, fmt, 0), Comp(data, o, fmt, 1));
            }
            return r;
        }

        /// <summary>
        /// c is the component index (0 = x, 1 = y, 2 = z). Each component is 4 bytes for Float32, 2
        /// bytes for Float16 and 16-bit norms, and 1 byte for 8-bit norms.
        /// </summary>
        private static float Comp(byte[] d, int o, VertexAttributeFormat fmt, int c)
        {
            switch (fmt)
            {
                case VertexAttributeFormat.Float32:   return BitConverter.ToSingle(d, o + c * 4);
                case VertexAttributeFormat.Float16:   return Mathf.HalfToFloat(BitConverter.ToUInt16(d, o + c * 2));
                // Signed norms divide by the largest positive value, so the most negative raw
                // value overshoots: -32768/32767 ≈ -1.00003, which is clamped to -1.
                case VertexAttributeFormat.SNorm16:   return Mathf.Max(BitConverter.ToInt16(d, o + c * 2) / 32767f, -1f);
                case VertexAttributeFormat.UNorm16:   return BitConverter.ToUInt16(d, o + c * 2) / 65535f;
                case VertexAttributeFormat.SNorm8:    return Mathf.Max((sbyte) d[o + c] / 127f, -1f);
                case VertexAttributeFormat.UNorm8:    return d[o + c] / 255f;
                // Any other format throws; ReadableCopy catches it and returns null.
                default:                              throw new NotSupportedException("vertex format " + fmt);
            }
        }
    }
}
