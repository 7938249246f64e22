/*
 * Tests the streaming helpers: quality preferences and their semicolon-separated wire format, the
 * delay-pressure estimator, the choice of downscale factor, and the single-slot frame mailbox that
 * sits between capture and sending.
 */
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Tests;

public class StreamingTests
{
    [Fact]
    public void Quality_prefs_travel_on_the_wire_and_are_clamped()
    {
        // Fast is written as 2 and the flag as 0 or 1. An fps of 0 gives an EffectiveMaxFps of 30,
        // so MinFrameIntervalMs is 1000 / 30 truncated to 33, and 500 KB/s becomes 512000 bytes
        // per second.
        var prefs = new QualityPrefs(QualityPreset.Fast, 0, 500, true);
        Assert.Equal("2;0;500;1", prefs.ToWire());
        Assert.True(QualityPrefs.TryParse(prefs.ToWire(), out var back));
        Assert.Equal(prefs, back);
        Assert.Equal(30, back.EffectiveMaxFps);
        Assert.Equal(33, back.MinFrameIntervalMs);
        Assert.Equal(500 * 1024L, back.BandwidthBytesPerSec);

        // Out-of-range values are clamped, not rejected: an unknown preset becomes Balanced, fps
        // is raised to MinFps and bandwidth is capped at MaxBandwidthKBps.
        Assert.True(QualityPrefs.TryParse("9;1;999999;0", out var clamped));
        Assert.Equal(new QualityPrefs(QualityPreset.Balanced, QualityPrefs.MinFps, QualityPrefs.MaxBandwidthKBps, false), clamped);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1;30;0")]
    [InlineData("1;30;0;yes")]
    [InlineData("1;;0;1")]
    public void Malformed_quality_prefs_give_the_default(string? payload)
    {
        // Null input, a missing field, a non-numeric flag or an empty field all fail, and TryParse
        // still hands back Default.
        Assert.False(QualityPrefs.TryParse(payload, out var prefs));
        Assert.Equal(QualityPrefs.Default, prefs);
    }

    [Fact]
    public void Delay_pressure_grows_with_rtt_above_the_base()
    {
        // The first sample of 20 sets the baseline. 80 is 60 above it, which leaves 50 after the
        // 10 ms deadband, half of the 100 needed, so the result is 0.5. 500 saturates at 1, a
        // negative sample gives 0, and 15 lowers the baseline to 15.
        var estimator = new DelayPressureEstimator(excessForFullMs: 100, deadbandMs: 10);
        Assert.Equal(0, estimator.Update(20));
        Assert.Equal(0.5, estimator.Update(80), 3);
        Assert.Equal(1.0, estimator.Update(500));
        Assert.Equal(0, estimator.Update(-1));
        Assert.Equal(0, estimator.Update(15));
        Assert.Equal(15, estimator.BaselineMs);
    }

    [Fact]
    public void Downscale_factor_follows_loss_mode_and_streak()
    {
        // With neither flag set the factor is 1. The first flag picks the third argument and the
        // second flag picks the fourth. LossFactor starts at the minimum with no losses and is
        // capped at the maximum.
        Assert.Equal(1, DownscalePolicy.SelectFactor(false, false, 2, 4));
        Assert.Equal(2, DownscalePolicy.SelectFactor(true, false, 2, 4));
        Assert.Equal(4, DownscalePolicy.SelectFactor(false, true, 2, 4));
        Assert.Equal(2, DownscalePolicy.LossFactor(0, 2, 8));
        Assert.Equal(8, DownscalePolicy.LossFactor(3, 2, 8));
        Assert.Equal(8, DownscalePolicy.LossFactor(1000, 2, 8));
    }

    [Fact]
    public void Frame_mailbox_keeps_only_the_newest_frame()
    {
        // The second Publish replaces the frame but keeps the reset raised by the first, so one
        // Take sees both the newest frame and a pending reset. Changing newest after publishing
        // doesn't change the taken pixels.
        var mailbox = new FrameMailbox();
        mailbox.Publish(new CapturedFrame(1, 1, [1, 1, 1, 1], [], []), reset: true);
        var newest = new byte[] { 2, 2, 2, 2 };
        mailbox.Publish(new CapturedFrame(1, 1, newest, [new ScreenRect(0, 0, 1, 1)], []), reset: false);
        newest[0] = 9;

        byte[]? dest = null;
        var frame = mailbox.Take(ref dest, out var reset);
        Assert.True(reset);
        Assert.Equal(new byte[] { 2, 2, 2, 2 }, frame!.Bgra);
        Assert.Single(frame.Dirty!);

        // A Take blocked on an empty mailbox returns null once Close is called. If it hangs, the 5
        // s wait substitutes a non-null frame, which fails the assertion.
        var taker = Task.Run(() => mailbox.Take(ref dest, out _));
        mailbox.Close();
        Assert.Null(taker.Wait(5000) ? taker.Result : new CapturedFrame(0, 0, []));
    }
}
