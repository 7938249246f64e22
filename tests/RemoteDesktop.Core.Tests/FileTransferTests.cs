/*
 * Tests the receiving side of file transfer, the name rules for saved files and clipboard file
 * sharing between two channels. The FileTransferChannel's outgoing callback unwraps each JSON
 * message it sends and stores it as a FileCancel, so _sentBack holds the cancellations the
 * receiver sent back. Handle passes serialized begin, chunk, end and cancel messages through
 * TryUnwrap into the channel and requires each one to be accepted. SafeFileName is tested
 * directly. Two ClipboardFileChannel instances are wired to each other to offer, list and stream
 * file content.
 */
using RemoteDesktop.Core.Files;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Tests;

public class FileTransferTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own empty
    /// temporary folder and its own channel.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rd-recv-").FullName;
    private readonly List<FileCancel> _sentBack = [];
    private readonly FileTransferChannel _channel;

    public FileTransferTests() =>
        _channel = new FileTransferChannel(json => _sentBack.Add(ChannelMessageSerializer.ReadFileCancel(ChannelMessageSerializer.TryUnwrap(json)!)!), _folder);

    private void Handle(string json) => Assert.True(_channel.TryHandle(ChannelMessageSerializer.TryUnwrap(json)!));

    private static string Data(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Oversized_transfer_is_cancelled_and_leaves_no_file()
    {
        // t1 declares 3 bytes but its chunk decodes to 5 ASCII bytes, so the channel must cancel
        // it instead of writing past the declared size.
        Handle(ChannelMessageSerializer.FileBegin(new FileBegin("t1", "a.txt", 3)));
        Handle(ChannelMessageSerializer.FileChunk(new FileChunk("t1", Data("fazla"))));
        Handle(ChannelMessageSerializer.FileEnd(new FileEnd("t1")));
        // A negative declared size is refused at begin, which also sends a cancel back.
        Handle(ChannelMessageSerializer.FileBegin(new FileBegin("t2", "b.txt", -1)));
        // t3 declares 10 bytes but sends only 5 ("kısa", where ı takes two UTF-8 bytes), so the
        // end message finds the file short and cancels it.
        Handle(ChannelMessageSerializer.FileBegin(new FileBegin("t3", "c.txt", 10)));
        Handle(ChannelMessageSerializer.FileChunk(new FileChunk("t3", Data("kısa"))));
        Handle(ChannelMessageSerializer.FileEnd(new FileEnd("t3")));

        // None of the three transfers may leave a partial file, and each one is cancelled exactly
        // once, in the order it failed.
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
        Assert.Equal(["t1", "t2", "t3"], _sentBack.Select(c => c.TransferId));
        // TryHandle returns false, instead of throwing, for a message that is not a file kind and
        // for a file kind whose payload is not valid JSON.
        Assert.False(_channel.TryHandle(new ChannelMessage(ChannelMessage.ChatTextKind, "x")));
        Assert.False(_channel.TryHandle(new ChannelMessage(ChannelMessage.FileBeginKind, "{bozuk")));
    }

    [Fact]
    public void Transfer_cancelled_by_the_sender_leaves_no_file_and_is_not_echoed()
    {
        // A cancel from the sender discards the partial data. The FileEnd that follows for the
        // same id is still accepted but must create no file, and the receiver sends no cancel of
        // its own back.
        Handle(ChannelMessageSerializer.FileBegin(new FileBegin("t1", "a.txt", 10)));
        Handle(ChannelMessageSerializer.FileChunk(new FileChunk("t1", Data("yarı"))));
        Handle(ChannelMessageSerializer.FileCancel(new FileCancel("t1", "vazgeçti")));
        Handle(ChannelMessageSerializer.FileEnd(new FileEnd("t1")));

        Assert.Empty(Directory.GetFileSystemEntries(_folder));
        Assert.Empty(_sentBack);
    }

    /// <summary>
    /// Sanitize drops directory parts for both separator styles, replaces characters that Windows
    /// forbids with underscores, prefixes reserved device names with an underscore even when they
    /// have an extension, trims trailing dots and spaces, and uses a default name when nothing
    /// usable is left.
    /// </summary>
    [Theory]
    [InlineData("rapor.pdf", "rapor.pdf")]
    [InlineData("..\\..\\Windows\\system.ini", "system.ini")]
    [InlineData("/etc/passwd", "passwd")]
    [InlineData("a<b>:c?.txt", "a_b__c_.txt")]
    [InlineData("nul.txt", "_nul.txt")]
    [InlineData("COM1", "_COM1")]
    [InlineData("notes. . ", "notes")]
    [InlineData("..", "dosya")]
    [InlineData("", "dosya")]
    public void Names_are_made_safe(string name, string expected) => Assert.Equal(expected, SafeFileName.Sanitize(name));

    [Fact]
    public void Collisions_get_a_free_name_inside_the_folder()
    {
        // With a.txt and a (1).txt taken, ResolveCollision counts up to the first free numbered
        // name. It returns the plain path when that name is free and throws IOException for a name
        // that would resolve outside the folder.
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "");
        File.WriteAllText(Path.Combine(_folder, "a (1).txt"), "");
        Assert.Equal(Path.Combine(_folder, "a (2).txt"), SafeFileName.ResolveCollision(_folder, "a.txt"));
        Assert.Equal(Path.Combine(_folder, "b.txt"), SafeFileName.ResolveCollision(_folder, "b.txt"));
        Assert.Throws<IOException>(() => SafeFileName.ResolveCollision(_folder, "../b.txt"));
    }

    [Fact]
    public async Task Clipboard_files_offered_by_one_side_are_listed_and_fetched_by_the_other()
    {
        var file = Path.Combine(_folder, "resim.bin");
        // The bytes come from a seeded generator, so the content is reproducible. It only compares
        // equal if the chunks are reassembled in order.
        var content = new byte[100_000];
        new Random(1).NextBytes(content);
        File.WriteAllBytes(file, content);

        // Each channel sends straight into the other's TryHandle. Both are declared first so each
        // lambda can refer to the other, and the lambdas read the variables only when they are
        // called.
        ClipboardFileChannel host = null!, viewer = null!;
        host = new ClipboardFileChannel(json => viewer.TryHandle(ChannelMessageSerializer.TryUnwrap(json)!));
        viewer = new ClipboardFileChannel(json => host.TryHandle(ChannelMessageSerializer.TryUnwrap(json)!));
        IReadOnlyList<ClipboardFileEntry>? offered = null;
        var received = new MemoryStream();
        var ends = new List<(int, string?)>();
        var done = new TaskCompletionSource();
        viewer.FilesOffered += list => offered = list;
        viewer.ContentChunk += (_, bytes) => received.Write(bytes);
        // Completions may be raised on other threads, so the list is locked. The test goes on once
        // both requests have ended.
        viewer.ContentCompleted += (index, error) => { lock (ends) { ends.Add((index, error)); if (ends.Count == 2) done.TrySetResult(); } };

        // Offer lists only existing files. The missing file and the folder are left out, so index
        // 0 is the only valid entry.
        host.Offer([file, Path.Combine(_folder, "yok.txt"), _folder]);
        Assert.Equal([new ClipboardFileEntry("resim.bin", content.Length)], offered);

        viewer.RequestContent(0);
        // Index 1 is beyond the offered list, so its completion must carry an error, while index 0
        // completes with a null error.
        viewer.RequestContent(1);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Equal(content, received.ToArray());
        Assert.Contains((0, null), ends);
        Assert.Contains(ends, e => e.Item1 == 1 && e.Item2 != null);
    }
}
