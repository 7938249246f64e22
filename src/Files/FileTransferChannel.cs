using System.Text.Json;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.Core.Files;

/// <summary>
/// The receiving end of file.* messages: hands them to a <see cref="FileReceiver"/> that writes
/// into the target folder, and tells the sender through a file.cancel when a transfer fails here.
/// </summary>
public sealed class FileTransferChannel : IDisposable
{
    private readonly Action<string> _send;
    private readonly FileReceiver _receiver;
    // The transfer the peer itself is cancelling: its failure is not echoed back.
    private string? _cancelling;

    public FileTransferChannel(Action<string> send, string targetDirectory)
    {
        _send = send;
        _receiver = new FileReceiver(targetDirectory);
        _receiver.Failed += OnFailed;
    }

    public bool TryHandle(ChannelMessage message)
    {
        try
        {
            switch (message.Kind)
            {
                case ChannelMessage.FileBeginKind:
                    _receiver.Begin(ChannelMessageSerializer.ReadFileBegin(message)!);
                    return true;
                case ChannelMessage.FileChunkKind:
                    _receiver.Receive(ChannelMessageSerializer.ReadFileChunk(message)!);
                    return true;
                case ChannelMessage.FileEndKind:
                    _receiver.Complete(ChannelMessageSerializer.ReadFileEnd(message)!);
                    return true;
                case ChannelMessage.FileCancelKind:
                    var cancel = ChannelMessageSerializer.ReadFileCancel(message)!;
                    _cancelling = cancel.TransferId;
                    _receiver.Cancel(cancel);
                    _cancelling = null;
                    return true;
                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            // A malformed payload from the peer is dropped, not thrown into its receive loop.
            return false;
        }
    }

    private void OnFailed(string transferId, string? reason)
    {
        if (transferId != _cancelling)
            _send(ChannelMessageSerializer.FileCancel(new FileCancel(transferId, reason)));
    }

    public void Dispose() => _receiver.Dispose();
}
