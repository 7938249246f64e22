using System.Collections.Concurrent;

namespace RemoteDesktop.Core.Files;

// Gelen dosyaları aktarım kimliğine göre disk'e yazar. Dosya, hedef klasöre
// .part olarak yazılır; tamamlanma bildirimi geldiğinde boyut doğrulanıp
// gerçek isme taşınır — yarım kalan dosyanın istenen isimle oluşmaması için.
public sealed class FileReceiver : IDisposable
{
    /// <summary>
    /// Written counts the bytes already accepted; Receive never lets it grow past ExpectedSize.
    /// </summary>
    private sealed class Incoming
    {
        public required string TempPath { get; init; }
        public required string FinalName { get; init; }
        public required FileStream Stream { get; init; }
        public required long ExpectedSize { get; init; }
        public long Written { get; set; }
    }

    private readonly ConcurrentDictionary<string, Incoming> _active = new();
    private readonly string _targetDirectory;
    private readonly long _maxFileSize;

    public event Action<string>? FileReceived;
    public event Action<FileProgress>? Progress;
    public event Action<string, string?>? Failed;

    /// <summary>
    /// The default limit is 5 GiB (5 * 1024^3 = 5368709120 bytes).
    /// </summary>
    public FileReceiver(string targetDirectory, long maxFileSize = 5L * 1024 * 1024 * 1024)
    {
        _targetDirectory = targetDirectory;
        _maxFileSize = maxFileSize;
        // Creating the folder in the constructor means a bad path fails at construction, not on
        // the first Begin.
        Directory.CreateDirectory(_targetDirectory);
    }

    public void Begin(FileBegin begin)
    {
        // Aynı kimlikle açık transfer varsa (istemci tekrar gönderi başlatıyor) öncekini kapat
        Abort(begin.TransferId, silent: true);

        // Size 0 is allowed; it is completed by an End with no chunks.
        if (begin.Size < 0 || begin.Size > _maxFileSize)
        {
            Failed?.Invoke(begin.TransferId, "Dosya boyutu sınırı aşıldı.");
            return;
        }

        // Aldatıcı dosya adı (ör. "../../Windows/System32/drivers") ve Windows
        // cihaz adı parçası temp yolun bile disk'e gerçek dosya açmasını
        // tetikleyebildiğinden doğrudan kullanılmıyor.
        var safeName = SafeFileName.Sanitize(begin.FileName);

        // Temp yol sabit addan değil, final ad gibi çakışma denetimi
        // geçirilerek üretilir — sabit .part adı aynı hedef
        // klasöre eşzamanlı gelen iki dosya için birbirini ezebiliyordu.
        var tempPath = Path.Combine(_targetDirectory, safeName + ".part");

        // Only an IOException is caught here, so other exceptions from path checks or opening the
        // file reach the caller.
        try
        {
            tempPath = SafeFileName.ResolveCollision(_targetDirectory, safeName + ".part");
            _active[begin.TransferId] = new Incoming
            {
                TempPath = tempPath,
                FinalName = safeName,
                Stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None),
                ExpectedSize = begin.Size
            };
        }
        catch (IOException ex)
        {
            Failed?.Invoke(begin.TransferId, "Dosya oluşturulamadı: " + ex.Message);
        }
    }

    public void Receive(FileChunk chunk)
    {
        // Chunks arriving after an Abort or Complete land here and are dropped.
        if (!_active.TryGetValue(chunk.TransferId, out var incoming))
            return; // Bildirilmemiş transfer kimliği — yoksay

        try
        {
            var bytes = Convert.FromBase64String(chunk.Data);
            // The check runs before the write, so an oversized chunk never reaches the disk; with
            // 100 expected, 90 written and a 20-byte chunk, the transfer is aborted.
            if (incoming.Written + bytes.Length > incoming.ExpectedSize)
            {
                Abort(chunk.TransferId, silent: false, "Bildirilen boyuttan fazla veri geldi.");
                return;
            }

            incoming.Stream.Write(bytes, 0, bytes.Length);
            incoming.Written += bytes.Length;
            Progress?.Invoke(new FileProgress(chunk.TransferId, incoming.FinalName, incoming.Written, incoming.ExpectedSize));
        }
        catch (Exception ex) when (ex is FormatException or IOException)
        {
            Abort(chunk.TransferId, silent: false, "Parça yazılamadı: " + ex.Message);
        }
    }

    public void Complete(FileEnd end)
    {
        // Removing the entry first means a second End, or a late chunk, finds nothing.
        if (!_active.TryRemove(end.TransferId, out var incoming))
            return;

        try
        {
            // The stream is closed before the size check and the move, since the file is opened
            // with FileShare.None.
            incoming.Stream.Dispose();

            if (incoming.Written != incoming.ExpectedSize)
            {
                File.Delete(incoming.TempPath);
                Failed?.Invoke(end.TransferId, "Dosya eksik geldi.");
                return;
            }

            // The free name is chosen at completion, so a file created under that name during the
            // transfer is not overwritten.
            var finalPath = SafeFileName.ResolveCollision(_targetDirectory, incoming.FinalName);
            File.Move(incoming.TempPath, finalPath);
            FileReceived?.Invoke(finalPath);
        }
        catch (IOException ex)
        {
            Failed?.Invoke(end.TransferId, "Dosya kaydedilemedi: " + ex.Message);
        }
    }

    public void Cancel(FileCancel cancel)
    {
        Abort(cancel.TransferId, silent: false, cancel.Reason);
    }

    private void Abort(string transferId, bool silent, string? reason = null)
    {
        if (!_active.TryRemove(transferId, out var incoming))
            return;

        try
        {
            incoming.Stream.Dispose();
            if (File.Exists(incoming.TempPath))
                File.Delete(incoming.TempPath);
        }
        catch (IOException)
        {
            // Temizlenemeyen .part (dosya kilitli/yetki hatası) zararsız kalıntı.
        }

        if (!silent)
            Failed?.Invoke(transferId, reason ?? "Aktarım iptal edildi.");
    }

    public void Dispose()
    {
        // Abort removes entries while this loop runs; ConcurrentDictionary allows that during
        // enumeration.
        foreach (var id in _active.Keys)
            Abort(id, silent: true);
    }
}
