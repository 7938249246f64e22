using System.Buffers;
using System.IO.Compression;
using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.Core.Codec;

/// <summary>
/// Encodes captured frames as tiles, comparing each frame to the last one sent.
///
/// A still screen produces no tiles; a flat tile is described by its single colour, a tile
/// with few colours by a palette, and detailed regions are deflate-compressed or, while the
/// screen is moving, JPEG-encoded. Once the screen has been still for a few frames, tiles the
/// decoder holds in lossy form are repainted losslessly within a byte and time budget.
/// </summary>
public sealed partial class ScreenTileEncoder
{
	public const int TileSize = 64;

	// Tiles are gathered into packets of about this many payload bytes.
	private const int MaxPacketPayload = 12 * 1024;

	// The image as the decoder holds it, which differs from the true screen wherever a
	// lossy tile was shown.
	private byte[] _decoderState;

	// The last frame's true pixels.
	private byte[] _previousTrue;

	// The dimensions that state was kept at, so a new size starts over rather than
	// indexing a buffer sized for another desktop.
	private int _previousWidth;
	private int _previousHeight;

	// Above this many changed tiles a frame counts as motion and is sent lossy.
	private const int MotionTileThreshold = 24;

	// At or below this many changed tiles a frame counts as still.
	private const int IdleTileThreshold = 2;

	// A still screen is only refreshed losslessly once it has been still for this many frames.
	private const int QuietFramesBeforeRefresh = 5;
	private int _quietFrames;

	// Tiles marked for repainting per frame by the heal cursor, so a tile that arrived lossy
	// and has not changed since is eventually resent.
	private const int HealTilesPerFrame = 2;

	// Frames with more changed tiles than this are motion, and are not healed.
	private const int HealMaxMovingTiles = 128;
	private int _healCursor;

	// How many frames after the last change the heal cursor keeps running.
	private const int HealActiveFrames = 600;
	private int _healFramesRemaining;

	// Bytes a single still frame may spend on lossless refresh.
	private const int RefreshBudgetBytes = 64 * 1024;

	private const int DefaultRefreshTimeBudgetMicros = 8000;

	private long _phPalette, _phJpegEnc, _phJpegDec, _phReduce, _phCompress;

	// Colours a lossy tile is reduced to when uncongested.
	private const int MotionColours = 64;

	// How saturated the sender is, from 0 (a link that is carrying everything) to 1 (one
	// that is already dropping). The effective settings below blend from their uncongested
	// value toward a cheaper one by this.
	private double _pressure;

	private const int JpegQuality = 82;

	// Where the quality falls to as the channel saturates.
	private const int JpegQualityUnderPressure = 55;

	// Tiles smaller than this are never JPEG-encoded.
	private const int MinJpegPixels = 256;
	private const double JpegPressureCeiling = 0.5;

	// A lossy tile with more colours than this goes to JPEG rather than a palette.
	private const int MotionJpegColourThreshold = 16;

	// Colours an unpaletteable tile is reduced to when deflate is to be avoided.
	private const int DeflateFallbackColours = 64;

	// Lossless bytes a frame may send before its remaining tiles are coded lossy.
	private const int FirstFrameLosslessBudget = 4 * 1024 * 1024;
	private const int FrameLosslessBudget = 24 * 1024;

	// The refresh allowance, refilled over real time rather than per frame.
	private const int RefreshBytesPerSecond = 512 * 1024;
	private const int RefreshBurstBytes = 256 * 1024;

	private long _lastRefreshTick;
	private readonly Func<long> _clock;
	private readonly TileCache _cache;
	private readonly bool _useJpeg;
	private int _tilesX;
	private int _tilesY;
	private (int dx, int dy)? _lastShift;
	private const int MaxCandidates = 16;
	private const int SampleTiles = 12;
	private const int ColourTableSize = 1024;
	private const int ColourMask = ColourTableSize - 1;
	private const int CacheLimit = 512;
	/// <summary>
	/// The colour tables are thread-static because EncodeTile runs on several threads during
	/// precode.
	/// </summary>
	[ThreadStatic] private static uint[] _colourKeysTls;

	[ThreadStatic] private static int[] _colourCountsTls;
	[ThreadStatic] private static uint[] _mapKeysTls;
	[ThreadStatic] private static uint[] _mapValuesTls;
	[ThreadStatic] private static bool[] _mapUsedTls;
	private const int PaletteTableSize = 1024;
	[ThreadStatic] private static uint[] _paletteKeysTls;
	[ThreadStatic] private static short[] _paletteSlotIndexTls;
	[ThreadStatic] private static uint[] _paletteColoursTls;
	[ThreadStatic] private static byte[] _tileIndicesTls;
	[ThreadStatic] private static int _paletteCount;

	public bool LastFrameWasIdle { get; private set; }
	public int LastEncodedTiles { get; private set; }
	public int LastRefreshTiles { get; private set; }
	public long LastRefreshMicros { get; private set; }

	/// <summary>
	/// Changed tiles on the last motion frame, and the wall time spent encoding them in
	/// parallel; the time stays zero when too few tiles changed to be worth the fan-out.
	/// </summary>
	public int LastPrecodeTiles { get; private set; }
	public long LastPrecodeMicros { get; private set; }

	/// <summary>CPU summed across the precode workers, which an overlapping fan-out
	/// makes longer than LastPrecodeMicros.</summary>
	public long LastPrecodeCpuMicros { get; private set; }

	/// <summary>Per-phase totals for the last Encode call, summed over every tile.</summary>
	public long LastPaletteMicros { get; private set; }
	public long LastJpegEncodeMicros { get; private set; }
	public long LastJpegDecodeMicros { get; private set; }
	public long LastReduceMicros { get; private set; }
	public long LastCompressMicros { get; private set; }

