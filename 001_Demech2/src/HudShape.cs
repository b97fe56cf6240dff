/*
 * Reads frame header ints from a shape's byte buffer. Each frame's header is found through an
 * offset table that starts at byte 8, with one entry every 8 bytes.
 */
using System;
using UnityEngine;
namespace Demech2
{
	public abstract class HudShape
	{
		public int Id;
		public byte[] Data;
		public abstract int FrameCount { get; }
		public int Resolution(int p_frame)
		{
			int frame = FrameOffset(p_frame);
			int width = BitConverter.ToInt32(Data, frame + 16) - BitConverter.ToInt32(Data, frame + 8) + 1;
			int height = BitConverter.ToInt32(Data, frame + 20) - BitConverter.ToInt32(Data, frame + 12) + 1;
			// Packs the width into the high 16 bits and the height into the low 16. For example,
			// spans 0..319 and 0..199 give 320 << 16 | 200.
			return (width << 16) | (height & 0xFFFF);
		}
		public int Origin(int p_frame)
		{
			return BitConverter.ToInt32(Data, FrameOffset(p_frame) + 4);
		}
		public int Bounds(int p_frame)
		{
			return BitConverter.ToInt32(Data, FrameOffset(p_frame));
		}
		int FrameOffset(int p_frame)
		{
			return BitConverter.ToInt32(Data, 8 + p_frame * 8);
		}
	}
}
