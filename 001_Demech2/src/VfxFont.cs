/*
 * Measures text with a font held as raw bytes: the height is an int at byte 8, and a glyph offset
 * table starts at byte 16.
 */
using System;
using UnityEngine;
namespace Demech2
{
	public class VfxFont
	{
		protected readonly byte[] data;
		public readonly int Height;
		public VfxFont(byte[] data)
		{
			this.data = data;
			Height = BitConverter.ToInt32(data, 8);
		}
		public int CharacterWidth(char c)
		{
			int num = Glyph(c);
			if (num >= 0)
			{
				return BitConverter.ToInt32(data, num);
			}
			return 0;
		}
		public int TextWidth(string text)
		{
			int num = 0;
			foreach (char c in text)
			{
				num += CharacterWidth(c);
			}
			return num;
		}
		protected int Glyph(char c)
		{
			// Only the char's low byte is used, so 'A' (65) reads its entry at 16 + 260 = 276.
			// Missing, non-positive or out-of-buffer offsets give -1, which means a width of 0.
			int num = 16 + (int)(byte)c * 4;
			if (num + 4 > data.Length)
			{
				return -1;
			}
			int num2 = BitConverter.ToInt32(data, num);
			if (num2 > 0 && num2 + 4 <= data.Length)
			{
				return num2;
			}
			return -1;
		}
	}
}
