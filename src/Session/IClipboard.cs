/*
 * Clipboard interface: after Start, copies are reported through the text and file-list events, and
 * SetText writes text.
 */
namespace RemoteDesktop.Core.Session;

public interface IClipboard : IDisposable
{
    void Start();
    event Action<string> TextCopied;
    event Action<IReadOnlyList<string>> FilesCopied;
    void SetText(string text);
}