	/// <summary>
	/// Accumulates a phase timing, also from the precode workers. Diagnostic only.
	/// </summary>
	private static void AddPhase(ref long target, long from) =>
		Interlocked.Add(ref target, Micros(from));

	private int EffMotionColours => Lerp(MotionColours, 16, _pressure);
	private int EffMotionThreshold => Lerp(MotionTileThreshold, 6, _pressure);
	private int EffFrameLosslessBudget => Lerp(FrameLosslessBudget, 4096, _pressure);
	private int EffJpegQuality => Lerp(JpegQuality, JpegQualityUnderPressure, _pressure);

	/// <summary>
	/// Codes every tile lossy and suspends the lossless refresh of a still screen.
	/// </summary>
	public bool AvoidLossless { get; set; }

	/// <summary>
	/// For example, MotionColours at pressure 0.5 gives 64 + (16 − 64) × 0.5 = 40. Pressure outside
	/// 0..1 is clamped.
	/// </summary>
	private static int Lerp(int atZero, int atOne, double t) =>
		(int)Math.Round(atZero + (atOne - atZero) * Math.Clamp(t, 0, 1));

	// Wall time a still frame may spend on lossless refresh.
	public int RefreshTimeBudgetMicros { get; set; } = DefaultRefreshTimeBudgetMicros;

	private long _refreshTokens = RefreshBurstBytes;
	private bool[] _tileChanged = Array.Empty<bool>();

	public ScreenTileEncoder(Func<long> clock = null, int cacheCapacity = TileCache.DefaultCapacity, bool useJpeg = true)
	{
		// TickCount64 counts milliseconds, and the token refill assumes any injected clock does
		// the same.
		_clock = clock ?? (() => Environment.TickCount64);
		_lastRefreshTick = _clock();
		_cache = new(cacheCapacity);
		_useJpeg = useJpeg;
	}

	/// <summary>
	/// Whether the last frame was coded as motion, and so lossy.
	/// </summary>
	public bool LastFrameWasLossy { get; private set; }

	/// <summary>
	/// How long finding changed tiles, finding moved regions and encoding the tiles took on
	/// the last frame.
	/// </summary>
	public long LastScanMicros { get; private set; }

	public long LastShiftMicros { get; private set; }
	public long LastTileMicros { get; private set; }

	private static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

	private static long Micros(long from) =>
		(System.Diagnostics.Stopwatch.GetTimestamp() - from) * 1_000_000 / System.Diagnostics.Stopwatch.Frequency;

	public void Reset()
	{
		_decoderState = null;
		_previousTrue = null;
		_quietFrames = 0;
		_healFramesRemaining = 0;
		_healCursor = 0;
		_refreshTokens = RefreshBurstBytes;
		_lastRefreshTick = _clock();
		_cache.Clear();
	}

	private void RefillRefreshTokens()
	{
		// Refilled over real time rather than per frame, so the allowance does not depend on
		// how often frames are encoded.
		long now = _clock();
		long elapsedMs = now - _lastRefreshTick;
		// A clock that has not advanced, or has gone back, gives no refill. The old tick is kept,
		// so the time is counted once it advances.
		if (elapsedMs <= 0)
		{
			return;
		}
		_lastRefreshTick = now;
		// For example, 100 ms refills 512 KiB × 100 / 1000 = 52,428 bytes. The total never exceeds
		// the 256 KiB burst.
		_refreshTokens = Math.Min(RefreshBurstBytes,
			_refreshTokens + elapsedMs * RefreshBytesPerSecond / 1000);
	}

