/*
 * Builds a part's mesh and materials from a POLY shape when the component starts. Start takes the
 * shape's name from the object's name, Read loads it from a mod file or the project archive, and
 * Build turns each face into a fan of triangles in its face group's submesh. Each group uses the
 * material of the first face that reaches it. The shape then goes to ShapeBands, and
 * ClearAllTexels can swap the textured maps for a clear texture.
 */
using System.Collections.Generic;
using System.IO;
using MWImporter;
using MWImporter.BWD;
using UnityEngine;

/// <summary>
/// Builds the part's mesh from the POLY named like its object ("ARM.WTB"): one submesh a face
/// group, each face textured from its slot in the scope's textures (a colour face in its RGB),
/// its band faces handed to ShapeBands.
/// </summary>
public sealed class UseMesh : MonoBehaviour
{
	/// <summary>Whether a mod's POLY (<c>MW2.PRJ/POLY/&lt;name&gt;.WTB</c>) is built in place of
	/// the catalog's.</summary>
	public static bool UseMeshOverrides = true;

	private static readonly string[] s_polyForms = { ".WTB" };

	/// <summary>Colour faces are lit like the textured ones, not drawn flat.</summary>
	public bool LitColorFaces;

	private bool clearAllTexels;
	private Material[] materials;
	private WtbShape shape;

	/// <summary>Set for a part whose faces an effect draws: its own faces then show nothing.</summary>
	public bool ClearAllTexels
	{
		get { return clearAllTexels; }
		// Set before Start, there are no materials yet and ClearTexels does nothing, so Start
		// clears them after Build. Setting it to false does not bring the textures back.
		set
		{
			clearAllTexels = value;
			if (value) ClearTexels();
		}
	}

	private void Start()
	{
		AssetSource source = AssetScope.For(transform);
		// The name is the object's first space-separated word without its extension, so "ARM.WTB
		// 2" reads ARM.
		shape = Read(source, Path.GetFileNameWithoutExtension(gameObject.name.Split(' ')[0]));
		// With no shape, nothing is built, no bands are attached and materials stays null.
		if (shape == null)
			return;
		Build(source);
		ShapeBands.Attach(transform, shape);
		if (clearAllTexels) ClearTexels();
	}

	private static WtbShape Read(AssetSource p_source, string p_name)
	{
		bool mercs = p_source.Version == MWArchive.ArchiveVersion.Mercenaries;
		// When overrides are on, a mod's file wins over the catalog.
		string mod = UseMeshOverrides ? Mods.Replacement(Mods.PrjRoot, "POLY/" + p_name, s_polyForms) : null;
		if (mod != null)
			return WtbShape.Read(File.ReadAllBytes(mod), mercs);
		// An id of zero or less means the catalog has no shape of that name.
		int id = PrjCache.FindResourceIdByName(p_source.Prj, 1, p_name);
		return id > 0 ? WtbShape.Read(PrjCache.Resource(p_source.Prj, "POLY", id), mercs) : null;
	}

