/*
 * Checks the JSON channel message format. A ChannelMessageSerializer builder writes each Kind,
 * TryUnwrap parses the envelope back into a ChannelMessage, and the matching Read method decodes
 * its payload. The Read helper asserts the kind before returning, so a builder that writes the
 * wrong Kind fails there instead of inside a decoder. The last two tests feed bad envelopes and
 * payloads to show which readers return null, which return a default and which throw.
 */
using RemoteDesktop.Core.Auth;
using RemoteDesktop.Core.Capture;
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Tests;

public class ChannelMessageTests
{
    /// <summary>
    /// The non-null return is reached only with a real message, because a null message has a null
    /// Kind and fails the Assert.Equal first.
    /// </summary>
    private static ChannelMessage Read(string json, string kind)
    {
        var message = ChannelMessageSerializer.TryUnwrap(json);
        Assert.Equal(kind, message?.Kind);
        return message!;
    }

    [Fact]
    public void Every_kind_is_written_and_read_back()
    {
        // Only the nonce is compared after the round trip.
        var challenge = PasswordVerifier.CreateChallenge([1, 2], 10);
        Assert.Equal(challenge.Nonce, ChannelMessageSerializer.ReadChallenge(Read(ChannelMessageSerializer.Challenge(challenge), ChannelMessage.ChallengeKind))!.Nonce);
        Assert.Equal([5, 6], ChannelMessageSerializer.ReadResponse(Read(ChannelMessageSerializer.Response(new AuthResponse([5, 6])), ChannelMessage.ResponseKind))!.Hmac);
        Assert.Equal(AuthResult.TooManyAttempts, ChannelMessageSerializer.ReadResult(Read(ChannelMessageSerializer.Result(AuthResult.TooManyAttempts), ChannelMessage.ResultKind)));
        // The result is written under its enum name, so the text TooManyAttempts appears in the
        // JSON.
        Assert.Contains("TooManyAttempts", ChannelMessageSerializer.Result(AuthResult.TooManyAttempts));

        Assert.Equal("ç", ChannelMessageSerializer.ReadClipboardText(Read(ChannelMessageSerializer.ClipboardText("ç"), ChannelMessage.ClipboardTextKind)));
        Assert.Equal("hi", ChannelMessageSerializer.ReadChatText(Read(ChannelMessageSerializer.ChatText("hi"), ChannelMessage.ChatTextKind)));
        Read(ChannelMessageSerializer.SessionExpired(), ChannelMessage.SessionExpiredKind);
        Read(ChannelMessageSerializer.Ping(), ChannelMessage.PingKind);
        Assert.Equal("1.2", ChannelMessageSerializer.ReadVersion(Read(ChannelMessageSerializer.Version("1.2"), ChannelMessage.VersionKind)));
        // The list "foo, H264" has a space after the comma, and HasCapability still finds the H264
        // capability in it; an empty list has no capabilities at all.
        var caps = Read(ChannelMessageSerializer.Capabilities("foo, H264"), ChannelMessage.CapabilitiesKind);
        Assert.True(ChannelMessageSerializer.HasCapability(caps, ChannelMessage.H264Capability));
        Assert.False(ChannelMessageSerializer.HasCapability(Read(ChannelMessageSerializer.Capabilities(""), ChannelMessage.CapabilitiesKind), "h264"));

        var stats = new HostStats(10, 2, 8, 500, 300, 200, 1, 7, 9);
        // All nine fields survive the round trip; on the wire they are separated by semicolons, as
        // the bad payloads below show.
        Assert.Equal(stats, ChannelMessageSerializer.ReadHostStats(Read(ChannelMessageSerializer.HostStats(stats), ChannelMessage.HostStatsKind)));
        Assert.Equal([1, 2], ChannelMessageSerializer.ReadScreenTiles(Read(ChannelMessageSerializer.ScreenTiles([1, 2]), ChannelMessage.ScreenTilesKind)));
        var monitors = new MonitorList(0, [new MonitorDescriptor(0, 640, 480, true)]);
        // For the monitor list and the cursor shape only the list and the pixel bytes are
        // compared, because record equality would compare those collections by reference.
        Assert.Equal(monitors.Monitors, ChannelMessageSerializer.ReadMonitorList(Read(ChannelMessageSerializer.MonitorList(monitors), ChannelMessage.MonitorListKind)).Monitors);
        Assert.Equal(3, ChannelMessageSerializer.ReadSelectMonitor(Read(ChannelMessageSerializer.SelectMonitor(3), ChannelMessage.SelectMonitorKind)));
        var shape = new CursorShape("i", 1, 2, 1, 1, [1, 2, 3, 4]);
        Assert.Equal(shape.Bgra, ChannelMessageSerializer.ReadCursorShape(Read(ChannelMessageSerializer.CursorShape(shape), ChannelMessage.CursorShapeKind)).Bgra);

        Assert.Equal([new ClipboardFileEntry("a.txt", 3)], ChannelMessageSerializer.ReadClipboardFilesOffer(Read(ChannelMessageSerializer.ClipboardFilesOffer([new ClipboardFileEntry("a.txt", 3)]), ChannelMessage.ClipboardFilesOfferKind)));
        Assert.Equal(new ClipboardFileRequest(1), ChannelMessageSerializer.ReadClipboardFilesRequest(Read(ChannelMessageSerializer.ClipboardFilesRequest(new ClipboardFileRequest(1)), ChannelMessage.ClipboardFilesRequestKind)));
        Assert.Equal(new ClipboardFileChunk(1, "AA=="), ChannelMessageSerializer.ReadClipboardFilesChunk(Read(ChannelMessageSerializer.ClipboardFilesChunk(new ClipboardFileChunk(1, "AA==")), ChannelMessage.ClipboardFilesChunkKind)));
        // A null second field survives the round trip as null.
        Assert.Equal(new ClipboardFileEnd(1, null), ChannelMessageSerializer.ReadClipboardFilesEnd(Read(ChannelMessageSerializer.ClipboardFilesEnd(new ClipboardFileEnd(1, null)), ChannelMessage.ClipboardFilesEndKind)));

        Assert.Equal(new FileBegin("t", "a.txt", 5), ChannelMessageSerializer.ReadFileBegin(Read(ChannelMessageSerializer.FileBegin(new FileBegin("t", "a.txt", 5)), ChannelMessage.FileBeginKind)));
        Assert.Equal(new FileChunk("t", "AA=="), ChannelMessageSerializer.ReadFileChunk(Read(ChannelMessageSerializer.FileChunk(new FileChunk("t", "AA==")), ChannelMessage.FileChunkKind)));
        Assert.Equal(new FileEnd("t"), ChannelMessageSerializer.ReadFileEnd(Read(ChannelMessageSerializer.FileEnd(new FileEnd("t")), ChannelMessage.FileEndKind)));
        Assert.Equal(new FileCancel("t", "dur"), ChannelMessageSerializer.ReadFileCancel(Read(ChannelMessageSerializer.FileCancel(new FileCancel("t", "dur")), ChannelMessage.FileCancelKind)));
    }