	/// <param name="channelPressure">
	/// How saturated the send path is, from 0 to 1.
	/// </param>
	public IReadOnlyList<TilePacket> Encode(CapturedFrame frame, double channelPressure = 0)
	{
		_pressure = Math.Clamp(channelPressure, 0, 1);
		int width = frame.Width;
		int height = frame.Height;
		byte[] pixels = frame.Bgra;

		// A new desktop size starts over with a full frame.
		if (_decoderState is null || _previousWidth != width || _previousHeight != height)
		{
			_decoderState = null;
			_previousTrue = null;
			_previousWidth = width;
			_previousHeight = height;
		}
		bool first = _decoderState is null;
		// A buffer left from another size is replaced.
		if (first || _decoderState.Length != pixels.Length)
		{
			_decoderState = new byte[pixels.Length];
		}

		EnsureTileMap(width, height);
		long phase = Now();
		int changedTiles;
		// Where the capture reported its changed rectangles, only the tiles under them are
		// marked; otherwise every tile is compared with the previous frame.
		IReadOnlyList<ScreenRect> scanRects = frame.Dirty;
		// The first frame, or the first frame after a size change, marks every tile.
		changedTiles = _previousTrue is not null
			? scanRects is not null
				? MarkTilesFromRects(scanRects, width, height)
				: ScanChangedTiles(pixels, _previousTrue, width, height)
			: MarkAllTiles(width, height);
		LastScanMicros = Micros(phase);

		// A cursor or a ticking clock touches a tile or two; that still counts as a still screen.
		bool still = changedTiles <= IdleTileThreshold;
		_quietFrames = still ? _quietFrames + 1 : 0;
		bool idle = _quietFrames >= QuietFramesBeforeRefresh && !AvoidLossless;

		// && binds before ||, so AvoidLossless forces motion even on the first frame.
		bool motion = AvoidLossless || !first && changedTiles > EffMotionThreshold;

		LastFrameWasLossy = motion;

		// A block that has moved is one copy rather than being re-encoded in full.
		List<CopyRect> shifts = null;
		phase = Now();
		IReadOnlyList<ScreenMove> rectMoves;
		if (!first && (rectMoves = frame.Moves) is not null)
		{
			shifts = BuildCopiesFromMoves(rectMoves, width, height);
		}
		else if (!first)
		{
			byte[] reference = _previousTrue ?? _decoderState;
			if (ChangedRegionFromMap(width, height) is (int rx, int ry, int rw, int rh)
				&& FindDragShift(pixels, reference, width, height, rx, ry, rw, rh) is (int dx, int dy))
			{
				List<CopyRect> copies = BuildTileCopies(pixels, reference, width, height, dx, dy, rx, ry, rw, rh);
				if (copies is not null)
				{
					// The decoder applies the same copies, so its state must change the same way.
					foreach (CopyRect copy in copies)
					{
						ScreenShiftDetector.Apply(_decoderState, copy, width, height);
						if (_previousTrue is not null)
						{
							ScreenShiftDetector.Apply(_previousTrue, copy, width, height);
						}
					}
					shifts = copies;
				}
			}
		}
		// This rescan replaces the tile map with the tiles where the decoder differs from the
		// screen, including ones changed only by lossy coding.
		if (idle && !first && _previousTrue is not null)
		{
			// On a still screen, compare against what the decoder holds, so tiles that are
			// still shown lossy are repainted.
			ScanChangedTiles(pixels, _decoderState, width, height);
		}
		if (idle)
		{
			RefillRefreshTokens();
		}

		if (!first)
		{
			if (changedTiles > 0)
			{
				_healFramesRemaining = HealActiveFrames;
			}
			if (_healFramesRemaining > 0)
			{
				ForceHealSlice(changedTiles);
				_healFramesRemaining--;
			}
		}

		LastShiftMicros = Micros(phase);
		phase = Now();
		List<TilePacket> packets = [];
		List<TileUpdate> current = [];
		int size = 0;
		int refreshBytes = 0;
		int frameBytes = 0;
		int refreshTiles = 0;
		long refreshMicros = 0;
		int encodedTiles = 0;
		TileUpdate[] precoded = null;
		LastPrecodeTiles = 0;
		LastPrecodeMicros = LastPrecodeCpuMicros = 0;
		_phPalette = _phJpegEnc = _phJpegDec = _phReduce = _phCompress = 0;

		// A motion frame codes every changed tile the same way and independently of the
		// others, so enough of them are encoded in parallel ahead of the send loop.
		if (motion && !first)
		{
			var jobs = new List<(int x, int y, int w, int h, int index)>();
			for (int y = 0; y < height; y += TileSize)
			{
				for (int x = 0; x < width; x += TileSize)
				{
					int index = TileIndex(x, y);
					if (_tileChanged[index])
					{
						jobs.Add((x, y, Math.Min(TileSize, width - x), Math.Min(TileSize, height - y), index));
					}
				}
			}
			LastPrecodeTiles = jobs.Count;
			// Below 16 changed tiles the parallel fan-out is skipped and tiles are encoded in the
			// loop.
			if (jobs.Count >= 16)
			{
				TileUpdate[] results = new TileUpdate[_tileChanged.Length];
				long cpuMicros = 0;
				long precodeStart = Now();
				Parallel.ForEach(jobs, job =>
				{
					long jobStart = Now();
					results[job.index] = EncodeTile(pixels, width, job.x, job.y, job.w, job.h,
						true, true, _decoderState, false, _useJpeg);
					Interlocked.Add(ref cpuMicros, Micros(jobStart));
				});
				LastPrecodeMicros = Micros(precodeStart);
				LastPrecodeCpuMicros = cpuMicros;
				precoded = results;
			}
		}

		for (int y = 0; y < height; y += TileSize)
		{
			for (int x = 0; x < width; x += TileSize)
			{
				int w = Math.Min(TileSize, width - x);
				int h = Math.Min(TileSize, height - y);
				if (!first && !_tileChanged[TileIndex(x, y)])
				{
					continue;
				}

				// A still frame's refresh stops once its byte, token or time budget is spent.
				if (!first && idle && (refreshBytes >= RefreshBudgetBytes
					|| _refreshTokens <= 0
					|| refreshTiles > 0 && refreshMicros >= RefreshTimeBudgetMicros))
				{
					continue;
				}

				int losslessBudget = first ? FirstFrameLosslessBudget : EffFrameLosslessBudget;
				// On a mixed frame, tiles after the first EffFrameLosslessBudget bytes are coded
				// lossy. Pressure lowers that threshold toward 4096 bytes.
				bool lossy = AvoidLossless || motion || !idle && frameBytes > losslessBudget;
				bool avoidDeflate = !first && !idle;
				long tileStart = idle ? Now() : 0;

				// A precoded entry exists only for tiles handed to the workers. Every other marked
				// tile, including healed ones, is encoded here.
				TileUpdate update = precoded?[TileIndex(x, y)]
					?? EncodeTile(pixels, width, x, y, w, h, lossy, avoidDeflate, _decoderState,
						first || !motion, _useJpeg && (!idle || AvoidLossless));
				current.Add(update);
				encodedTiles += 1;
				size += update.Data.Length;
				frameBytes += update.Data.Length;

				if (idle)
				{
					refreshBytes += update.Data.Length;
					refreshTiles++;
					refreshMicros += Micros(tileStart);
				}

				if (size >= MaxPacketPayload)
				{
					// The copies ride on the first packet of the frame only, and later packets
					// carry none.
					packets.Add(new TilePacket(width, height, false, current, TakeCopies(ref shifts)));
					current = [];
					size = 0;
				}
			}
		}
		LastTileMicros = Micros(phase);

		LastFrameWasIdle = idle;
		LastEncodedTiles = encodedTiles;
		LastRefreshTiles = refreshTiles;
		LastPaletteMicros = _phPalette;
		LastJpegEncodeMicros = _phJpegEnc;
		LastJpegDecodeMicros = _phJpegDec;
		LastReduceMicros = _phReduce;
		LastCompressMicros = _phCompress;
		LastRefreshMicros = refreshMicros;

		if (idle)
		{
			// Tokens can go negative when a frame overshoots. Refresh then waits until refills
			// bring the balance above zero.
			_refreshTokens -= refreshBytes;
		}

		if (current.Count > 0 || shifts is not null)
		{
			// A frame with no tiles and no copies produces no packets at all.
			packets.Add(new TilePacket(width, height, true, current, TakeCopies(ref shifts)));
		}
		else if (packets.Count > 0)
		{
			// The last packet already sent ends the frame.
			packets[^1] = packets[^1] with { IsFinal = true };
		}

		if (_previousTrue is null || _previousTrue.Length != pixels.Length)
		{
			_previousTrue = new byte[pixels.Length];
		}
		// The previous frame is stored only after encoding, so every comparison above used the
		// last frame sent.
		Buffer.BlockCopy(pixels, 0, _previousTrue, 0, pixels.Length);
		return packets;
	}