	private void Build(AssetSource p_source)
	{
		// groups gives each face index its submesh; count is the number of submeshes and of
		// materials.
		int[] groups = LegacyMeshGroups.FaceGroups(shape, out int count);
		Dictionary<int, BWDTextureID> slots = Slots(p_source);
		TransparentFaceRules rules = TransparentFaceRules.For(p_source.Version);
		List<Vector3> vertices = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int>[] triangles = new List<int>[count];
		materials = new Material[count];
		for (int i = 0; i < shape.Faces.Length; i++)
		{
			WtbShape.Face face = shape.Faces[i];
			// Faces of fewer than three corners make no triangle and are skipped.
			if (face.Indices == null || face.Indices.Length < 3)
				continue;
			int group = groups[i];
			Texture2D texture = FaceTexture(face, slots, rules, p_source.Edition);
			// The first drawable face of a group picks its material, and later faces of that group
			// share it.
			materials[group] ??= FaceMaterial(face, texture);
			// An untextured face uses a 2 by 2 size, so its UVs are divided by 1 and stay in
			// texels.
			Vector2Int size = texture != null ? TextureMods.LogicalSize(texture) : new Vector2Int(2, 2);
			// Each face gets its own copies of its corners, so a shared corner can carry a
			// different UV in each face, and RecalculateNormals gives each face flat normals.
			int first = vertices.Count;
			foreach (ushort index in face.Indices)
			{
				WtbShape.Vertex v = shape.Vertices[index];
				// Centimetres to metres; texels to the 0-1 range, the last texel at 1.
				vertices.Add(new Vector3(v.X, v.Y, v.Z) / 100f);
				// For a 64-texel-wide texture, U 63 gives 63/63 = 1.
				uvs.Add(new Vector2(v.U / Mathf.Max(1f, size.x - 1f), v.V / Mathf.Max(1f, size.y - 1f)));
			}
			// Five corners make (0,1,2), (0,2,3) and (0,3,4) after first: the corner count minus
			// two triangles.
			triangles[group] ??= new List<int>();
			// A fan from the first corner.
			for (int c = 1; c + 1 < face.Indices.Length; c++)
				triangles[group].AddRange(new[] { first, first + c, first + c + 1 });
		}
		Mesh mesh = new Mesh { name = gameObject.name };
		// Past 65535 vertices, 16-bit indices can't reach them all.
		if (vertices.Count > 65535)
			mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		mesh.SetVertices(vertices);
		mesh.SetUVs(0, uvs);
		mesh.subMeshCount = count;
		for (int g = 0; g < count; g++)
			mesh.SetTriangles(triangles[g] ?? new List<int>(), g);
		mesh.RecalculateNormals();
		mesh.RecalculateBounds();
		MeshFilter filter = GetComponent<MeshFilter>();
		if (filter == null) filter = gameObject.AddComponent<MeshFilter>();
		MeshRenderer renderer = GetComponent<MeshRenderer>();
		if (renderer == null) renderer = gameObject.AddComponent<MeshRenderer>();
		filter.sharedMesh = mesh;
		renderer.sharedMaterials = materials;
	}

	/// <summary>The scope's first texture set, else the SceneManager's.</summary>
	private static Dictionary<int, BWDTextureID> Slots(AssetSource p_source)
	{
		SceneLoad textures = p_source.Textures;
		// Unity's object test also treats a destroyed SceneLoad as absent.
		if (!textures)
		{
			GameObject scene = GameObject.FindGameObjectWithTag("SceneManager");
			textures = scene != null ? scene.GetComponent<SceneLoad>() : null;
		}
		return textures != null && textures.textures != null && textures.textures.Count > 0 ? textures.textures[0].Textures : null;
	}

	private static Texture2D FaceTexture(WtbShape.Face p_face, Dictionary<int, BWDTextureID> p_slots, TransparentFaceRules p_rules, GameEdition p_edition)
	{
		// Colour faces, missing slots and slots without frames get no texture. The slot comes from
		// the id's low byte through the edition's mapping.
		if (IsColorFace(p_face) || p_slots == null
			|| !p_slots.TryGetValue(BWDTextureContainer.FaceSlot(p_face.Id & 255, p_edition), out BWDTextureID id)
			|| id.Frames == null || id.Frames.Count == 0)
			return null;
		// The id's high byte is the material id. A transparent one gets the rules' texture for the
		// first frame.
		return p_rules.IsTransparent(p_face.Id >> 8) ? p_rules.Texture(id.Frames[0]) : id.Frames[0].TextureReference.texture;
	}

	/// <summary>
	/// e.g. id 0x4203 with three bytes is a colour face.
	/// </summary>
	private static bool IsColorFace(WtbShape.Face p_face) => p_face.Id >> 12 == 4 && p_face.Bytes != null && p_face.Bytes.Length >= 3;

	private Material FaceMaterial(WtbShape.Face p_face, Texture2D p_texture)
	{
		// Colour faces draw unlit at their exact RGB unless LitColorFaces is set.
		bool flat = IsColorFace(p_face) && !LitColorFaces;
		Material material = new Material(Shader.Find(flat ? "HDRP/Unlit" : "HDRP/Lit")) { name = gameObject.name + " " + (p_face.Id >> 8) };
		if (IsColorFace(p_face))
		{
			Color colour = new Color32(p_face.Bytes[0], p_face.Bytes[1], p_face.Bytes[2], 255);
			material.SetColor(flat ? "_UnlitColor" : "_BaseColor", colour);
		}
		else if (p_texture != null)
			material.SetTexture("_BaseColorMap", p_texture);
		return material;
	}

	private void ClearTexels()
	{
		if (materials == null)
			return;
		foreach (Material material in materials)
			if (material != null && material.GetTexture("_BaseColorMap") != null)
				material.SetTexture("_BaseColorMap", AnimatedFaceTexture.Clear);
	}
}
