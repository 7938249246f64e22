using System.Text.Json.Serialization;

namespace RemoteDesktop.Core.Capture;

/// <summary>Форма курсора: идентификатор, точка привязки, размер и BGRA-пиксели.</summary>
public sealed record CursorShape(string Id, int HotspotX, int HotspotY, int Width, int Height, byte[] Bgra)
{
    /// <summary>Максимальная сторона курсора в пикселях.</summary>
    public const int MaxSide = 256;

    /// <summary>Курсор скрыт.</summary>
    public static CursorShape Hidden { get; } = new CursorShape("hidden", 0, 0, 0, 0, []);
    /// <summary>
    /// A shape counts as hidden by Id alone, whatever its size or pixels.
    /// </summary>
    [JsonIgnore]
    public bool IsHidden => Id == Hidden.Id;
    /// <summary>Ссылка на форму без пикселей.</summary>
    [JsonIgnore]
    public bool IsReference => Bgra.Length == 0 && !IsHidden;
    /// <summary>Размер не превышает <see cref="MaxSide"/> и байт ровно Width·Height·4.</summary>
    [JsonIgnore]
    public bool IsWellFormed => Width is > 0 and <= MaxSide
                                && Height is > 0 and <= MaxSide
                                && Bgra.Length == Width * Height * 4;
    /// <summary>
    /// Keeps Id, hotspot and size but drops the pixels, so IsReference becomes true unless the
    /// shape is Hidden.
    /// </summary>
    public CursorShape AsReference() => this with { Bgra = [] };
}
