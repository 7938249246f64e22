/*
 * Turns an update manifest in JSON into an UpdateInfo, chooses the file entry for the running
 * process architecture, and builds that file's download URL. Parse returns null for malformed
 * JSON, a missing version or base URL, or no usable file entries.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RemoteDesktop.Core.Update;

/// <summary>
/// Güncelleme bilgi belgesi. İmzalı değil; dosyalar SHA-256 özetiyle doğrulanır.
/// </summary>
public sealed class UpdateInfo
{
    public required Version Version { get; init; }
    /// <summary>
    /// Stays null when "enDusuk" is absent or unparsable; the document is still accepted.
    /// </summary>
    public Version? Minimum { get; init; }
    public required string BaseUrl { get; init; }                 // Sonunda "/" olmadan
    public required IReadOnlyDictionary<string, UpdateFile> Files { get; init; }  // Anahtar: çalışma zamanı kimliği ("win-x64")

    /// <summary>
    /// With a dictionary built by Parse the lookup ignores case, so a key of "WIN-X64" matches.
    /// </summary>
    public UpdateFile? ForThisMachine()
        => Files.TryGetValue(Architecture, out var file) ? file : null;

    /// <summary>
    /// Any other architecture, such as 32-bit Arm, falls back to "win-x64".
    /// </summary>
    public static string Architecture => RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "win-x64",
        System.Runtime.InteropServices.Architecture.X86 => "win-x86",
        System.Runtime.InteropServices.Architecture.Arm64 => "win-arm64",
        _ => "win-x64",
    };

    /// <summary>
    /// Trimming keeps exactly one slash: a BaseUrl of "x/" and a Name of "a.zip" give "x/a.zip".
    /// </summary>
    public string FileUrl(UpdateFile file) => BaseUrl.TrimEnd('/') + "/" + file.Name;

    /// <summary>
    /// Geçersiz belge → null. Bilinmeyen alanlar yok sayılır (ileride yeni alan eklense de).
    /// </summary>
    public static UpdateInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // GetString throws on a non-string value; the catch below turns that into null.
            if (!root.TryGetProperty("surum", out var versionElement) || !Version.TryParse(versionElement.GetString(), out var version))
                return null;
            Version? minimum = null;
            if (root.TryGetProperty("enDusuk", out var minimumElement))
                Version.TryParse(minimumElement.GetString(), out minimum);
            // A missing "taban" and a JSON null both end up empty and are rejected.
            var baseUrl = root.TryGetProperty("taban", out var baseElement) ? baseElement.GetString() ?? "" : "";
            if (baseUrl.Length == 0) return null;

            var files = new Dictionary<string, UpdateFile>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("dosyalar", out var filesElement) && filesElement.ValueKind == JsonValueKind.Object)
                foreach (var property in filesElement.EnumerateObject())
                {
                    var name = property.Value.TryGetProperty("ad", out var n) ? n.GetString() : null;
                    var hash = property.Value.TryGetProperty("ozet", out var h) ? h.GetString() : null;
                    // Entries without a name or hash are skipped silently; among keys differing
                    // only by case, the last one wins.
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(hash))
                        files[property.Name] = new UpdateFile(name.Trim(), hash.Trim().ToLowerInvariant());
                }
            if (files.Count == 0) return null;

            return new UpdateInfo { Version = version, Minimum = minimum, BaseUrl = baseUrl, Files = files };
        }
        catch
        {
            return null;
        }
    }
}

public readonly record struct UpdateFile(string Name, string Sha256);

public readonly record struct UpdateResult(UpdateOutcome Outcome, Version? Version = null, string? Detail = null);
