using UnityEngine;

/// <summary>
/// Puts the mission binoculars on screen. Switching it on swaps the hull reticle for the binocular reticle
/// and draws a dark mask with a round hole in it over the whole screen.
/// </summary>
public sealed class I76Binoculars : MonoBehaviour
{
	/// <summary>
	/// The zoom used while the binoculars are up.
	/// </summary>
	public const float Zoom = 8f;

	/// <summary>
	/// The masks, largest first, with the size each one is drawn at.
	/// </summary>
	private static readonly (string file, int Width, int Height)[] Masks =
	{
		("bmask160.msk", 1600, 1200),
		("bmask128.msk", 1280, 1024),
		("bmask102.msk", 1024, 768),
		("bmask800.msk", 800, 600),
		("bmask640.msk", 640, 480),
	};

	private I76Resources resources;
	private GameObject reticle;
	private GameObject binocularReticle;
	private Texture2D mask;
	private bool maskTried;

	/// <summary>
	/// True while the binocular sight is up.
	/// </summary>
	public bool On { get; private set; }

	/// <summary>
	/// Takes the two reticle meshes that are swapped when the sight changes.
	/// </summary>
	public void Init(I76Resources p_resources, Transform p_reticle, Transform p_binocularReticle)
	{
		resources = p_resources;
		// Null reticles are allowed, so Set can run with either mesh absent.
		reticle = p_reticle != null ? p_reticle.gameObject : null;
		binocularReticle = p_binocularReticle != null ? p_binocularReticle.gameObject : null;
		// The sight always starts off, so the hull reticle is the one shown after Init.
		Set(false);
	}

	/// <summary>
	/// Swaps between the two reticles. The camera and the mask are handled by the caller and by this
	/// script's own OnGUI.
	/// </summary>
	public void Set(bool p_on)
	{
		On = p_on;
		if (reticle != null)
		{
			reticle.SetActive(!p_on);
		}
		if (binocularReticle != null)
		{
			binocularReticle.SetActive(p_on);
		}
	}

	/// <summary>
	/// Decodes the first mask that can be read, largest first. The result is kept, and a failed attempt is
	/// not repeated.
	/// </summary>
	private Texture2D Mask()
	{
		if (maskTried)
		{
			return mask;
		}

		// This is set before any read, so a missing mask logs its warning once and is never
		// searched again.
		maskTried = true;
		foreach ((string file, int width, int height) in Masks)
		{
			byte[] data = resources.Read(file);
			// At least one 16-bit word is needed before decoding is worth trying.
			if (data != null && data.Length >= 2)
			{
				mask = Decode(data, width, height);
				if (mask != null)
				{
					return mask;
				}
			}
		}

		Debug.LogWarning("I76Binoculars: no bmask*.msk found");
		return null;
	}

	/// <summary>
	/// Decodes the run-length mask: runs with the top bit set are dark, the rest stay transparent. Rows are
	/// flipped so the first row of the file ends up at the top of the texture.
	/// </summary>
	private static Texture2D Decode(byte[] p_data, int p_width, int p_height)
	{
		Color32[] pixels = new Color32[p_width * p_height];
		Color32 dark = new Color32(0, 0, 0, 255);
		int pixel = 0;
		int total = pixels.Length;

		// The data is read as little-endian 16-bit words. A trailing odd byte is ignored and a
		// zero word ends the data.
		for (int i = 0; i + 1 < p_data.Length; i += 2)
		{
			int word = p_data[i] | (p_data[i + 1] << 8);
			if (word == 0)
			{
				break;
			}

			// The low 15 bits give the run length and the top bit marks it dark. For example,
			// 0x8010 is 16 dark pixels.
			int run = word & 0x7FFF;
			if ((word & 0x8000) != 0)
			{
				// Runs are clipped at the pixel count, so an overlong run cannot write past the
				// array.
				for (int j = 0; j < run && pixel + j < total; j++)
				{
					int index = pixel + j;
					int x = index % p_width;
					int y = index / p_width;
					// Texture2D row 0 is the bottom row, so file row y goes to row height-1-y.
					pixels[((p_height - 1 - y) * p_width) + x] = dark;
				}
			}
			pixel += run;
		}

		Texture2D texture = new Texture2D(p_width, p_height, TextureFormat.RGBA32, false);
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.name = "I76 binocular mask";
		texture.SetPixels32(pixels);
		// With the second argument true the texture stops being readable, which frees its CPU-side
		// copy.
		texture.Apply(false, true);
		return texture;
	}

	/// <summary>
	/// Draws the dark frame and hole stretched over the whole window, on top of everything.
	/// </summary>
	private void OnGUI()
	{
		// Drawing happens only on Repaint; layout and input events would draw nothing.
		if (!On || Event.current.type != EventType.Repaint)
		{
			return;
		}

		Texture2D texture = Mask();
		if (texture == null)
		{
			return;
		}

		// Lower GUI depth is drawn above scripts that use a higher one.
		GUI.depth = -5;
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texture, ScaleMode.StretchToFill, true);
	}

	private void OnDestroy()
	{
		if (mask != null)
		{
			Object.Destroy(mask);
		}
	}
}