	private void EnsureTileMap(int width, int height)
	{
		int tilesX = (width + TileSize - 1) / TileSize;
		int tilesY = (height + TileSize - 1) / TileSize;
		if (tilesX == _tilesX && tilesY == _tilesY)
		{
			return;
		}
		_tilesX = tilesX;
		_tilesY = tilesY;
		_tileChanged = new bool[tilesX * tilesY];
	}

	/// <summary>
	/// Tile index runs row-major, so (130, 70) maps to row 1, column 2, which is index _tilesX + 2.
	/// </summary>
	private int TileIndex(int x, int y) => y / TileSize * _tilesX + x / TileSize;

	private int ScanChangedTiles(byte[] pixels, byte[] previous, int width, int height)
	{
		int changed = 0;
		for (int y = 0; y < height; y += TileSize)
		{
			for (int x = 0; x < width; x += TileSize)
			{
				int w = Math.Min(TileSize, width - x);
				int h = Math.Min(TileSize, height - y);
				bool isChanged = TileChanged(pixels, previous, width, x, y, w, h);
				_tileChanged[TileIndex(x, y)] = isChanged;
				if (isChanged)
				{
					changed++;
				}
			}
		}
		return changed;
	}

	/// <summary>
	/// Advances the heal cursor, marking up to HealTilesPerFrame tiles that are not already
	/// marked as changed, so the tile loop in Encode repaints them. Frames with more than
	/// HealMaxMovingTiles changed tiles are left alone.
	/// </summary>
	private void ForceHealSlice(int movingTiles)
	{
		// During heavy motion the changed tiles are repainted anyway, so healing would only add
		// bytes.
		if (movingTiles > HealMaxMovingTiles)
		{
			return;
		}

		int total = _tileChanged.Length;
		if (total == 0)
		{
			return;
		}

		// The tile map may have shrunk since the cursor last moved.
		if (_healCursor >= total)
		{
			_healCursor = 0;
		}

		int marked = 0;
		int scanned = 0;
		// Counting scanned tiles ends the loop after one full pass when every tile is already
		// marked.
		while (marked < HealTilesPerFrame && scanned < total)
		{
			int index = _healCursor;
			_healCursor++;
			if (_healCursor >= total)
			{
				_healCursor = 0;
			}
			scanned++;
			if (!_tileChanged[index])
			{
				_tileChanged[index] = true;
				marked++;
			}
		}
	}

	/// <summary>
	/// Marks every tile touched by one of the capture's changed rectangles, and returns how
	/// many tiles were marked.
	/// </summary>
	private int MarkTilesFromRects(IReadOnlyList<ScreenRect> rects, int width, int height)
	{
		Array.Clear(_tileChanged);
		int marked = 0;
		foreach (ScreenRect rect in rects)
		{
			// The start is rounded down to the tile containing the rectangle's corner. A negative
			// origin is clamped to 0 before rounding.
			int startX = Math.Max(0, rect.X) / TileSize * TileSize;
			int startY = Math.Max(0, rect.Y) / TileSize * TileSize;
			// The right and bottom edges are clipped to the screen, so a rectangle hanging off the
			// edge marks only visible tiles.
			int right = Math.Min(width, rect.X + rect.Width);
			int bottom = Math.Min(height, rect.Y + rect.Height);
			for (int y = startY; y < bottom; y += TileSize)
			{
				for (int x = startX; x < right; x += TileSize)
				{
					int index = TileIndex(x, y);
					if (!_tileChanged[index])
					{
						_tileChanged[index] = true;
						marked++;
					}
				}
			}
		}
		return marked;
	}

	/// <summary>
	/// Turns the capture's reported moves into copies and applies them to the decoder state
	/// and the previous frame. Empty, in-place and out-of-bounds moves are skipped. Returns
	/// null when nothing was copied.
	/// </summary>
	private List<CopyRect> BuildCopiesFromMoves(IReadOnlyList<ScreenMove> moves, int width, int height)
	{
		List<CopyRect> copies = null;
		foreach (ScreenMove move in moves)
		{
			ScreenRect dest = move.Dest;
			if (dest.Width <= 0 || dest.Height <= 0
				|| (move.SrcX == dest.X && move.SrcY == dest.Y))
			{
				continue;
			}
			// A move whose source or destination leaves the screen is dropped. Its tiles are then
			// only re-sent if they are marked as changed.
			if (move.SrcX < 0 || move.SrcY < 0 || dest.X < 0 || dest.Y < 0
				|| move.SrcX + dest.Width > width || move.SrcY + dest.Height > height
				|| dest.X + dest.Width > width || dest.Y + dest.Height > height)
			{
				continue;
			}
			var copy = new CopyRect(move.SrcX, move.SrcY, dest.Width, dest.Height, dest.X, dest.Y);
			// Applying the copy to both buffers keeps them in step with the decoder, which
			// performs the same copy.
			ScreenShiftDetector.Apply(_decoderState, copy, width, height);
			if (_previousTrue is not null)
			{
				ScreenShiftDetector.Apply(_previousTrue, copy, width, height);
			}
			(copies ??= []).Add(copy);
		}
		return copies;
	}

