namespace RemoteDesktop.Core.Video.Segmentation;

/// <summary>
/// The operations TfLiteModel reads and SegmentationModel runs; any other makes loading fail.
/// </summary>
internal enum TfOp
{
    Conv2D,
    DepthwiseConv2D,
    Add,
    Mul,
    Relu,
    HardSwish,
    Logistic,
    Mean,
    ResizeBilinear,
    TransposeConvBias
}
