/*
 * Builds a binary glTF model with SharpGLTF. Each Part's flat float array becomes a position
 * accessor, a one-primitive mesh and a scene node with the part's name, and the file is saved
 * after its folder is created. Hosts.Model writes these beside the test binaries and deletes them
 * when disposed.
 */
using System.IO;
using SharpGLTF.Schema2;

namespace Skyherd.Tests
{
    // Writes tiny .glb models: one node a part, each part a triangle list.
    public static class Glb
    {
        public sealed class Part
        {
            public string Name;
            public float[] Xyz;

            public Part(string name, params float[] xyz)
            {
                Name = name;
                Xyz = xyz;
            }
        }

        public static string Write(string path, params Part[] parts)
        {
            ModelRoot model = ModelRoot.CreateModel();
            Scene scene = model.UseScene("scene");
            foreach (Part part in parts)
            {
                // Four bytes per float, because BlockCopy copies the floats' raw bytes into the
                // buffer view.
                byte[] data = new byte[part.Xyz.Length * 4];
                System.Buffer.BlockCopy(part.Xyz, 0, data, 0, data.Length);
                Accessor positions = model.CreateAccessor();
                // The vertex count is Length / 3, so Xyz holds x, y, z triples: Block's nine
                // floats give three vertices, which make one triangle.
                positions.SetVertexData(model.UseBufferView(data), 0, part.Xyz.Length / 3, new SharpGLTF.Memory.AttributeFormat(DimensionType.VEC3));
                Mesh mesh = model.CreateMesh(part.Name);
                mesh.CreatePrimitive().SetVertexAccessor("POSITION", positions);
                scene.CreateNode(part.Name).Mesh = mesh;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            model.SaveGLB(path);
            return path;
        }

        // A one-metre box-ish model for any part the test only needs to exist.
        public static Part Block(string name)
        {
            // Three vertices spanning -0.5 to 0.5 in x and z and 0 to 1 in y, so the single
            // triangle's bounds fill a one-metre cube.
            return new Part(name, -0.5f, 0f, -0.5f, 0.5f, 1f, 0.5f, 0.5f, 0f, 0.5f);
        }
    }
}
