/*
 * Decodes FLAC bytes into interleaved floats. Decode opens a Stream, which walks the metadata
 * blocks to STREAMINFO and notes where frames begin, then pulls chunks through Read until it
 * returns nothing. Read and Seek decode one frame at a time into block, a per-channel int array
 * each frame overwrites. Each frame reads its subframes through a Bits reader, then undoes the
 * stereo decorrelation. A failed check sets Failed, and every later NextFrame returns false until
 * Rewind.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// The project's own FLAC decoder, for mod sounds and ripped CD tracks: the STREAMINFO block, then
/// frames of CONSTANT, VERBATIM, FIXED and LPC subframes with Rice-coded residuals and the stereo
/// decorrelation modes. A frame whose header CRC-8 or whole-frame CRC-16 fails ends the stream.
/// Samples come out interleaved, scaled to -1..1.
/// </summary>
public static class FlacDecoder
{
	/// <summary>The whole file's samples; false when it isn't FLAC or a frame is damaged.</summary>
	public static bool Decode(byte[] p_data, out float[] p_samples, out int p_channels, out int p_rate)
	{
		p_samples = null;
		p_channels = p_rate = 0;
		Stream stream = Stream.Open(p_data);
		if (stream == null)
			return false;
		// Reserves room only when STREAMINFO gives a total that still fits an int after
		// multiplying by the channel count; an unknown (zero) or overflowing total starts the list
		// empty.
		List<float> samples = new List<float>(stream.TotalSamples > 0 && stream.TotalSamples < int.MaxValue / stream.Channels ? (int)stream.TotalSamples * stream.Channels : 0);
		float[] buffer = new float[4096 * stream.Channels];
		int read;
		while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			samples.AddRange(new ArraySegment<float>(buffer, 0, read));
		// A stream that fails partway gives false even though earlier frames decoded.
		if (stream.Failed || samples.Count == 0)
			return false;
		p_samples = samples.ToArray();
		p_channels = stream.Channels;
		p_rate = stream.SampleRate;
		return true;
	}

	/// <summary>A FLAC file decoded frame by frame as it is read.</summary>
	public sealed class Stream
	{
		private readonly byte[] data;
		private int firstFrame;
		private int nextFrame;
		private int bitsPerSample;
		private int[][] block;
		private int blockSize;
		/// <summary>
		/// The next sample to hand out from block; equal to blockSize means the block is spent and
		/// the next read decodes a frame.
		/// </summary>
		private int blockAt;
		private float scale;
		private long position;

		public long TotalSamples { get; private set; }
		public int Channels { get; private set; }
		public int SampleRate { get; private set; }

		/// <summary>Set when a frame failed to decode; reading stops there.</summary>
		internal bool Failed { get; private set; }

		private Stream(byte[] p_data)
		{
			data = p_data;
		}

		/// <summary>The stream past its metadata; null when the bytes aren't FLAC or have no
		/// STREAMINFO.</summary>
		public static Stream Open(byte[] p_data)
		{
			// 42 bytes is the marker, one block header and a 34-byte STREAMINFO body.
			if (p_data == null || p_data.Length < 42 || p_data[0] != 'f' || p_data[1] != 'L' || p_data[2] != 'a' || p_data[3] != 'C')
				return null;
			Stream stream = new Stream(p_data);
			int at = 4;
			bool info = false;
			while (true)
			{
				if (at + 4 > p_data.Length)
					return null;
				bool last = (p_data[at] & 0x80) != 0;
				int type = p_data[at] & 0x7F;
				// One byte of last flag and type, then a 24-bit big-endian length; e.g. 0x80 0x00
				// 0x00 0x22 is the last block, type 0, 34 bytes.
				int length = p_data[at + 1] << 16 | p_data[at + 2] << 8 | p_data[at + 3];
				at += 4;
				if (at + length > p_data.Length)
					return null;
				if (type == 0 && length >= 34)
				{
					// Past the block and frame size bounds (16, 16, 24 and 24 bits).
					Bits bits = new Bits(p_data, at + 10);
					stream.SampleRate = (int)bits.Read(20);
					stream.Channels = (int)bits.Read(3) + 1;
					stream.bitsPerSample = (int)bits.Read(5) + 1;
					// The count is 36 bits, read in two parts because Read returns at most 32.
					stream.TotalSamples = (long)bits.Read(4) << 32 | bits.Read(32);
					info = true;
				}
				at += length;
				if (last)
					break;
			}
			if (!info || stream.SampleRate == 0)
				return null;
			stream.firstFrame = at;
			stream.Rewind();
			return stream;
		}

		/// <summary>Fills p_count floats from p_offset, channels interleaved; fewer at the end of
		/// the stream.</summary>
		public int Read(float[] p_buffer, int p_offset, int p_count)
		{
			int written = 0;
			// Only whole sample frames are written, so a p_count below Channels returns 0 and ends
			// Decode's loop.
			while (written + Channels <= p_count)
			{
				if (blockAt >= blockSize && !NextFrame())
					break;
				for (int c = 0; c < Channels; c++)
					p_buffer[p_offset + written + c] = block[c][blockAt] * scale;
				written += Channels;
				blockAt++;
				position++;
			}
			return written;
		}

		public void Rewind()
		{
			nextFrame = firstFrame;
			blockSize = blockAt = 0;
			position = 0;
			Failed = false;
		}

		/// <summary>Moves to a sample (per channel), decoding the frames before it.</summary>
		public void Seek(int p_sample)
		{
			// Frames are found only by walking from the previous one, so going back means decoding
			// forward again from the first frame.
			if (p_sample < position)
				Rewind();
			while (position < p_sample)
			{
				if (blockAt >= blockSize && !NextFrame())
					return;
				// Skips inside the current block without copying; e.g. blocks of 4096 from
				// position 0 to 10000 step 4096, 4096, then 1808.
				int step = (int)Math.Min(blockSize - blockAt, p_sample - position);
				blockAt += step;
				position += step;
			}
		}

		private bool NextFrame()
		{
			// Fewer than 16 bytes left is taken as the end of the stream, without setting Failed.
			if (Failed || nextFrame + 16 > data.Length)
				return false;
			if (!DecodeFrame(nextFrame))
			{
				Failed = true;
				return false;
			}
			return true;
		}

		private static readonly int[] s_rates = { 0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000 };
		private static readonly int[] s_sizes = { 0, 8, 12, 0, 16, 20, 24, 32 };

		private bool DecodeFrame(int p_start)
		{
			Bits bits = new Bits(data, p_start);
			if (bits.Read(14) != 0x3FFE || bits.Read(1) != 0)
				return false;
			bits.Read(1);
			int sizeCode = (int)bits.Read(4);
			int rateCode = (int)bits.Read(4);
			int assignment = (int)bits.Read(4);
			int sampleCode = (int)bits.Read(3);
			// Rejects the reserved values: block size code 0, rate code 15, assignments 11 to 15,
			// sample size code 3 and a set reserved bit.
			if (bits.Read(1) != 0 || sizeCode == 0 || rateCode == 15 || assignment > 10 || sampleCode == 3)
				return false;
			// The frame or sample number, UTF-8 coded: the leading ones say how many bytes follow.
			uint lead = bits.Read(8);
			// Counts the lead byte's leading ones: 0xC5 (110xxxxx) reads one continuation byte,
			// which must begin with bits 10; a lead below 0x80 reads none. The number is
			// discarded.
			for (int mask = 0x80; (lead & mask) != 0 && mask > 1; mask >>= 1)
				if (mask != 0x80 && bits.Read(8) >> 6 != 2)
					return false;
			// Code 3 gives 576 << 1 = 1152; codes 6 and 7 store the size minus one; code 12 gives
			// 256 << 4 = 4096.
			int size = sizeCode == 1 ? 192
				: sizeCode <= 5 ? 576 << (sizeCode - 2)
				: sizeCode == 6 ? (int)bits.Read(8) + 1
				: sizeCode == 7 ? (int)bits.Read(16) + 1
				: 256 << (sizeCode - 8);
			// These rate codes carry the rate in extra bytes, skipped because the STREAMINFO rate
			// serves the whole stream.
			if (rateCode == 12) bits.Read(8);
			else if (rateCode >= 13) bits.Read(16);
			int bps = sampleCode == 0 ? bitsPerSample : s_sizes[sampleCode];
			int channels = assignment <= 7 ? assignment + 1 : 2;
			int headerEnd = bits.BytePosition;
			// The CRC-8 covers the header from the sync code up to the CRC byte; a channel count
			// other than STREAMINFO's is refused so block keeps one shape.
			if (bits.Read(8) != Crc8(data, p_start, headerEnd) || channels != Channels || bits.Overrun)
				return false;
			// A smaller frame reuses the larger arrays; blockSize bounds what is read from them.
			if (block == null || block.Length != channels || block[0].Length < size)
			{
				block = new int[channels][];
				for (int c = 0; c < channels; c++)
					block[c] = new int[size];
			}
			for (int c = 0; c < channels; c++)
			{
				// The side channel carries one bit more.
				bool side = (assignment == 8 && c == 1) || (assignment == 9 && c == 0) || (assignment == 10 && c == 1);
				if (!Subframe(bits, block[c], size, side ? bps + 1 : bps))
					return false;
			}
			int[] a = block[0], b = channels > 1 ? block[1] : null;
			// Mid/side restores the mid's dropped low bit from the side's parity: mid 3, side 1
			// gives 7, then left 4 and right 3.
			for (int i = 0; i < size && assignment >= 8; i++)
				if (assignment == 8)
					b[i] = a[i] - b[i];
				else if (assignment == 9)
					a[i] += b[i];
				else
				{
					int mid = a[i] << 1 | (b[i] & 1);
					int side = b[i];
					a[i] = (mid + side) >> 1;
					b[i] = (mid - side) >> 1;
				}
			// The CRC-16 follows byte padding and covers the whole frame from the sync code.
			bits.Align();
			int frameEnd = bits.BytePosition;
			if (bits.Read(16) != Crc16(data, p_start, frameEnd) || bits.Overrun)
				return false;
			nextFrame = bits.BytePosition;
			blockSize = size;
			blockAt = 0;
			// Maps samples to -1..1; 16 bits gives 1/32768.
			scale = 1f / (1L << (bps - 1));
			return true;
		}

		private static bool Subframe(Bits p_bits, int[] p_out, int p_size, int p_bps)
		{
			// Wasted bits are stored unary minus one, taken off the width, and shifted back in at
			// the end.
			if (p_bits.Read(1) != 0)
				return false;
			int type = (int)p_bits.Read(6);
			int wasted = 0;
			if (p_bits.Read(1) != 0)
				wasted = p_bits.Unary() + 1;
			int bps = p_bps - wasted;
			if (type == 0)
			{
				int value = p_bits.Signed(bps);
				for (int i = 0; i < p_size; i++) p_out[i] = value;
			}
			else if (type == 1)
				for (int i = 0; i < p_size; i++) p_out[i] = p_bits.Signed(bps);
			else if (type >= 8 && type <= 12)
			{
				int order = type - 8;
				if (order > p_size) return false;
				for (int i = 0; i < order; i++) p_out[i] = p_bits.Signed(bps);
				if (!Residual(p_bits, p_out, p_size, order)) return false;
				// FIXED orders 0 to 4 predict by polynomial; order 2 with 10, 12 and residual 1
				// gives 2*12 - 10 + 1 = 15.
				for (int i = order; i < p_size; i++)
					switch (order)
					{
						case 1: p_out[i] += p_out[i - 1]; break;
						case 2: p_out[i] += 2 * p_out[i - 1] - p_out[i - 2]; break;
						case 3: p_out[i] += 3 * p_out[i - 1] - 3 * p_out[i - 2] + p_out[i - 3]; break;
						case 4: p_out[i] += 4 * p_out[i - 1] - 6 * p_out[i - 2] + 4 * p_out[i - 3] - p_out[i - 4]; break;
					}
			}
			else if (type >= 32)
			{
				int order = type - 31;
				if (order > p_size) return false;
				for (int i = 0; i < order; i++) p_out[i] = p_bits.Signed(bps);
				int precision = (int)p_bits.Read(4) + 1;
				if (precision == 16) return false;
				int shift = p_bits.Signed(5);
				if (shift < 0) return false;
				int[] coefficients = new int[order];
				for (int j = 0; j < order; j++) coefficients[j] = p_bits.Signed(precision);
				if (!Residual(p_bits, p_out, p_size, order)) return false;
				for (int i = order; i < p_size; i++)
				{
					long sum = 0;
					// Summed in 64 bits so wide samples times coefficients cannot overflow before
					// the shift.
					for (int j = 0; j < order; j++) sum += (long)coefficients[j] * p_out[i - 1 - j];
					p_out[i] += (int)(sum >> shift);
				}
			}
			else
				return false;
			if (wasted > 0)
				for (int i = 0; i < p_size; i++) p_out[i] <<= wasted;
			return !p_bits.Overrun;
		}

		/// <summary>Adds the residual to p_out from the predictor's order on; the samples there
		/// hold the residual alone until the caller predicts.</summary>
		private static bool Residual(Bits p_bits, int[] p_out, int p_size, int p_order)
		{
			int method = (int)p_bits.Read(2);
			if (method > 1) return false;
			// The all-ones parameter escapes to raw residuals of a width given in the next 5 bits.
			int paramBits = method == 0 ? 4 : 5;
			uint escape = method == 0 ? 15u : 31u;
			int partitionOrder = (int)p_bits.Read(4);
			int partitions = 1 << partitionOrder;
			int perPartition = p_size >> partitionOrder;
			// The block must split evenly into 2^order partitions, and the first skips the warm-up
			// samples; e.g. 4096 at order 4 is 256 each, the first holding 256 - p_order.
			if (perPartition << partitionOrder != p_size || perPartition < p_order) return false;
			int at = p_order;
			for (int p = 0; p < partitions; p++)
			{
				int count = p == 0 ? perPartition - p_order : perPartition;
				uint parameter = p_bits.Read(paramBits);
				if (parameter == escape)
				{
					int raw = (int)p_bits.Read(5);
					for (int i = 0; i < count; i++) p_out[at++] = p_bits.Signed(raw);
				}
				else
					for (int i = 0; i < count; i++)
					{
						uint value = (uint)p_bits.Unary() << (int)parameter | p_bits.Read((int)parameter);
						// Folds back to signed: 0, 1, 2, 3 become 0, -1, 1, -2.
						p_out[at++] = (int)(value >> 1) ^ -(int)(value & 1);
						if (p_bits.Overrun) return false;
					}
			}
			return true;
		}

		/// <summary>
		/// The FLAC header CRC-8, polynomial 0x07 from zero, bit by bit.
		/// </summary>
		private static byte Crc8(byte[] p_data, int p_from, int p_to)
		{
			int crc = 0;
			for (int i = p_from; i < p_to; i++)
			{
				crc ^= p_data[i];
				for (int b = 0; b < 8; b++)
					crc = (crc & 0x80) != 0 ? (crc << 1 ^ 0x07) & 0xFF : crc << 1 & 0xFF;
			}
			return (byte)crc;
		}

		private static readonly ushort[] s_crc16 = Crc16Table();

		private static ushort[] Crc16Table()
		{
			ushort[] table = new ushort[256];
			for (int n = 0; n < 256; n++)
			{
				int crc = n << 8;
				for (int b = 0; b < 8; b++)
					crc = (crc & 0x8000) != 0 ? crc << 1 ^ 0x8005 : crc << 1;
				table[n] = (ushort)crc;
			}
			return table;
		}

		private static ushort Crc16(byte[] p_data, int p_from, int p_to)
		{
			int crc = 0;
			for (int i = p_from; i < p_to; i++)
				crc = (crc << 8 ^ s_crc16[(crc >> 8 ^ p_data[i]) & 0xFF]) & 0xFFFF;
			return (ushort)crc;
		}
	}

	/// <summary>Bits most significant first; reading past the end gives zeros and sets
	/// Overrun.</summary>
	private sealed class Bits
	{
		private readonly byte[] data;
		private int next;
		/// <summary>
		/// The low `cached` bits of cache are unread; Fill appends a byte at the bottom.
		/// </summary>
		private ulong cache;
		private int cached;

		public bool Overrun { get; private set; }

		public Bits(byte[] p_data, int p_at)
		{
			data = p_data;
			next = p_at;
		}

		/// <summary>The byte the next read starts in, once aligned.</summary>
		public int BytePosition => next - cached / 8;

		private void Fill()
		{
			// Past the end zeros are fed in, so callers check Overrun rather than bounds.
			if (next >= data.Length) Overrun = true;
			cache = cache << 8 | (next < data.Length ? data[next] : 0u);
			next++;
			cached += 8;
		}

		public uint Read(int p_count)
		{
			if (p_count == 0) return 0;
			while (cached < p_count) Fill();
			cached -= p_count;
			return (uint)(cache >> cached & (1UL << p_count) - 1);
		}

		public int Signed(int p_count)
		{
			if (p_count == 0) return 0;
			uint value = Read(p_count);
			// Sign-extends through the top of 32 bits; the 5 bits 11110 give -2.
			return (int)(value << (32 - p_count)) >> (32 - p_count);
		}

		/// <summary>The count of zero bits before the next one bit.</summary>
		public int Unary()
		{
			int zeros = 0;
			// Stops on overrun so trailing zeros cannot loop forever.
			while (!Overrun)
			{
				if (cached == 0) Fill();
				cached--;
				if ((cache >> cached & 1) != 0) return zeros;
				zeros++;
			}
			return zeros;
		}

		public void Align()
		{
			// Drops the part-read byte's remaining bits, leaving whole bytes.
			cached -= cached % 8;
		}
	}
}