	/// <summary>
	/// Every tile counts as changed until a previous screen is encoded.
	/// </summary>
	private int MarkAllTiles(int width, int height)
	{
		Array.Fill(_tileChanged, true);
		return _tilesX * _tilesY;
	}

	/// <summary>
	/// The smallest region covering every tile marked as changed, or null when nothing
	/// changed or the region is too small to be worth searching for a moved block.
	/// </summary>
	private (int x, int y, int w, int h)? ChangedRegionFromMap(int width, int height)
	{
		// A right edge of -1 means no tile was marked.
		int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
		for (int y = 0; y < height; y += TileSize)
		{
			for (int x = 0; x < width; x += TileSize)
			{
				if (!_tileChanged[TileIndex(x, y)])
				{
					continue;
				}
				int w = Math.Min(TileSize, width - x);
				int h = Math.Min(TileSize, height - y);
				if (x < left)
				{
					left = x;
				}
				if (y < top)
				{
					top = y;
				}
				if (x + w > right)
				{
					right = x + w;
				}
				if (y + h > bottom)
				{
					bottom = y + h;
				}
			}
		}
		if (right < 0)
		{
			return null;
		}
		int regionW = right - left, regionH = bottom - top;

		// Below an eighth of the screen, the changed tiles are simply sent as they are.
		if ((long)regionW * regionH < (long)width * height / 8)
		{
			return null;
		}
		return (left, top, regionW, regionH);
	}

	/// <summary>
	/// Finds how far a large region has moved: sampled changed tiles are matched against the
	/// reference image, and the offset that reproduces the most samples is taken, with the
	/// last one that worked tried first so a held drag stops scanning.
	/// </summary>
	private (int dx, int dy)? FindDragShift(
		byte[] pixels, byte[] reference, int width, int height,
		int rx, int ry, int rw, int rh)
	{
		var samples = new List<(int x, int y, int w, int h)>();

		int CountHits(int dx, int dy)
		{
			int hits = 0;
			foreach ((int tileX, int tileY, int w, int h) in samples)
			{
				int sourceX = tileX - dx;
				int sourceY = tileY - dy;
				if (sourceX >= 0 && sourceY >= 0 && sourceX + w <= width && sourceY + h <= height
					&& RowsEqual(pixels, tileX, tileY, reference, sourceX, sourceY, width, w, h))
				{
					hits++;
				}
			}
			return hits;
		}

		// The region is sampled on roughly a 5×5 grid, never finer than a tile. At most
		// SampleTiles samples are taken, and only tiles that differ from the reference count.
		int stepX = Math.Max(TileSize, rw / 5);
		int stepY = Math.Max(TileSize, rh / 5);
		for (int y = ry; y < ry + rh && samples.Count < SampleTiles; y += stepY)
		{
			for (int x = rx; x < rx + rw && samples.Count < SampleTiles; x += stepX)
			{
				int tileX = x / TileSize * TileSize;
				int tileY = y / TileSize * TileSize;
				int w = Math.Min(TileSize, width - tileX);
				int h = Math.Min(TileSize, height - tileY);
				if (w > 0 && h > 0 && TileChanged(pixels, reference, width, tileX, tileY, w, h))
				{
					samples.Add((tileX, tileY, w, h));
				}
			}
		}
		// With fewer than two samples no offset could reach the two hits required, so the search
		// is not tried.
		if (samples.Count < 2)
		{
			return null;
		}

		// Reusing the previous offset when it still reproduces at least two samples skips the
		// search while a drag continues.
		if (_lastShift is (int lastDx, int lastDy) && CountHits(lastDx, lastDy) >= 2)
		{
			return _lastShift;
		}

		// Candidate offsets come from the first detailed sample that matches anywhere; a flat
		// tile agrees with every offset of itself, so it is skipped.
		var candidates = new List<(int dx, int dy)>();
		foreach (var (tileX, tileY, w, h) in samples)
		{
			if (IsFlatTile(pixels, tileX, tileY, width, w, h))
			{
				continue;
			}
			Span<byte> centreRow = pixels.AsSpan((tileY * width + tileX) * 4, w * 4);
			// Offsets are searched within one tile in each direction. The search stops after
			// MaxCandidates, so the candidates are the first ones found in scan order.
			for (int candidateDy = -TileSize; candidateDy <= TileSize && candidates.Count < MaxCandidates; candidateDy++)
			{
				for (int candidateDx = -TileSize;
					candidateDx <= TileSize && candidates.Count < MaxCandidates;
					candidateDx++)
				{
					if (candidateDx == 0 && candidateDy == 0)
					{
						continue;
					}
					int sourceX = tileX - candidateDx;
					int sourceY = tileY - candidateDy;
					if (sourceX < 0 || sourceY < 0 || sourceX + w > width || sourceY + h > height)
					{
						continue;
					}
					// The first four pixels (fewer in a narrow edge tile) are compared before the
					// whole first row and then the sampled rows. This rejects most of the up to
					// 129×129 offsets cheaply.
					int probe = Math.Min(16, w * 4);
					if (!centreRow.Slice(0, probe).SequenceEqual(reference.AsSpan((sourceY * width + sourceX) * 4, probe))
						|| !centreRow.SequenceEqual(reference.AsSpan((sourceY * width + sourceX) * 4, w * 4))
						|| !RowsEqual(pixels, tileX, tileY, reference, sourceX, sourceY, width, w, h))
					{
						continue;
					}
					candidates.Add((candidateDx, candidateDy));
				}
			}
			if (candidates.Count > 0)
			{
				break;
			}
		}

		if (candidates.Count == 0)
		{
			return null;
		}

		(int dx, int dy) best = default;
		int bestHits = 0;
		foreach ((int dx, int dy) candidate in candidates)
		{
			int hits = CountHits(candidate.dx, candidate.dy);
			if (hits > bestHits)
			{
				bestHits = hits;
				best = candidate;
			}
		}

		// An offset that reproduces fewer than two samples is not trusted, and the remembered
		// offset is dropped.
		_lastShift = bestHits < 2 ? null : best;
		return _lastShift;
	}

