using UnityEngine;
using UnityEngine.Rendering;

using Demech2;

// Stand-ins for a mech's OWN body parts while they are hidden from the pilot's eye.
//
// A hidden renderer gets two twins carrying its mesh and materials:
//
//   - a shadows-only twin on the source's own layer, so the body still casts its
//     shadow, and
//   - a twin in `OwnMechHidden', a layer the cockpit camera culls, so that only
//     reflections can still show the body.
public sealed class ViewHiddenTwin : MonoBehaviour
{
	public static int HiddenLayer => LayerMask.NameToLayer("OwnMechHidden");

	// Showing the source hides its twins; hiding it builds the twins once and shows
	// them.  p_mesh, when given, is the mesh the twins carry instead of the source's.
	public static void Show( MeshRenderer p_source, bool p_show, Mesh p_mesh = null )
	{
		// A null source is ignored, so callers may pass a renderer that has already been
		// destroyed.
		if ( p_source == null ) { return; }

		ViewHiddenTwin twin = p_source.GetComponent<ViewHiddenTwin>();

		if ( p_show )
		{
			if ( twin != null ) { twin.SetShown( false ); }
			return;
		}

		if ( twin == null ) { twin = p_source.gameObject.AddComponent<ViewHiddenTwin>(); }

		// The twins are built only once, on the first hide; later hides just enable them again, so
		// a p_mesh passed later is ignored.
		if ( twin.shadow == null )
		{
			Mesh mesh = p_mesh != null ? p_mesh
					  : p_source.GetComponent<MeshFilter>()?.sharedMesh;

			// Both are built at once: the shadow is cast from the geometry's own
			// layer, the reflection twin goes on the hidden layer when it exists.
			twin.shadow = Make( p_source, mesh, p_source.gameObject.layer,
								ShadowCastingMode.ShadowsOnly, "View-hidden shadow" );

			int hidden = HiddenLayer;

			// NameToLayer gives -1 when the project has no such layer, and then only the shadow
			// twin is made.
			if ( hidden >= 0 )
			{
				twin.reflected = Make( p_source, mesh, hidden,
									   ShadowCastingMode.Off, "View-hidden reflection" );
			}
		}

		twin.SetShown( true );
	}

	// True when p_child is one of our stand-ins rather than a child of the model.
	public static bool IsStandIn( Transform p_child )
	{
		Transform parent = p_child.parent;

		return parent != null
			&& parent.TryGetComponent( out ViewHiddenTwin twin )
			&& ( ( twin.shadow != null && twin.shadow.transform == p_child )
			  || ( twin.reflected != null && twin.reflected.transform == p_child ) );
	}

	void SetShown( bool p_on )
	{
		if ( shadow != null ) { shadow.enabled = p_on; }
		if ( reflected != null ) { reflected.enabled = p_on; }
	}

	static MeshRenderer Make( MeshRenderer p_source, Mesh p_mesh, int p_layer,
							  ShadowCastingMode p_mode, string p_name )
	{
		GameObject twin = new GameObject( p_name ) { layer = p_layer };
		// Parented with a zero local transform, so the twin moves and scales exactly with its
		// source.
		twin.transform.SetParent( p_source.transform, false );

		twin.AddComponent<MeshFilter>().sharedMesh = p_mesh;
		MeshRenderer renderer = twin.AddComponent<MeshRenderer>();
		// The material array is shared with the source, not copied per twin.
		renderer.sharedMaterials = p_source.sharedMaterials;
		renderer.shadowCastingMode = p_mode;
		return renderer;
	}

	MeshRenderer shadow;
	MeshRenderer reflected;
}
