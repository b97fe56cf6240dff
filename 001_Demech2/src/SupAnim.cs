/*
 * Fades the palette up from black to a shape's palette over several update calls. It then redraws
 * the shape with an overlay frame that advances every 0.33 seconds of host real time. StartSupAnim
 * captures the target palette and the per-step increments, and UpdateSupAnim must then be called
 * repeatedly. The last fade step hands over to StartAnimation.
 */
namespace Demech2
{
	// Host-independent support-animation state. The platform supplies texture
	// creation, palette indexing, drawing and clock through ISupAnimHost.
	public sealed class SupAnim
	{
		public const int c_width = 640;
		public const int c_height = 480;
		private const float c_framePeriod = 0.33f;

		private static byte[,] s_supAnimPalette;
		private readonly ISupAnimHost host;
		private int g_supAnimFrameCount;
		private int g_supAnimFrame;
		private int g_supAnimX;
		private int g_supAnimY;
		private int steps;
		private int step;
		private float nextFrame;

		private static byte[,] g_supAnimPalette
		{
			get
			{
				// Built once from SimTables.LoadingPalette and cached in the static field for
				// every instance.
				if (s_supAnimPalette != null) return s_supAnimPalette;
				LoadingColor[] loading = SimTables.LoadingPalette;
				byte[,] palette = new byte[loading.Length, 3];
				for (int i = 0; i < loading.Length; i++)
				{
					palette[i, 0] = loading[i].r;
					palette[i, 1] = loading[i].g;
					palette[i, 2] = loading[i].b;
				}
				return s_supAnimPalette = palette;
			}
		}

		public bool Shown { get; private set; }
		private readonly byte[] target = new byte[768];
		private readonly double[] deltas = new double[768];

		public SupAnim(ISupAnimHost p_host) { host = p_host; }

		public void StartSupAnim(bool p_slowFade)
		{
			host.DrawShape(false, 0, 0, 0);
			host.ShapePalette(target);
			// A slow fade runs 15 steps and a fast one runs 1. With 15 steps, a target byte of 150
			// rises by 10 per call: 30 after the third call.
			steps = (p_slowFade ? 30 : 2) >> 1;
			for (int i = 0; i < 768; i++) deltas[i] = target[i] / (double)steps;
			step = steps;
			Shown = false;
			host.Realize(new byte[768]);
		}

		public void UpdateSupAnim()
		{
			if (step > 0)
			{
				step--;
				byte[] palette = new byte[768];
				for (int i = 0; i < 768; i++) palette[i] = (byte)((steps - step) * deltas[i]);
				if (step == 0) StartAnimation(palette);
				else host.Realize(palette);
				return;
			}
			// With no shape, or fewer than two frames, there is nothing to animate, so the fade
			// alone counts as shown.
			if (!host.HasShape || g_supAnimFrameCount < 2) { Shown = true; return; }
			if (host.RealTime < nextFrame) return;
			nextFrame = host.RealTime + c_framePeriod;
			host.ClearPage();
			host.DrawShape(false, 0, 0, 0);
			host.DrawShape(true, g_supAnimFrame, g_supAnimX, g_supAnimY);
			host.Realize(null);
			g_supAnimFrame = (g_supAnimFrame + 1) % g_supAnimFrameCount;
			Shown = true;
		}

		private void StartAnimation(byte[] p_palette)
		{
			bool ownsFirstColors = host.OwnsFirstColors;
			// Unless the host owns them, the first 16 colours, three bytes each, are replaced by
			// the loading palette.
			for (int i = 0; i < 16 && !ownsFirstColors; i++)
				for (int c = 0; c < 3; c++)
					p_palette[i * 3 + c] = g_supAnimPalette[i, c];
			host.Realize(p_palette);
			if (!host.HasShape) return;
			g_supAnimFrameCount = host.ShapeFrameCount();
			g_supAnimFrame = 0;
			g_supAnimX = 351;
			g_supAnimY = 0;
			nextFrame = host.RealTime + c_framePeriod;
		}
	}
}
