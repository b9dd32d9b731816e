using System.Collections.Generic;
using System.IO;
using Gltf = SharpGLTF.Schema2;
using UnityEngine;

namespace Skyherd
{
    /// <summary>
    /// Loads the optional .glb models that a user puts beside the DLL, and picks a shader for
    /// the materials built in code.
    /// </summary>
    public static class SkyherdGlb
    {
        // Tried in order; the first one the game knows is used.
        private static readonly string[] ShaderNames = new string[]
        {
            "Custom/Piece", "Standard", "Legacy Shaders/Diffuse", "Sprites/Default", "Unlit/Color"
        };

        private static Shader s_shader;

        public static Shader FindValidShader()
        {
            if (s_shader != null)
            {
                return s_shader;
            }

            for (int i = 0; i < ShaderNames.Length; i++)
            {
                s_shader = Shader.Find(ShaderNames[i]);
                if (s_shader != null)
                {
                    break;
                }
            }
            return s_shader;
        }

        /// <summary>
        /// Builds a GameObject from PluginDir/fileName: one child a glTF node, named as the node
        /// and placed by its world matrix, with a MeshFilter and MeshRenderer when the node has a
        /// mesh. Returns null when the file is not there or cannot be read.
        /// </summary>
        public static GameObject Load(string fileName)
        {
            string path = Path.Combine(SkyherdPlugin.PluginDir, fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            Gltf.ModelRoot model;
            try
            {
                model = Gltf.ModelRoot.Load(path);
            }
            catch (System.Exception e)
            {
                SkyherdPlugin.Log.LogWarning("Skyherd: could not read " + fileName + ": " + e.Message);
                return null;
            }

            GameObject root = new GameObject(Path.GetFileNameWithoutExtension(fileName));
            Material material = new Material(FindValidShader());
            foreach (Gltf.Node node in model.LogicalNodes)
            {
                GameObject child = new GameObject(string.IsNullOrEmpty(node.Name) ? "node" + node.LogicalIndex : node.Name);
                child.transform.SetParent(root.transform, false);
                System.Numerics.Vector3 scale, position;
                System.Numerics.Quaternion rotation;
                if (System.Numerics.Matrix4x4.Decompose(node.WorldMatrix, out scale, out rotation, out position))
                {
                    child.transform.localPosition = new Vector3(position.X, position.Y, position.Z);
                    child.transform.localRotation = new Quaternion(rotation.X, rotation.Y, rotation.Z, rotation.W);
                    child.transform.localScale = new Vector3(scale.X, scale.Y, scale.Z);
                }

                if (node.Mesh == null)
                {
                    continue;
                }

                child.AddComponent<MeshFilter>().sharedMesh = BuildMesh(node.Mesh);
                child.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            return root;
        }

        // All triangle primitives of a glTF mesh, merged into one mesh.
        private static Mesh BuildMesh(Gltf.Mesh source)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            foreach (Gltf.MeshPrimitive primitive in source.Primitives)
            {
                Gltf.Accessor positions = primitive.GetVertexAccessor("POSITION");
                if (positions == null || primitive.DrawPrimitiveType != Gltf.PrimitiveType.TRIANGLES)
                {
                    continue;
                }

                int first = vertices.Count;
                foreach (System.Numerics.Vector3 p in positions.AsVector3Array())
                {
                    vertices.Add(new Vector3(p.X, p.Y, p.Z));
                }
                // A primitive without indices draws its vertices in order.
                IList<uint> indices = primitive.GetIndices();
                for (int i = 0; i < (indices != null ? indices.Count : vertices.Count - first); i++)
                {
                    triangles.Add(first + (indices != null ? (int)indices[i] : i));
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = source.Name ?? "glb";
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