	/// <summary>
	/// Whether a tile is one colour, judged from pixels sampled on a grid.
	/// </summary>
	private static bool IsFlatTile(byte[] pixels, int x, int y, int stride, int w, int h)
	{
		Span<byte> first = pixels.AsSpan((y * stride + x) * 4, 4);
		// Samples about an 8×4 grid. A tile that is one colour only at those points still counts
		// as flat.
		int stepX = Math.Max(1, w / 8), stepY = Math.Max(1, h / 4);
		for (int row = 0; row < h; row += stepY)
		{
			for (int column = 0; column < w; column += stepX)
			{
				if (!pixels.AsSpan(((y + row) * stride + x + column) * 4, 4).SequenceEqual(first))
				{
					return false;
				}
			}
		}
		return true;
	}

	private static bool RowsEqual(byte[] a, int ax, int ay, byte[] b, int bx, int by, int stride, int w, int h)
	{
		// A handful of rows rather than all of them.
		for (int row = 0; row < h; row += Math.Max(1, h / 4))
		{
			Span<byte> first = a.AsSpan(((ay + row) * stride + ax) * 4, w * 4);
			Span<byte> second = b.AsSpan(((by + row) * stride + bx) * 4, w * 4);

			if (!first.SequenceEqual(second))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Builds the copies for the region found by FindDragShift: every changed tile whose
	/// pixels equal the block it came from is copied from there and unmarked. Returns null
	/// when no tile matched.
	/// </summary>
	private List<CopyRect> BuildTileCopies(
		byte[] pixels, byte[] reference, int width, int height, int dx, int dy,
		int rx, int ry, int rw, int rh)
	{
		var result = new List<CopyRect>();
		for (int y = ry; y < ry + rh; y += TileSize)
		{
			for (int x = rx; x < rx + rw; x += TileSize)
			{
				int w = Math.Min(TileSize, width - x);
				int h = Math.Min(TileSize, height - y);
				if (w <= 0 || h <= 0)
				{
					continue;
				}
				int sourceX = x - dx;
				int sourceY = y - dy;
				if (sourceX < 0 || sourceY < 0 || sourceX + w > width || sourceY + h > height)
				{
					continue;
				}
				// Unlike RowsEqual, the full compare is used here, because a copy must reproduce
				// the tile exactly.
				if (!_tileChanged[TileIndex(x, y)]
					|| !RegionsEqual(pixels, x, y, reference, sourceX, sourceY, width, w, h))
				{
					continue;
				}
				result.Add(new CopyRect(sourceX, sourceY, w, h, x, y));

				// This block is now known to be at its destination, so the tile pass skips it.
				_tileChanged[TileIndex(x, y)] = false;
			}
		}
		if (result.Count == 0)
		{
			return null;
		}

		// The copies move pixels within one buffer, so a block is written only after any copy
		// that reads from it: moving down, the lowest rows go first; moving right, the
		// right-most columns go first.
		result.Sort((a, b) =>
		{
			// Copies are applied in list order within one buffer. Moving down, later rows go
			// first; moving up, earlier rows go first. For example, with dy = 64, the tile at y =
			// 128 is copied before the one at y = 64, which is its source.
			int byRow = dy > 0 ? b.DstY.CompareTo(a.DstY) : a.DstY.CompareTo(b.DstY);
			if (byRow != 0)
			{
				return byRow;
			}
			return dx > 0 ? b.DstX.CompareTo(a.DstX) : a.DstX.CompareTo(b.DstX);
		});
		return result;
	}

	private static bool RegionsEqual(byte[] a, int ax, int ay, byte[] b, int bx, int by, int stride, int w, int h)
	{
		for (int row = 0; row < h; row++)
		{
			Span<byte> first = a.AsSpan(((ay + row) * stride + ax) * 4, w * 4);
			Span<byte> second = b.AsSpan(((by + row) * stride + bx) * 4, w * 4);
			if (!first.SequenceEqual(second))
			{
				return false;
			}
		}
		return true;
	}

	// Hands the pending copies to one packet only.
	private static IReadOnlyList<CopyRect> TakeCopies(ref List<CopyRect> copies)
	{
		List<CopyRect> taken = copies;
		copies = null;
		return taken;
	}

	private static bool TileChanged(byte[] current, byte[] previous, int stride, int x, int y, int w, int h)
	{
		for (int row = 0; row < h; row++)
		{
			int offset = ((y + row) * stride + x) * 4;
			int length = w * 4;
			if (!current.AsSpan(offset, length).SequenceEqual(previous.AsSpan(offset, length)))
			{
				return true;
			}
		}
		return false;
	}

	private TileUpdate EncodeTile(byte[] pixels, int stride, int x, int y, int w, int h, bool lossy,
		bool avoidDeflate, byte[] decoderState, bool useCache, bool allowJpeg = false)
	{
		byte[] raw = new byte[w * h * 4];
		for (int row = 0; row < h; row++)
		{
			Buffer.BlockCopy(pixels, ((y + row) * stride + x) * 4, raw, row * w * 4, w * 4);
		}

		long start = Now();
		int colours = BuildPalette(raw);
		AddPhase(ref _phPalette, start);

		// Detailed lossy tiles go to JPEG.
		if (lossy && allowJpeg && w * h >= MinJpegPixels
			&& (colours < 0 || colours > MotionJpegColourThreshold))
		{
			return EncodeJpeg(raw, stride, x, y, w, h, decoderState, useCache);
		}
		if (lossy)
		{
			start = Now();
			// After reduction the palette is rebuilt, because reduction changes the pixels and the
			// indices.
			ReduceColours(raw, EffMotionColours);
			AddPhase(ref _phReduce, start);
			start = Now();
			colours = BuildPalette(raw);
			AddPhase(ref _phPalette, start);
		}
		// A tile that still has more than 256 colours is reduced again rather than being deflated
		// raw, whenever deflate is to be avoided.
		if (colours < 0 && avoidDeflate)
		{
			start = Now();
			ReduceColours(raw, DeflateFallbackColours);
			AddPhase(ref _phReduce, start);
			start = Now();
			colours = BuildPalette(raw);
			AddPhase(ref _phPalette, start);
		}

		// Still more than 256 colours: JPEG where allowed, before the state below is written, as
		// EncodeJpeg records only what the decoder will show.
		if (colours < 0 && allowJpeg && w * h >= MinJpegPixels)
		{
			return EncodeJpeg(raw, stride, x, y, w, h, decoderState, useCache);
		}
		// The decoder state gets the pixels as they will actually be shown, after any colour
		// reduction. Later scans of a still screen compare against this.
		WriteDecoderState(raw, stride, x, y, w, h, decoderState);
		if (colours == 1)
		{
			// A single colour is sent as its four bytes, with no index data.
			return Emit(x, y, w, h, TileEncoding.Solid, new[] { raw[0], raw[1], raw[2], raw[3] }, useCache);
		}
		if (colours > 0)
		{
			int count = raw.Length / 4;
			start = Now();
			// Up to 16 colours fit 4-bit indices. Above that, up to 256, 8 bits are used.
			byte[] packed = colours <= 16 ? Compress(PackPalette(count, 4)) : Compress(PackPalette(count, 8));
			AddPhase(ref _phCompress, start);
			return Emit(x, y, w, h, colours <= 16 ? TileEncoding.Palette4 : TileEncoding.Palette8, packed, useCache);
		}
		start = Now();
		byte[] compressed = Compress(raw);
		AddPhase(ref _phCompress, start);
		return Emit(x, y, w, h, TileEncoding.Deflate, compressed, useCache);
	}

	// The decoder holds the JPEG's decoding, so that is what its state records.
	private TileUpdate EncodeJpeg(byte[] raw, int stride, int x, int y, int w, int h, byte[] decoderState, bool useCache)
	{
		long start = Now();
		byte[] jpeg = JpegTileCodec.Encode(raw, w, h, EffJpegQuality);
		AddPhase(ref _phJpegEnc, start);
		start = Now();
		byte[] decoded = JpegTileCodec.Decode(jpeg, w, h);
		AddPhase(ref _phJpegDec, start);
		// When the JPEG cannot be decoded here, the decoder state keeps its old pixels for this
		// tile. The tile then still differs on the next still-screen scan.
		if (decoded is not null)
		{
			WriteDecoderState(decoded, stride, x, y, w, h, decoderState);
		}
		return Emit(x, y, w, h, TileEncoding.Jpeg, jpeg, useCache);
	}

	// A tile the decoder has cached is sent as its two-byte slot.
	private TileUpdate Emit(int x, int y, int w, int h, TileEncoding encoding, byte[] data, bool useCache)
	{
		// A tile that is not cached carries -1 as its slot.
		if (!useCache || !TileCache.ShouldCache(encoding, data))
		{
			return new TileUpdate(x, y, w, h, encoding, data, -1);
		}
		if (_cache.TryFind(encoding, w, h, data, out int slot))
		{
			// The slot goes little-endian in two bytes, so only slots up to 65535 can be
			// expressed.
			return new TileUpdate(x, y, w, h, TileEncoding.Cached, new[] { (byte)slot, (byte)(slot >> 8) }, -1);
		}
		int added = _cache.Add(encoding, w, h, data);
		return new TileUpdate(x, y, w, h, encoding, data, added);
	}

	private static void WriteDecoderState(byte[] raw, int stride, int x, int y, int w, int h, byte[] decoderState)
	{
		if (decoderState is null)
		{
			return;
		}
		for (int row = 0; row < h; row++)
		{
			Buffer.BlockCopy(raw, row * w * 4, decoderState, ((y + row) * stride + x) * 4, w * 4);
		}
	}

	private static bool IsSolidColour(byte[] raw)
	{
		// Every pixel is compared with the first, so the loop starts at the second pixel.
		for (int i = 4; i < raw.Length; i += 4)
		{
			if (raw[i] != raw[0] || raw[i + 1] != raw[1] || raw[i + 2] != raw[2] || raw[i + 3] != raw[3])
			{
				return false;
			}
		}
		return true;
	}

	private static uint[] _colourKeys => _colourKeysTls ??= new uint[ColourTableSize];
	private static int[] _colourCounts => _colourCountsTls ??= new int[ColourTableSize];
	private static uint[] _mapKeys => _mapKeysTls ??= new uint[ColourTableSize];
	private static uint[] _mapValues => _mapValuesTls ??= new uint[ColourTableSize];
	private static bool[] _mapUsed => _mapUsedTls ??= new bool[ColourTableSize];

	/// <summary>
	/// Scatters a colour key over the table. The mask keeps the result in 0..ColourTableSize-1, and
	/// that relies on ColourTableSize being a power of two.
	/// </summary>
	private static int Slot(uint key) => (int)((key * 0x9E3779B1u) >> 16) & ColourMask;

	private static uint NearestIn(uint colour, ReadOnlySpan<uint> palette, int count)
	{
		int blue = (byte)colour;
		int green = (byte)(colour >> 8);
		int red = (byte)(colour >> 16);
		uint best = palette[0];
		// Distance ignores alpha, so two colours that differ only in alpha count as identical.
		int bestDistance = int.MaxValue;
		for (int i = 0; i < count; i++)
		{
			uint candidate = palette[i];
			int db = blue - (byte)candidate;
			int dg = green - (byte)(candidate >> 8);
			int dr = red - (byte)(candidate >> 16);
			int distance = db * db + dg * dg + dr * dr;
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = candidate;
				if (distance == 0)
				{
					break;
				}
			}
		}
		return best;
	}

	private static uint Nearest(uint colour, uint[] palette)
	{
		int blue = (byte)colour;
		int green = (byte)(colour >> 8);
		int red = (byte)(colour >> 16);
		uint best = palette[0];
		int bestDistance = int.MaxValue;
		foreach (uint candidate in palette)
		{
			int db = blue - (byte)candidate;
			int dg = green - (byte)(candidate >> 8);
			int dr = red - (byte)(candidate >> 16);
			int distance = db * db + dg * dg + dr * dr;
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = candidate;
				if (distance == 0)
				{
					break;
				}
			}
		}
		return best;
	}

