// Stand-in for part of the Unity engine, written for this project: the engine's random numbers.
// A fixed seed (0 unless InitState is called), so runs repeat exactly.
using System;

namespace UnityEngine
{
  public sealed class Random
  {
    static uint s_x, s_y, s_z, s_w;

    static Random()
    {
      InitState(0);
    }

    public static void InitState(int seed)
    {
      // Spread the seed over the four state words (xorshift128 must not start all zero).
      ulong s = (ulong)(uint)seed;
      s_x = nextSeedWord(ref s);
      s_y = nextSeedWord(ref s);
      s_z = nextSeedWord(ref s);
      s_w = nextSeedWord(ref s) | 1u;
    }

    static uint nextSeedWord(ref ulong s)
    {
      s += 0x9E3779B97F4A7C15UL;
      ulong z = s;
      z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
      z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
      return (uint)(z ^ (z >> 31));
    }

    static uint next()
    {
      uint t = s_x ^ (s_x << 11);
      s_x = s_y;
      s_y = s_z;
      s_z = s_w;
      s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
      return s_w;
    }

    // 0..1, both ends included.
    public static float value
    {
      get { return (next() & 0xFFFFFF) / (float)0xFFFFFF; }
    }

    // min..max, both ends included.
    public static float Range(float minInclusive, float maxInclusive)
    {
      return minInclusive + (maxInclusive - minInclusive) * value;
    }

    // min..max-1; min when the range is empty.
    public static int Range(int minInclusive, int maxExclusive)
    {
      if (maxExclusive <= minInclusive)
        return minInclusive;
      return minInclusive + (int)(next() % (uint)(maxExclusive - minInclusive));
    }
  }
}
