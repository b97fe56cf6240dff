// Stand-in for Unity: GameObject.CreatePrimitive, a GameObject with a mesh, a renderer and a collider.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public sealed partial class GameObject
    {
        private static Material s_defaultMaterial;

        /// <summary>A primitive of Unity's sizes. Quad: 1 x 1 facing -z; plane: 10 x 10 facing up; the
        /// solids (not used by the code) get an empty mesh.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject made = new GameObject(type.ToString());
            Mesh mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad)
            {
                mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            }
            else if (type == PrimitiveType.Plane)
            {
                mesh.vertices = new[] { new Vector3(5f, 0f, 5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, -5f) };
                mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            }
            mesh.uv = mesh.vertexCount == 4 ? new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) } : new Vector2[0];
            mesh.RecalculateNormals();
            made.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null)
                s_defaultMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" };
            made.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            made.AddComponent<MeshCollider>().sharedMesh = mesh;
            return made;
        }
    }
}
