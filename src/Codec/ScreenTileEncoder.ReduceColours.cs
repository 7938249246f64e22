namespace RemoteDesktop.Core.Codec;

public sealed partial class ScreenTileEncoder
{
	/// <summary>
	/// Brings a tile down to at most <paramref name="colours"/> colours in place: the most
	/// frequent colours are kept and every other pixel takes the nearest of them. Runs on the
	/// precode workers, so it uses only the thread-static tables.
	/// </summary>
	private static void ReduceColours(byte[] raw, int colours)
	{
		colours = Math.Clamp(colours, 1, 256);
		uint[] keys = _colourKeys;
		int[] counts = _colourCounts;
		Array.Clear(counts);
		int pixels = raw.Length / 4;
		int distinct = 0;
		for (int i = 0; i < pixels; i++)
		{
			uint key = Key(raw, i * 4);
			int slot = Slot(key);
			while (counts[slot] != 0 && keys[slot] != key)
			{
				slot = (slot + 1) & ColourMask;
			}
			if (counts[slot] == 0)
			{
				// Past three quarters of the table a new colour is not counted, which keeps
				// probing short; it still gets mapped to the nearest kept colour below.
				if (distinct >= ColourTableSize * 3 / 4)
				{
					continue;
				}
				keys[slot] = key;
				distinct++;
			}
			counts[slot]++;
		}
		if (distinct <= colours)
		{
			return;
		}

		// The most frequent colours become the palette.
		Span<uint> palette = stackalloc uint[colours];
		Span<int> paletteCounts = stackalloc int[colours];
		int count = 0;
		for (int slot = 0; slot < ColourTableSize; slot++)
		{
			int n = counts[slot];
			if (n == 0)
			{
				continue;
			}
			if (count < colours)
			{
				palette[count] = keys[slot];
				paletteCounts[count++] = n;
				continue;
			}
			int weakest = 0;
			for (int i = 1; i < count; i++)
			{
				if (paletteCounts[i] < paletteCounts[weakest])
				{
					weakest = i;
				}
			}
			if (n > paletteCounts[weakest])
			{
				palette[weakest] = keys[slot];
				paletteCounts[weakest] = n;
			}
		}

		// Nearest-colour answers are remembered per colour, up to CacheLimit of them, since a
		// tile repeats few colours many times.
		uint[] mapKeys = _mapKeys;
		uint[] mapValues = _mapValues;
		bool[] mapUsed = _mapUsed;
		Array.Clear(mapUsed);
		int cached = 0;
		for (int i = 0; i < pixels; i++)
		{
			int offset = i * 4;
			uint key = Key(raw, offset);
			int slot = Slot(key);
			while (mapUsed[slot] && mapKeys[slot] != key)
			{
				slot = (slot + 1) & ColourMask;
			}
			uint value;
			if (mapUsed[slot])
			{
				value = mapValues[slot];
			}
			else
			{
				value = NearestIn(key, palette, count);
				if (cached < CacheLimit)
				{
					mapUsed[slot] = true;
					mapKeys[slot] = key;
					mapValues[slot] = value;
					cached++;
				}
			}
			raw[offset] = (byte)value;
			raw[offset + 1] = (byte)(value >> 8);
			raw[offset + 2] = (byte)(value >> 16);
			raw[offset + 3] = (byte)(value >> 24);
		}
	}
}
