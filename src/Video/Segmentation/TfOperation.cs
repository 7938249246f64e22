/*
 * Describes one step of a segmentation graph: which op it runs, the integer indices it reads and
 * writes, strides that default to 1, and padding and corner-alignment flags.
 */
namespace RemoteDesktop.Core.Video.Segmentation;

internal sealed class TfOperation
{
    public required TfOp Op { get; init; }
    public required int[] Inputs { get; init; }
    public required int[] Outputs { get; init; }
    public int StrideW { get; init; } = 1;
    public int StrideH { get; init; } = 1;
    /// <summary>
    /// False means same padding.
    /// </summary>
    public bool PaddingValid { get; init; }
    public bool HalfPixelCenters { get; init; }
    public bool AlignCorners { get; init; }
}
