using System;

namespace RemoteDesktop.Core.Update;

/// <summary>
/// Sürüm dizgelerini sayısal olarak kıyaslar. Önce alttaki sürüm parçaları
/// (1.1.0.73), eşitse otomatik derleme tanımlayıcısı (+yyyy.aaggss) sırasıyla
/// ayrıştırılır; "5.0.0.9" ile "5.0.0.47" farkı her koşulda doğru çıkar.
/// Çözümlenemeyen dizgeler desteklenmeyen sürüm sayılıp güncelleme açılmaz;
/// böylece bozuk bir etiket sürüm düşürmeye yol açmaz.
/// </summary>
public static class VersionComparer
{
    /// <summary>
    /// Both strings must parse; if either fails the answer is false, so a malformed tag never
    /// offers an update or a downgrade.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        TryParse(latest, out var a) && TryParse(current, out var b) && Compare(a, b) > 0;

    private static bool TryParse(string version, out Key key)
    {
        key = default;
        if (string.IsNullOrWhiteSpace(version))
            return false;

        // Splits on the first '+' only; anything after a second '+' stays inside the build part
        // and is then rejected by the number parse.
        var bolumler = version.Trim().Split('+', 2);

        // Sayısal olmayan veya negatif parça içeren bozuk dizgeler burada düşer.
        var parcalar = bolumler[0].Split('.');
        var numbers = new int[parcalar.Length];
        for (var i = 0; i < parcalar.Length; i++)
        {
            if (!int.TryParse(parcalar[i], out numbers[i]) || numbers[i] < 0)
                return false;
        }

        // Biçim: +yyyy.aaggss
        long timestamp = 0;
        // A build part that is missing or unreadable leaves the timestamp at 0, but the version
        // itself still parses.
        if (bolumler.Length == 2)
        {
            var olusturulmus = bolumler[1].Split('.');
            if (olusturulmus.Length >= 2 &&
                long.TryParse(olusturulmus[0], out var yil) && long.TryParse(olusturulmus[1], out var sn) &&
                yil >= 0 && sn >= 0)
            {
                // Year and the second field are folded into one number: "+2024.1530" gives 2024 *
                // 1000000 + 1530, so a second field of up to six digits never reaches the year.
                timestamp = yil * 1_000_000 + sn;
            }
        }

        key = new Key(numbers, timestamp);
        return true;
    }

    private static int Compare(Key a, Key b)
    {
        var uzunluk = Math.Max(a.Semver.Length, b.Semver.Length);
        for (var i = 0; i < uzunluk; i++)
        {
            var x = i < a.Semver.Length ? a.Semver[i] : 0;
            var y = i < b.Semver.Length ? b.Semver[i] : 0;
            if (x != y)
                return x.CompareTo(y);
        }
        // The timestamp only decides the result when every numeric part is equal.
        return a.Timestamp.CompareTo(b.Timestamp);
    }

    private readonly record struct Key(int[] Semver, long Timestamp);
}
