using System.Linq;

namespace RemoteDesktop.Core.Video.Segmentation;

internal sealed class TfTensor
{
    public required string Name { get; init; }
    public required int[] Shape { get; init; }

    /// <summary>null = çalışırken hesaplanan tensör; değer varsa modelde saklı sabit.</summary>
    public float[]? Constant { get; set; }
    /// <summary>
    /// Holds integer constants, such as the [height, width] that ResizeBilinear reads.
    /// </summary>
    public int[]? IntConstant { get; set; }

    /// <summary>
    /// This is the product of the dimensions: an empty shape gives 1 and a zero dimension gives 0.
    /// </summary>
    public int Length => Shape.Aggregate(1, (a, b) => a * b);
}