	private static int CountChangedTiles(byte[] pixels, byte[] previous, int width, int height)
	{
		int changed = 0;
		for (int y = 0; y < height; y += TileSize)
		{
			for (int x = 0; x < width; x += TileSize)
			{
				int w = Math.Min(TileSize, width - x);
				int h = Math.Min(TileSize, height - y);
				if (TileChanged(pixels, previous, width, x, y, w, h))
				{
					changed++;
				}
			}
		}
		return changed;
	}

	private static uint[] _paletteKeys => _paletteKeysTls ??= new uint[PaletteTableSize];
	private static short[] _paletteSlotIndex => _paletteSlotIndexTls ??= new short[PaletteTableSize];
	private static uint[] _paletteColours => _paletteColoursTls ??= new uint[256];
	private static byte[] _tileIndices => _tileIndicesTls ??= new byte[TileSize * TileSize];

	/// <summary>
	/// Collects the tile's distinct colours and each pixel's index into them. Returns the
	/// colour count, or -1 when there are more than 256.
	/// </summary>
	private int BuildPalette(byte[] raw)
	{
		// The table is per thread and reused, so every slot is marked empty before the tile is
		// hashed. The palette, the pixel indices and _paletteCount are also thread-static, so
		// precode workers never share them. PackPalette reads what this call left on the same
		// thread, so nothing may run BuildPalette between the two.
		Array.Fill(_paletteSlotIndex, (short)-1);
		_paletteCount = 0;
		int count = raw.Length / 4;
		for (int i = 0; i < count; i++)
		{
			uint key = Key(raw, i * 4);
			int slot = Slot(key);
			while (true)
			{
				short index = _paletteSlotIndex[slot];
				if (index < 0)
				{
					// Pixel indices are stored as bytes, so a 257th distinct colour ends the
					// palette and the tile is reported as unpaletteable (-1).
					if (_paletteCount == 256)
					{
						return -1;
					}
					_paletteKeys[slot] = key;
					_paletteSlotIndex[slot] = (short)_paletteCount;
					_paletteColours[_paletteCount] = key;
					_tileIndices[i] = (byte)_paletteCount;
					_paletteCount++;
					break;
				}
				if (_paletteKeys[slot] == key)
				{
					_tileIndices[i] = (byte)index;
					break;
				}
				// This is linear probing in a 1024-slot table. A tile of at most 4096 pixels
				// yields at most 257 keys before the call returns, so a free slot is always found.
				slot = (slot + 1) & ColourMask;
			}
		}
		return _paletteCount;
	}

