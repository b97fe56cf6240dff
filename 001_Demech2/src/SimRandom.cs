/*
 * Provides two precomputed random streams, gameplay and cosmetic, that draw from fixed tables.
 * Fill builds 127 uniform values and 127 near-normal values from one seed. Cursors in Indexes
 * advance and wrap, so each sequence repeats every 127 draws. Application.quitting releases the
 * persistent native arrays.
 */
using Unity.Collections;
using UnityEngine;
namespace Demech2
{
	public static class SimRandom
	{
		public static NativeArray<int> RandomInts
		{
			get
			{
				Ensure();
				return s_gameplay.RandomInts;
			}
		}
		public static NativeArray<int> Indexes
		{
			get
			{
				Ensure();
				return s_gameplay.Indexes;
			}
		}
		public static void InitRandom(uint p_seed)
		{
			// Releases any earlier arrays before refilling. Removing the handler before adding it
			// keeps a single quitting subscription.
			s_gameplay.Dispose();
			s_gameplay = Fill(p_seed);
			Application.quitting -= Dispose;
			Application.quitting += Dispose;
		}
		static Stream Fill(uint p_seed)
		{
			Stream result = default(Stream);
			result.RandomInts = new NativeArray<int>(Count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			result.NormalRandomInts = new NativeArray<int>(Count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			result.Indexes = new NativeArray<int>(4, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			uint holdrand = p_seed;
			int Rand()
			{
				// Linear congruential step; keeping bits 16 to 30 of the state yields 0 to
				// RandMax.
				holdrand = holdrand * 214013 + 2531011;
				return (int)((holdrand >> 16) & 0x7FFF);
			}
			for (int i = 0; i < Count; i++)
			{
				result.RandomInts[i] = Rand();
			}
			for (int j = 0; j < Count; j++)
			{
				int sum = 0;
				for (int k = 0; k < 30; k++)
				{
					sum += Rand();
				}
				// The sum of 30 draws is close to normal. Doubling it and subtracting 30 * RandMax
				// (983010) centres it on zero before scaling by NormalScale.
				result.NormalRandomInts[j] = (int)((2L * sum - 983010) * 2546602337L * 1024 / 263874737602560L);
			}
			return result;
		}
		static void Ensure()
		{
			// A default stream reads as not created, so the first gameplay draw seeds the stream
			// with 0.
			if (!s_gameplay.IsCreated)
			{
				InitRandom(0u);
			}
		}
		public static int RandomIntBelow(int p_max)
		{
			Ensure();
			return RandomIntBelow(s_gameplay.RandomInts, s_gameplay.Indexes, p_max);
		}
		public static int RandomIntBelow(NativeArray<int> p_randomInts, NativeArray<int> p_indexes, int p_max)
		{
			// NativeArray is a handle, so this write advances the stream's own cursor. A p_max of
			// 0 throws DivideByZeroException.
			int result = p_randomInts[p_indexes[0]] % p_max;
			p_indexes[0] = (p_indexes[0] + 1) % Count;
			return result;
		}
		public static int RandomNormal()
		{
			Ensure();
			return RandomNormal(ref s_gameplay);
		}
		static int RandomNormal(ref Stream p_stream)
		{
			// Cursor 1 serves normal draws. RandomIntBelow2 and RandomNormal2 use cursors 2 and 3
			// over the same tables, so they leave the first two sequences unchanged.
			int result = p_stream.NormalRandomInts[p_stream.Indexes[1]];
			p_stream.Indexes[1] = (p_stream.Indexes[1] + 1) % Count;
			return result;
		}
		public static int RandomIntBelow2(int p_max)
		{
			Ensure();
			int result = s_gameplay.RandomInts[s_gameplay.Indexes[2]] % p_max;
			s_gameplay.Indexes[2] = (s_gameplay.Indexes[2] + 1) % Count;
			return result;
		}
		public static int RandomNormal2()
		{
			Ensure();
			int result = s_gameplay.NormalRandomInts[s_gameplay.Indexes[3]];
			s_gameplay.Indexes[3] = (s_gameplay.Indexes[3] + 1) % Count;
			return result;
		}
		public static void Dispose()
		{
			s_gameplay.Dispose();
			s_cosmetic.Dispose();
		}
		private struct Stream
		{
			public NativeArray<int> RandomInts;
			public NativeArray<int> NormalRandomInts;
			public NativeArray<int> Indexes;
			public bool IsCreated
			{
				get
				{
					return RandomInts.IsCreated;
				}
			}
			public void Dispose()
			{
				if (RandomInts.IsCreated)
				{
					RandomInts.Dispose();
				}
				if (NormalRandomInts.IsCreated)
				{
					NormalRandomInts.Dispose();
				}
				if (Indexes.IsCreated)
				{
					Indexes.Dispose();
				}
			}
		}
		public static class Cosmetic
		{
			private static void Ensure()
			{
				// Seeded once with CosmeticSeed and never reset by InitRandom, so cosmetic draws
				// never move the gameplay cursors.
				if (s_cosmetic.IsCreated)
				{
					return;
				}
				s_cosmetic = Fill(24301u);
				Application.quitting -= Dispose;
				Application.quitting += Dispose;
			}
			public static NativeArray<int> RandomInts
			{
				get
				{
					Ensure();
					return s_cosmetic.RandomInts;
				}
			}
			public static NativeArray<int> Indexes
			{
				get
				{
					Ensure();
					return s_cosmetic.Indexes;
				}
			}
			public static int RandomIntBelow(int p_max)
			{
				Ensure();
				return SimRandom.RandomIntBelow(s_cosmetic.RandomInts, s_cosmetic.Indexes, p_max);
			}
			public static int RandomNormal()
			{
				Ensure();
				return SimRandom.RandomNormal(ref s_cosmetic);
			}
		}
		static Stream s_gameplay;
		static Stream s_cosmetic;
		const int Count = 127;
		const int RandMax = 32767;
		const uint CosmeticSeed = 24301u;
		const long NormalScale = 2546602337L;
	}
}