    /// <summary>
    /// Text that is not JSON, the JSON literal null, and an envelope with an empty Kind all make
    /// TryUnwrap return null rather than throw.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("{\"Kind\":\"\",\"Payload\":\"x\"}")]
    public void Malformed_message_is_null(string json) => Assert.Null(ChannelMessageSerializer.TryUnwrap(json));

    [Fact]
    public void Readers_handle_short_and_bad_payloads()
    {
        // Seven leading numbers are enough: the non-numeric eighth field sets both trailing fields
        // to 0, giving (10, 2, 8, 500, 300, 200, 1, 0, 0).
        Assert.Equal(new HostStats(10, 2, 8, 500, 300, 200, 1, 0, 0), ChannelMessageSerializer.ReadHostStats(new ChannelMessage(ChannelMessage.HostStatsKind, "10;2;8;500;300;200;1;x")));
        // Six fields are too few and give null.
        Assert.Null(ChannelMessageSerializer.ReadHostStats(new ChannelMessage(ChannelMessage.HostStatsKind, "1;2;3;4;5;6")));
        // A bad value among the first seven gives null, unlike a bad trailing one.
        Assert.Null(ChannelMessageSerializer.ReadHostStats(new ChannelMessage(ChannelMessage.HostStatsKind, "1;2;x;4;5;6;7")));
        // A monitor index that is not a number reads as -1.
        Assert.Equal(-1, ChannelMessageSerializer.ReadSelectMonitor(new ChannelMessage(ChannelMessage.SelectMonitorKind, "bir")));
        // A cursor payload with only HotspotX still parses; the missing Id and Bgra come back as
        // an empty string and an empty array, not as null.
        var bare = ChannelMessageSerializer.ReadCursorShape(new ChannelMessage(ChannelMessage.CursorShapeKind, "{\"HotspotX\":1}"));
        Assert.Equal((string.Empty, 0), (bare.Id, bare.Bgra.Length));
        // For FileBegin a payload of null throws JsonException instead of returning null.
        Assert.Throws<System.Text.Json.JsonException>(() => ChannelMessageSerializer.ReadFileBegin(new ChannelMessage(ChannelMessage.FileBeginKind, "null")));
    }
}