	private static uint Key(byte[] raw, int i) =>
		raw[i] | (uint)raw[i + 1] << 8 | (uint)raw[i + 2] << 16 | (uint)raw[i + 3] << 24;

	// Layout: colour count minus one, the colours as four bytes each, then the pixel
	// indices at 4 or 8 bits.
	private byte[] PackPalette(int pixels, int bits)
	{
		// At 4 bits two indices share a byte. A 64×64 tile needs 2048 bytes, and an odd count
		// rounds up, so 5 pixels need 3 bytes.
		int indexBytes = bits == 4 ? (pixels + 1) / 2 : pixels;
		byte[] packed = new byte[1 + _paletteCount * 4 + indexBytes];
		// Storing the count minus one lets 256 colours fit in a byte. It also means a tile always
		// reaches this point with at least one colour.
		packed[0] = (byte)(_paletteCount - 1);
		for (int i = 0; i < _paletteCount; i++)
		{
			uint colour = _paletteColours[i];
			int offset = 1 + i * 4;
			packed[offset] = (byte)colour;
			packed[offset + 1] = (byte)(colour >> 8);
			packed[offset + 2] = (byte)(colour >> 16);
			packed[offset + 3] = (byte)(colour >> 24);
		}
		int start = 1 + _paletteCount * 4;
		for (int i = 0; i < pixels; i++)
		{
			byte index = _tileIndices[i];
			if (bits == 8)
			{
				packed[start + i] = index;
			}
			else if ((i & 1) == 0)
			{
				// An even pixel takes the high nibble and sets the byte fresh. An odd pixel ORs
				// into the low nibble, so the even write must come first.
				packed[start + i / 2] = (byte)(index << 4);
			}
			else
			{
				packed[start + i / 2] |= (byte)(index & 15);
			}
		}
		return packed;
	}

	private static byte[] Compress(byte[] raw)
	{
		using var output = new MemoryStream();
		using (var deflate = new DeflateStream(output, CompressionLevel.Fastest, true))
		{
			deflate.Write(raw, 0, raw.Length);
		}
		return output.ToArray();
	}
}
