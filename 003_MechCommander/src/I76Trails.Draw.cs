using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// The trails' ribbon mesh: between every two neighbouring cross-sections the three sides of the
// triangle make three quads, and the trail's newest, middle and oldest thirds draw with the
// kind's three maps (xxx1_101, xxx1_201, xxx1_301).
public sealed partial class I76Trails {
    private const int Bands = 3;

    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Vector2> uvs = new List<Vector2>();
    private readonly List<int>[] bands = { new List<int>(), new List<int>(), new List<int>() };

    private void Draw(Trail p_t) {
        if (p_t.Look == null) {
            p_t.Look = new GameObject("Trail " + Kinds[p_t.Kind]);
            // The cross-sections are sim space, which is the world root's own frame.
            p_t.Look.transform.SetParent(root, false);
            p_t.Mesh = new Mesh { name = "Trail" };
            p_t.Look.AddComponent<MeshFilter>().sharedMesh = p_t.Mesh;
            p_t.Renderer = p_t.Look.AddComponent<MeshRenderer>();
            p_t.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            Material[] shown = new Material[Bands];
            for (int b = 0; b < Bands; b++) {
                if (materials[p_t.Kind, b] == null) {
                    materials[p_t.Kind, b] = world.SpriteMaterial(Kinds[p_t.Kind] + "_" + (b + 1) + "01.map");
                }
                shown[b] = materials[p_t.Kind, b];
            }
            p_t.Renderer.sharedMaterials = shown;
        }

        vertices.Clear();
        uvs.Clear();
        foreach (List<int> band in bands) {
            band.Clear();
        }
        // The ring runs from Oldest to Newest; a one-node trail has no span to draw.
        int count = (p_t.Newest - p_t.Oldest + Nodes) % Nodes + 1;
        for (int span = 0; span < count - 1; span++) {
            int from = (p_t.Oldest + span) % Nodes;
            int to = Next(from);
            float v0 = span / (float)(count - 1), v1 = (span + 1) / (float)(count - 1);
            // Counted from the newest end, so the newest third is band 0.
            List<int> band = bands[(count - 2 - span) * Bands / (count - 1)];
            for (int side = 0; side < 3; side++) {
                int a = Sides[side * 2], b = Sides[side * 2 + 1];
                int at = vertices.Count;
                vertices.Add(p_t.Points[from, a]);
                vertices.Add(p_t.Points[from, b]);
                vertices.Add(p_t.Points[to, b]);
                vertices.Add(p_t.Points[to, a]);
                uvs.Add(new Vector2(0, v0));
                uvs.Add(new Vector2(1, v0));
                uvs.Add(new Vector2(1, v1));
                uvs.Add(new Vector2(0, v1));
                band.Add(at);
                band.Add(at + 1);
                band.Add(at + 2);
                band.Add(at);
                band.Add(at + 2);
                band.Add(at + 3);
            }
        }
        p_t.Mesh.Clear();
        p_t.Mesh.SetVertices(vertices);
        p_t.Mesh.SetUVs(0, uvs);
        p_t.Mesh.subMeshCount = Bands;
        for (int b = 0; b < Bands; b++) {
            p_t.Mesh.SetTriangles(bands[b], b);
        }
        p_t.Mesh.RecalculateBounds();
    }
}
