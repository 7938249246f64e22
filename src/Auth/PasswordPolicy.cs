using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RemoteDesktop.Core.Auth;

/// <summary>
/// Is a permanent password good enough to be kept on the host.
/// A policy rule, not entropy: a length rule alone would approve
/// "aaaaaaaaaaaa".
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;
    public const int MinDistinctChars = 5;
    public const int GeneratedLength = 16;
    public const int MinSessionLength = 8;

    private const string ResourceName = "RemoteDesktop.Core.Auth.common-passwords.txt";

    private static readonly Lazy<HashSet<string>> Common = new(LoadCommon);

    /// <summary>
    /// Long enough, not a common phrase, and not too simple. The Turkish
    /// char folding covers: I/İ, ı, ş/Ş, ğ/Ğ, ü/Ü, ö/Ö, ç/Ç.
    /// </summary>
    public static PasswordCheck Check(string password)
    {
        // A null password counts as TooShort. Length counts UTF-16 code units.
        if (password is null || password.Length < MinLength) return PasswordCheck.TooShort;
        // Only the common-list check uses folded text. IsSimple sees the original, case-sensitive
        // password.
        if (IsCommon(Fold(password))) return PasswordCheck.TooCommon;
        if (IsSimple(password)) return PasswordCheck.TooSimple;
        return PasswordCheck.Ok;
    }

    /// <summary>Generated permanent password of <see cref="GeneratedLength"/> characters.</summary>
    public static string Generate() => SessionPassword.Generate(GeneratedLength);

    /// <summary>UX text for an unacceptable password; null when the password is acceptable.</summary>
    public static string? Describe(PasswordCheck check) => check switch
    {
        PasswordCheck.TooShort => $"Kalıcı şifre en az {MinLength} karakter olmalı.",
        PasswordCheck.TooCommon => "Bu şifre çok yaygın. Başka bir şifre seçin ya da \"Güçlü şifre üret\"i kullanın.",
        PasswordCheck.TooSimple => "Bu şifre çok basit (az farklı karakter ya da düz dizi). Başka bir şifre seçin ya da \"Güçlü şifre üret\"i kullanın.",
        _ => null
    };

    /// <summary>
    /// Lowercase with Turkish letters folded to ASCII, so that "YONETİM" and
    /// "Şifre" are both compared against the ASCII list entries.
    /// </summary>
    private static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            sb.Append(ch switch
            {
                'I' or 'İ' or 'ı' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                _ => char.ToLowerInvariant(ch),
            });
        }
        // Example: "YÖNETİM" becomes "yonetim".
        return sb.ToString();
    }

    private static bool IsCommon(string folded)
    {
        var set = Common.Value;
        if (set.Contains(folded)) return true;

        // A common phrase padded only with leading/trailing non-letters:
        // "123sifre!!", "fenerbahce1907".
        var start = 0;
        // Only the ends are trimmed. "12sifre34" becomes "sifre", but "si1fre" stays whole.
        var end = folded.Length;
        while (start < end && !char.IsLetter(folded[start])) start++;
        while (end > start && !char.IsLetter(folded[end - 1])) end--;
        // A string with no letters leaves an empty span, which is never looked up.
        return end > start && set.Contains(folded[start..end]);
    }

    /// <summary>
    /// Too few distinct characters, or a strictly consecutive
    /// ascending/descending string, is rejected even when it is as long as
    /// the permanent-password minimum.
    /// </summary>
    private static bool IsSimple(string p)
    {
        // Distinct compares chars exactly. "abababababab" has 2 distinct chars and is rejected.
        if (p.Distinct().Count() < MinDistinctChars) return true;
        var ascending = true;
        var descending = true;
        // Runs only with at least 5 distinct chars. "abcdefghijkl" steps +1 each time and counts
        // as ascending.
        for (var i = 1; i < p.Length; i++)
        {
            if (p[i] - p[i - 1] != 1) ascending = false;
            if (p[i - 1] - p[i] != 1) descending = false;
        }
        return ascending || descending;
    }

    /// <summary>
    /// Common permanent-password blocklist from the embedded resource: one
    /// trimmed entry per line, blank lines and '#' comments skipped.
    /// </summary>
    private static HashSet<string> LoadCommon()
    {
        // Lazy caches this exception, so every later Check rethrows it.
        using var stream = typeof(PasswordPolicy).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Gömülü yaygın şifre listesi bulunamadı.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var set = new HashSet<string>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // Stored as written and compared ordinally with folded input, so an entry matches only
            // if written in lowercase ASCII.
            set.Add(line);
        }
        return set;
    }
}
