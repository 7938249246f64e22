/*
 * Runs a TensorFlow Lite segmentation network on the CPU. Load reads the embedded model bytes, and
 * TfLiteModel parses them into tensors and operations. The constructor gives every tensor its own
 * float buffer, checks all shapes with Verify and rearranges the Conv2D kernels once. Run copies
 * an image into the input buffer, executes the operations in file order and copies the output
 * tensor into the caller's mask. Each operation reads buffers that earlier operations wrote. The
 * buffers persist and are overwritten on every call. The Reference flag switches both convolution
 * kinds to plain scalar loops that read kernels in their file layout and sum in double.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace RemoteDesktop.Core.Video.Segmentation;

/// <summary>
/// Google'ın "selfie_segmenter_landscape" insan bölütleme modeli — görüntüde kişiyi arka plandan
/// ayırır. Modeli biz yazmıyoruz, biz çalıştırıyoruz.
///
/// Evrişimler <see cref="Vector{T}"/> ile çalışır; kernel'ler yüklemede bir kez yeniden dizilir.
/// <see cref="Reference"/> açıkken en yalın C# evrişimi kullanılır.
///
/// Model yüklenirken <see cref="Verify"/> her işlemin çıkış şeklini hesaplayıp modeldekiyle
/// karşılaştırır; eşleşmezse ilk görüntü gelmeden hata verir.
/// </summary>
public sealed class SegmentationModel
{
    /// <summary>
    /// Name of the embedded resource that holds the model; Load throws InvalidOperationException
    /// when the assembly does not contain it.
    /// </summary>
    private const string ResourceName = "RemoteDesktop.Core.selfie_segmenter_landscape.tflite";

    private readonly TfLiteModel _model;
    /// <summary>
    /// One buffer per tensor, indexed by tensor number. A constant tensor keeps the array the
    /// parser produced. Every other tensor gets a zeroed array, which operations overwrite on each
    /// Run.
    /// </summary>
    private readonly float[][] _values;
    /// <summary>
    /// Conv2D kernels rearranged to [kh, kw, inC, outC], keyed by operation. Only the vectorised
    /// Convolution reads them; the reference path and the other kernels use the file layout in
    /// _values.
    /// </summary>
    private readonly Dictionary<TfOperation, float[]> _transposed = new();

    public int InputWidth { get; }
    public int InputHeight { get; }

    private SegmentationModel(TfLiteModel model)
    {
        _model = model;
        _values = new float[model.Tensors.Count][];
        for (var i = 0; i < model.Tensors.Count; i++)
        {
            var tensor = model.Tensors[i];
            // A non-constant tensor with a Length of zero still gets a one-element array, so every
            // tensor index maps to a usable buffer.
            _values[i] = tensor.Constant ?? new float[Math.Max(1, tensor.Length)];
        }

        // Shapes are NHWC, so index 1 is the height and index 2 is the width; the batch size at
        // index 0 is not checked here.
        var inputShape = model.Tensors[model.Input].Shape;
        InputHeight = inputShape[1];
        InputWidth = inputShape[2];

        // Verify runs before the kernel rearrangement, so a model with mismatched shapes is
        // rejected without doing that work.
        Verify();

        // Evrişimde kernel, en içte dönen çıktı kanalıyla tekrar tekrar okunuyor; başta bir kez
        // döndürüp [kh, kw, inC, outC] dizilişine getiriyoruz, böylece komşu çıktı kanalları
        // komşu adreslerde duruyor.
        foreach (var operation in model.Operations.Where(o => o.Op == TfOp.Conv2D))
        {
            // In the file a Conv2D kernel is laid out as [outC, kh, kw, inC], which is why
            // dimension 0 is read as the output channel count.
            var kernelShape = model.Tensors[operation.Inputs[1]].Shape;
            var (o, kh, kw, inC) = (kernelShape[0], kernelShape[1], kernelShape[2], kernelShape[3]);
            var source = _values[operation.Inputs[1]];
            var result = new float[source.Length];
            for (var c = 0; c < o; c++)
                for (var y = 0; y < kh; y++)
                    for (var x = 0; x < kw; x++)
                        for (var i = 0; i < inC; i++)
                            result[((y * kw + x) * inC + i) * o + c] = source[((c * kh + y) * kw + x) * inC + i];
            _transposed[operation] = result;
        }
    }

    public static SegmentationModel Load()
    {
        // The model is compiled into the assembly as a manifest resource, so a missing resource
        // fails here, before any parsing starts.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Bolutleme modeli exe'de yok.");
        using var memory = new MemoryStream();
        // The resource is copied into memory because TfLiteModel parses one complete byte array.
        stream.CopyTo(memory);
        return new SegmentationModel(TfLiteModel.Load(memory.ToArray()));
    }

    public void Run(ReadOnlySpan<float> rgb, Span<float> mask)
    {
        // rgb must be laid out like the input tensor: rows, then columns, with channels innermost.
        // Span.CopyTo throws when rgb is longer than the input buffer. A shorter span leaves the
        // remaining values from the previous call.
        rgb.CopyTo(_values[_model.Input]);

        // Operations run strictly in file order. Each one reads tensors produced earlier in the
        // same pass, so reordering them would read stale values from the previous Run.
        foreach (var operation in _model.Operations)
            Execute(operation);

        // Only mask.Length values are copied. A mask longer than the output tensor makes AsSpan
        // throw.
        _values[_model.Output].AsSpan(0, mask.Length).CopyTo(mask);
    }

    // --- doğrulama

    private void Verify()
    {
        // Checks only the first output of each operation, against the shape stored in the file,
        // and throws InvalidDataException naming both shapes on the first mismatch.
        foreach (var operation in _model.Operations)
        {
            var expected = _model.Tensors[operation.Outputs[0]].Shape;
            // The computed shape comes from the declared shapes of the inputs, not from earlier
            // computed shapes, so each operation is checked on its own.
            var computed = OutputShape(operation);
            if (!expected.SequenceEqual(computed))
                throw new InvalidDataException(
                    $"{operation.Op}: sekil tutmuyor ({string.Join('x', computed)} hesaplandi, model {string.Join('x', expected)} diyor).");
        }
    }

    /// <summary>
    /// Uses the same stride and padding rules as the kernels. Example for TransposeConvBias with
    /// input height 8, stride 2 and kernel height 4: same padding gives 8·2 = 16 and valid padding
    /// gives (8−1)·2+4 = 18. The channel count comes from the kernel's first dimension.
    /// ResizeBilinear takes its target height and width from the integer constant in its second
    /// input.
    /// </summary>
    private int[] OutputShape(TfOperation op)
    {
        var input = Shape(op.Inputs[0]);
        return op.Op switch
        {
            TfOp.Conv2D => Conv(Shape(op.Inputs[1]), input),
            TfOp.DepthwiseConv2D => Depthwise(Shape(op.Inputs[1]), input),
            TfOp.Mean => [1, 1, 1, input[3]],
            TfOp.ResizeBilinear =>
            [
                1,
                _model.Tensors[op.Inputs[1]].IntConstant![0],
                _model.Tensors[op.Inputs[1]].IntConstant![1],
                input[3],
            ],
            TfOp.TransposeConvBias =>
            [
                1,
                op.PaddingValid ? (input[1] - 1) * op.StrideH + Shape(op.Inputs[1])[1] : input[1] * op.StrideH,
                op.PaddingValid ? (input[2] - 1) * op.StrideW + Shape(op.Inputs[1])[2] : input[2] * op.StrideW,
                Shape(op.Inputs[1])[0],
            ],
            TfOp.Add or TfOp.Mul =>
                // Dört boyutlu ve yüksekliği en az diğeri kadar olan giriş çıkışın şeklini belirler.
                input.Length == 4 && input[1] >= Shape(op.Inputs[1])[1] ? input : Shape(op.Inputs[1]),
            _ => input,
        };

        // A Conv2D kernel is [outC, kh, kw, inC], so the output channel count is kernel[0].
        int[] Conv(int[] kernel, int[] x) =>
            [1, OutSize(x[1], kernel[1], op.StrideH, op.PaddingValid), OutSize(x[2], kernel[2], op.StrideW, op.PaddingValid), kernel[0]];

        // A depthwise kernel is [1, kh, kw, C], so the channel count is kernel[3].
        int[] Depthwise(int[] kernel, int[] x) =>
            [1, OutSize(x[1], kernel[1], op.StrideH, op.PaddingValid), OutSize(x[2], kernel[2], op.StrideW, op.PaddingValid), kernel[3]];
    }

    /// <summary>
    /// Valid example with input 7, kernel 3 and stride 2: (7−3)/2+1 = 3. Same padding with the same
    /// numbers gives ceil(7/2) = (7+1)/2 = 4.
    /// </summary>
    private static int OutSize(int input, int kernel, int stride, bool valid) =>
        valid ? (input - kernel) / stride + 1 : (input + stride - 1) / stride;

    // TFLite'ın (kTfLitePaddingSame) pikseli nereye koyduğu: toplam dolgunun yarısı (aşağı yuvarlanmış) başa düşer.
    private static int PadBefore(int input, int output, int kernel, int stride, bool valid) =>
        valid ? 0 : Math.Max((output - 1) * stride + kernel - input, 0) / 2;

    /// <summary>
    /// Returns the shape as it appears in the file. The kernels index buffers by these shapes, not
    /// by the lengths of the buffers.
    /// </summary>
    private int[] Shape(int tensor) => _model.Tensors[tensor].Shape;

    // --- çalıştırma

    private void Execute(TfOperation op)
    {
        // A kind without a case here would be skipped silently. Parse only emits the kinds listed
        // and does not turn Dequantize into an operation.
        switch (op.Op)
        {
            case TfOp.Conv2D: Convolution(op); break;
            case TfOp.DepthwiseConv2D: Depthwise(op); break;
            case TfOp.Add: Binary(op, add: true); break;
            case TfOp.Mul: Binary(op, add: false); break;
            case TfOp.HardSwish: case TfOp.Relu: case TfOp.Logistic: Unary(op); break;
            case TfOp.Mean: Mean(op); break;
            case TfOp.ResizeBilinear: Resize(op); break;
            case TfOp.TransposeConvBias: TransposeConvolution(op); break;
        }
    }

    /// <summary>
    /// Açıkken evrişimler <see cref="ReferenceConvolution"/> ve <see cref="ReferenceDepthwise"/> ile,
    /// en yalın halleriyle çalışır. Üretim yolu <see cref="Convolution"/>.
    /// </summary>
    internal bool Reference { get; set; }

    /// <summary>
    /// Modelin son işleminin girişi: son aktivasyondan önceki değerler.
    /// </summary>
    internal float[] Logits => _values[_model.Operations[^1].Inputs[0]];

    private void Convolution(TfOperation op)
    {
        // With Reference set, the scalar double-accumulating version replaces the vectorised one
        // for this operation.
        if (Reference) { ReferenceConvolution(op); return; }

        var inputShape = Shape(op.Inputs[0]);
        var kernelShape = Shape(op.Inputs[1]);
        var outputShape = Shape(op.Outputs[0]);

        var input = _values[op.Inputs[0]];
        // The rearranged kernel from the constructor; reading _values here would give the file
        // layout and wrong results.
        var kernel = _transposed[op];            // [kh, kw, inC, outC]
        var bias = _values[op.Inputs[2]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, inC) = (inputShape[1], inputShape[2], inputShape[3]);
        var outH = outputShape[1];
        var outW = outputShape[2];
        var outC = outputShape[3];
        var (kH, kW) = (kernelShape[1], kernelShape[2]);
        // Same-padding example with input 7, output 4, kernel 3 and stride 2: the total padding is
        // (4−1)·2+3−7 = 2, so 1 goes before. With input 8 the total is 1, and 1/2 rounds to 0, so
        // the extra row falls after the data.
        var padY = PadBefore(inH, outH, kH, op.StrideH, op.PaddingValid);
        var padX = PadBefore(inW, outW, kW, op.StrideW, op.PaddingValid);
        // The number of floats per hardware vector. It depends on the machine, so the vector and
        // tail loops split channels differently on different CPUs.
        var lanes = Vector<float>.Count;

        // The estimate counts multiply-adds for the whole operation; Rows uses it to decide
        // whether to split the output rows across threads.
        Rows(outH, (long)outH * outW * outC * inC * kH * kW, OutputRow);

        void OutputRow(int y)
        {
            unsafe
            {
                // Pins the four arrays while the row runs, so the raw pointers stay valid even if
                // the garbage collector moves objects.
                fixed (float* inputPtr = input, kernelPtr = kernel, biasPtr = bias, outputPtr = output)
                {
                    // The output is [outH, outW, outC], so each output row starts outW·outC floats
                    // after the previous one.
                    var row = outputPtr + y * outW * outC;

                    for (var x = 0; x < outW; x++)
                    {
                        var spatial = row + x * outC;

                        // Vektör, yan yana duran çıktı kanallarını birlikte toplar; kernel bu yüzden
                        // çıktı kanalı en içte olacak şekilde döndürüldü.
                        var c = 0;

                        // Example with outC 20 and 8 lanes: two vector blocks cover channels 0–15,
                        // and the scalar loop below handles 16–19.
                        for (; c + lanes <= outC; c += lanes)
                        {
                            // The sums start from the bias of these lanes' output channels.
                            var sums = Load(biasPtr + c);

                            for (var ky = 0; ky < kH; ky++)
                            {
                                var iy = y * op.StrideH + ky - padY;
                                // Taps that fall outside the input are skipped, which treats the
                                // padding as zeros.
                                if (iy < 0 || iy >= inH) continue;

                                for (var kx = 0; kx < kW; kx++)
                                {
                                    var ix = x * op.StrideW + kx - padX;
                                    if (ix < 0 || ix >= inW) continue;

                                    var inputPixel = inputPtr + (iy * inW + ix) * inC;
                                    // In the rearranged kernel the weights for tap (ky, kx) and
                                    // input channel i sit at a stride of outC, and their output
                                    // channels c..c+lanes are contiguous, so one vector load
                                    // fetches them.
                                    var kernelPos = kernelPtr + (ky * kW + kx) * inC * outC + c;

                                    for (var i = 0; i < inC; i++)
                                        sums += inputPixel[i] * Load(kernelPos + i * outC);
                                }
                            }

                            Store(sums, spatial + c);
                        }

                        // The remaining output channels that do not fill a whole vector, computed
                        // one at a time over the same kernel layout.
                        for (; c < outC; c++)
                        {
                            var sum = biasPtr[c];

                            for (var ky = 0; ky < kH; ky++)
                            {
                                var iy = y * op.StrideH + ky - padY;
                                if (iy < 0 || iy >= inH) continue;

                                for (var kx = 0; kx < kW; kx++)
                                {
                                    var ix = x * op.StrideW + kx - padX;
                                    if (ix < 0 || ix >= inW) continue;

                                    var inputPixel = inputPtr + (iy * inW + ix) * inC;
                                    var kernelPos = kernelPtr + (ky * kW + kx) * inC * outC + c;

                                    for (var i = 0; i < inC; i++)
                                        sum += inputPixel[i] * kernelPos[i * outC];
                                }
                            }

                            spatial[c] = sum;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The loads and stores are unaligned because offsets such as biasPtr + c have no alignment
    /// guarantee.
    /// </summary>
    private static unsafe Vector<float> Load(float* p) => Unsafe.ReadUnaligned<Vector<float>>(p);
    private static unsafe void Store(Vector<float> value, float* p) => Unsafe.WriteUnaligned(p, value);

    /// <summary>
    /// Each channel is convolved only with its own kernel slice. The file layout [1, kh, kw, C]
    /// already keeps channels innermost, like the input, so both operands load as contiguous
    /// vectors without rearrangement.
    /// </summary>
    private unsafe void Depthwise(TfOperation op)
    {
        if (Reference) { ReferenceDepthwise(op); return; }

        var inputShape = Shape(op.Inputs[0]);
        var kernelShape = Shape(op.Inputs[1]);
        var outputShape = Shape(op.Outputs[0]);

        var input = _values[op.Inputs[0]];
        var kernel = _values[op.Inputs[1]];
        var bias = _values[op.Inputs[2]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, channels) = (inputShape[1], inputShape[2], inputShape[3]);
        var outH = outputShape[1];
        var outW = outputShape[2];
        var (kH, kW) = (kernelShape[1], kernelShape[2]);       // [1, kh, kw, C]
        var padY = PadBefore(inH, outH, kH, op.StrideH, op.PaddingValid);
        var padX = PadBefore(inW, outW, kW, op.StrideW, op.PaddingValid);
        var lanes = Vector<float>.Count;

        // Uses the same estimate as Convolution but without the input-channel factor, since each
        // output value reads only its own channel.
        Rows(outH, (long)outH * outW * channels * kH * kW, OutputRow);

        void OutputRow(int y)
        {
            unsafe
            {
                fixed (float* inputPtr = input, kernelPtr = kernel, biasPtr = bias, outputPtr = output)
                {
                    for (var x = 0; x < outW; x++)
                    {
                        var outPixel = outputPtr + (y * outW + x) * channels;
                        var c = 0;

                        // Example with 32 channels and 8 lanes: four vector blocks and no scalar
                        // tail.
                        for (; c + lanes <= channels; c += lanes)          // kanalların hepsi bağımsız
                        {
                            var sums = Load(biasPtr + c);

                            for (var ky = 0; ky < kH; ky++)
                            {
                                var iy = y * op.StrideH + ky - padY;
                                if (iy < 0 || iy >= inH) continue;

                                for (var kx = 0; kx < kW; kx++)
                                {
                                    var ix = x * op.StrideW + kx - padX;
                                    if (ix < 0 || ix >= inW) continue;

                                    // The input and kernel lanes hold the same channels, so the
                                    // multiplication is element-wise with no broadcast.
                                    sums += Load(inputPtr + (iy * inW + ix) * channels + c) *
                                            Load(kernelPtr + (ky * kW + kx) * channels + c);
                                }
                            }

                            Store(sums, outPixel + c);
                        }

                        // The leftover channels when the channel count is not a multiple of the
                        // lane count.
                        for (; c < channels; c++)
                        {
                            var sum = biasPtr[c];

                            for (var ky = 0; ky < kH; ky++)
                            {
                                var iy = y * op.StrideH + ky - padY;
                                if (iy < 0 || iy >= inH) continue;

                                for (var kx = 0; kx < kW; kx++)
                                {
                                    var ix = x * op.StrideW + kx - padX;
                                    if (ix < 0 || ix >= inW) continue;

                                    sum += inputPtr[(iy * inW + ix) * channels + c] *
                                           kernelPtr[(ky * kW + kx) * channels + c];
                                }
                            }

                            outPixel[c] = sum;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// En yalın evrişim: kernel dosyadaki dizilişiyle okunur, toplam double'da tutulur.
    /// </summary>
    private void ReferenceConvolution(TfOperation op)
    {
        // Uses the same padding and bounds rules as Convolution, but reads the kernel in its file
        // order [outC, kh, kw, inC] and does not use _transposed.
        var inputShape = Shape(op.Inputs[0]);
        var kernelShape = Shape(op.Inputs[1]);
        var outputShape = Shape(op.Outputs[0]);

        var input = _values[op.Inputs[0]];
        var kernel = _values[op.Inputs[1]];
        var bias = _values[op.Inputs[2]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, inC) = (inputShape[1], inputShape[2], inputShape[3]);
        var (outH, outW, outC) = (outputShape[1], outputShape[2], outputShape[3]);
        var (kH, kW) = (kernelShape[1], kernelShape[2]);
        var padY = PadBefore(inH, outH, kH, op.StrideH, op.PaddingValid);
        var padX = PadBefore(inW, outW, kW, op.StrideW, op.PaddingValid);

        for (var y = 0; y < outH; y++)
            for (var x = 0; x < outW; x++)
                for (var c = 0; c < outC; c++)
                {
                    // Toplam double'da tutulur; çarpımlar float kalır.
                    var sum = (double)bias[c];

                    for (var ky = 0; ky < kH; ky++)
                    {
                        var iy = y * op.StrideH + ky - padY;
                        if (iy < 0 || iy >= inH) continue;
                        for (var kx = 0; kx < kW; kx++)
                        {
                            var ix = x * op.StrideW + kx - padX;
                            if (ix < 0 || ix >= inW) continue;
                            for (var i = 0; i < inC; i++)
                                sum += input[(iy * inW + ix) * inC + i] *
                                       kernel[((c * kH + ky) * kW + kx) * inC + i];
                        }
                    }

                    // The double sum is rounded to float once per output value, so the results can
                    // differ slightly in the last bits from the vectorised path, which rounds
                    // after every addition.
                    output[(y * outW + x) * outC + c] = (float)sum;
                }
    }

    /// <summary>
    /// Supports only a depth multiplier of 1, which Parse enforces, so channel c of the input feeds
    /// exactly channel c of the output.
    /// </summary>
    private void ReferenceDepthwise(TfOperation op)
    {
        var inputShape = Shape(op.Inputs[0]);
        var kernelShape = Shape(op.Inputs[1]);
        var outputShape = Shape(op.Outputs[0]);

        var input = _values[op.Inputs[0]];
        var kernel = _values[op.Inputs[1]];
        var bias = _values[op.Inputs[2]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, inC) = (inputShape[1], inputShape[2], inputShape[3]);
        var (outH, outW) = (outputShape[1], outputShape[2]);
        var (kH, kW) = (kernelShape[1], kernelShape[2]);
        var padY = PadBefore(inH, outH, kH, op.StrideH, op.PaddingValid);
        var padX = PadBefore(inW, outW, kW, op.StrideW, op.PaddingValid);

        for (var y = 0; y < outH; y++)
            for (var x = 0; x < outW; x++)
                for (var c = 0; c < inC; c++)              // depth multiplier 1
                {
                    var sum = (double)bias[c];              // bkz. ReferenceConvolution

                    for (var ky = 0; ky < kH; ky++)
                    {
                        var iy = y * op.StrideH + ky - padY;
                        if (iy < 0 || iy >= inH) continue;
                        for (var kx = 0; kx < kW; kx++)
                        {
                            var ix = x * op.StrideW + kx - padX;
                            if (ix < 0 || ix >= inW) continue;
                            sum += input[(iy * inW + ix) * inC + c] * kernel[(ky * kW + kx) * inC + c];
                        }
                    }

                    // The output has the same channel count as the input, so the same stride inC
                    // indexes both.
                    output[(y * outW + x) * inC + c] = (float)sum;
                }
    }

    private void Binary(TfOperation op, bool add)
    {
        var a = _values[op.Inputs[0]];
        var b = _values[op.Inputs[1]];
        var output = _values[op.Outputs[0]];
        // The loop runs over the output length, which Verify fixed to the shape of the larger
        // input.
        var count = _model.Tensors[op.Outputs[0]].Length;

        // Küçük olan taraf sağa alınır; boyu farklıysa çıkış boyunca tekrar tekrar okunur.
        var left = _model.Tensors[op.Inputs[0]].Length;
        var right = _model.Tensors[op.Inputs[1]].Length;
        // Add and Mul are commutative, so swapping the inputs leaves the result unchanged and
        // guarantees that a is the longer one.
        if (left < right)
        {
            (a, b) = (b, a);
            (left, right) = (right, left);
        }

        if (left == right)
        {
            for (var i = 0; i < count; i++)
                output[i] = add ? a[i] + b[i] : a[i] * b[i];
        }
        else
        {
            // Example: with a of shape [1,4,4,16] (256 values) and b of shape [1,1,1,16], the
            // period is 16. Index 37 is channel 37 % 16 = 5 of its pixel and pairs with b[5],
            // because channels are innermost.
            var period = right;
            for (var i = 0; i < count; i++)
                output[i] = add ? a[i] + b[i % period] : a[i] * b[i % period];
        }
    }

    private void Unary(TfOperation op)
    {
        var input = _values[op.Inputs[0]];
        var output = _values[op.Outputs[0]];
        var count = _model.Tensors[op.Outputs[0]].Length;

        switch (op.Op)
        {
            case TfOp.Relu:
                for (var i = 0; i < count; i++) output[i] = input[i] > 0f ? input[i] : 0f;
                break;
            case TfOp.HardSwish:
                // Computes x·clamp(x+3, 0, 6)/6, with 0.16666667 as one sixth. For x = 1 that
                // gives 1·4/6 ≈ 0.667; any x ≤ −3 gives 0, and any x ≥ 3 gives x.
                for (var i = 0; i < count; i++) output[i] = input[i] * Math.Clamp(input[i] + 3f, 0f, 6f) * 0.16666667f;
                break;
            case TfOp.Logistic:
                // The standard sigmoid. It is about 0.5 at 0 and approaches 0 or 1 for large
                // negative or positive inputs.
                for (var i = 0; i < count; i++) output[i] = 1f / (1f + MathF.Exp(-input[i]));
                break;
        }
    }

    // Kanal başına tüm uzamsal konumların ortalaması; toplam float'ta, konum sırasıyla.
    private void Mean(TfOperation op)
    {
        var inputShape = Shape(op.Inputs[0]);
        var input = _values[op.Inputs[0]];
        var output = _values[op.Outputs[0]];

        var spatial = inputShape[1] * inputShape[2];
        var channels = inputShape[3];

        // The clear is needed because the buffer survives between Run calls and the loop below
        // adds into it; without it, the previous frame's sums would carry over.
        Array.Clear(output, 0, channels);
        for (var i = 0; i < spatial; i++)
            for (var c = 0; c < channels; c++)
                output[c] += input[i * channels + c];
        for (var c = 0; c < channels; c++)
            output[c] /= spatial;
    }

    private void Resize(TfOperation op)
    {
        var inputShape = Shape(op.Inputs[0]);
        var outputShape = Shape(op.Outputs[0]);
        var input = _values[op.Inputs[0]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, channels) = (inputShape[1], inputShape[2], inputShape[3]);
        var (outH, outW) = (outputShape[1], outputShape[2]);
        // With align corners, the corner pixels map onto each other, so 8 rows to 16 gives 7/15.
        // Otherwise the scale is 8/16 = 0.5. The outH > 1 check avoids dividing by zero for a
        // single output row.
        var scaleY = op.AlignCorners && outH > 1 ? (inH - 1f) / (outH - 1) : (float)inH / outH;
        var scaleX = op.AlignCorners && outW > 1 ? (inW - 1f) / (outW - 1) : (float)inW / outW;

        // Çıkışın her satırı bağımsız: kendi yazıyor, kendinden önce çalışan tensörden okuyor.
        Rows(outH, (long)outH * outW * channels * 4, OutputRow);

        void OutputRow(int y)
        {
            // Half-pixel example with scale 0.5: y = 0 gives max(0, 0.25−0.5) = 0, and y = 1 gives
            // 0.75−0.5 = 0.25, so rows 0 and 1 blend with weight 0.25. The Math.Max keeps the
            // first row from going negative.
            var sourceY = op.HalfPixelCenters ? Math.Max(0, (y + 0.5f) * scaleY - 0.5f) : y * scaleY;
            // Source rows past the end clamp to the last row. Example: for y = 15 the source is
            // 7.25, so y0 = 7 and y1 = min(8, 7) = 7, and the weight then has no effect.
            var y0 = Math.Min((int)sourceY, inH - 1);
            var y1 = Math.Min(y0 + 1, inH - 1);
            var wy = sourceY - y0;

            for (var x = 0; x < outW; x++)
            {
                var sourceX = op.HalfPixelCenters ? Math.Max(0, (x + 0.5f) * scaleX - 0.5f) : x * scaleX;
                var x0 = Math.Min((int)sourceX, inW - 1);
                var x1 = Math.Min(x0 + 1, inW - 1);
                var wx = sourceX - x0;

                var o00 = (y0 * inW + x0) * channels;
                var o01 = (y0 * inW + x1) * channels;
                var o10 = (y1 * inW + x0) * channels;
                var o11 = (y1 * inW + x1) * channels;
                var outPixel = (y * outW + x) * channels;

                for (var c = 0; c < channels; c++)
                {
                    // Blends horizontally along the top and bottom source rows, then vertically
                    // between the two results.
                    var top = input[o00 + c] + (input[o01 + c] - input[o00 + c]) * wx;
                    var bottom = input[o10 + c] + (input[o11 + c] - input[o10 + c]) * wx;
                    output[outPixel + c] = top + (bottom - top) * wy;
                }
            }
        }
    }

    private void TransposeConvolution(TfOperation op)
    {
        var inputShape = Shape(op.Inputs[0]);
        var kernelShape = Shape(op.Inputs[1]);
        var outputShape = Shape(op.Outputs[0]);

        var input = _values[op.Inputs[0]];
        var kernel = _values[op.Inputs[1]];
        var bias = _values[op.Inputs[2]];
        var output = _values[op.Outputs[0]];

        var (inH, inW, inC) = (inputShape[1], inputShape[2], inputShape[3]);
        var (outH, outW, outC) = (outputShape[1], outputShape[2], outputShape[3]);
        var (kH, kW) = (kernelShape[1], kernelShape[2]);
        // Bkz. PadBefore: burada giriş ile çıkışın yeri değişmiş (valid'de dolgu yok)
        var padY = op.PaddingValid ? 0 : Math.Max((inH - 1) * op.StrideH + kH - outH, 0) / 2;
        var padX = op.PaddingValid ? 0 : Math.Max((inW - 1) * op.StrideW + kW - outW, 0) / 2;

        // The output is first filled with the bias because the scatter below adds with +=. Without
        // this step, the previous Run's values would be added again.
        for (var i = 0; i < outH * outW; i++)
            for (var c = 0; c < outC; c++)
                output[i * outC + c] = bias[c];

        // Her giriş pikseli, kernel üzerinden çıkıştaki komşu piksellere dağıtılır
        for (var iy = 0; iy < inH; iy++)
            for (var ix = 0; ix < inW; ix++)
            {
                // This is a view into the input buffer covering all inC channels of one pixel,
                // with no copy.
                var inPixel = input.AsSpan((iy * inW + ix) * inC, inC);

                for (var ky = 0; ky < kH; ky++)
                {
                    // Each input pixel maps to an output position stride times further along,
                    // minus the padding. Positions outside the output are dropped.
                    var oy = iy * op.StrideH + ky - padY;
                    if (oy < 0 || oy >= outH) continue;

                    for (var kx = 0; kx < kW; kx++)
                    {
                        var ox = ix * op.StrideW + kx - padX;
                        if (ox < 0 || ox >= outW) continue;

                        for (var c = 0; c < outC; c++)
                            output[(oy * outW + ox) * outC + c] += Dot(inPixel, kernel.AsSpan(((c * kH + ky) * kW + kx) * inC, inC));
                    }
                }
            }
    }

    // --- satıra ayırma: yalnız büyük işlerde paralel

    private static void Rows(int rows, long work, Action<int> body)
    {
        // Satırlar birbirinden bağımsız: her satır yalnız kendi çıkışını yazıyor,
        // kendinden önce çalışan tensörden okuyor.
        if (work < 200_000)
        {
            // Below the threshold every row runs on the calling thread, in order.
            for (var row = 0; row < rows; row++) body(row);
        }
        else
        {
            // Rows may run concurrently and in any order. Each body writes only its own output row
            // and reads tensors that no row of this operation writes.
            Parallel.For(0, rows, body);
        }
    }

    // --- vektörlü yardımcılar

    /// <summary>
    /// Nokta çarpım: vektör genişliğinde kısmi toplamlar, ardından kalan elemanlar tek tek eklenir.
    /// </summary>
    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var i = 0;
        var sum = 0f;

        // The vector loop runs only when hardware acceleration is reported and the span holds at
        // least one full vector; otherwise the scalar loop does all the work.
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
        {
            var accumulator = Vector<float>.Zero;

            for (; i <= a.Length - Vector<float>.Count; i += Vector<float>.Count)
                accumulator += new Vector<float>(a[i..]) * new Vector<float>(b[i..]);

            // The lanes are summed at the end, so the order of additions differs from a plain
            // loop, and the float result can differ in the last bits.
            sum = Vector.Sum(accumulator);
        }

        // Example with length 20 and 8 lanes: the vectors cover 0–15, and this loop adds elements
        // 16–19.
        for (; i < a.Length; i++)
            sum += a[i] * b[i];

        return sum;
    }

    /// <summary>
    /// <paramref name="target"/> += <paramref name="scale"/> * <paramref name="b"/>.
    /// </summary>
    private static void ScaleAdd(Span<float> target, float scale, ReadOnlySpan<float> b)
    {
        var i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            var scaleVector = new Vector<float>(scale);
            for (; i <= target.Length - Vector<float>.Count; i += Vector<float>.Count)
                (new Vector<float>(target[i..]) + scaleVector * new Vector<float>(b[i..]))
                    .CopyTo(target[i..]);
        }
        for (; i < target.Length; i++)
            target[i] += scale * b[i];
    }

    private static void MultiplyAdd(Span<float> target, ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var i = 0;
        if (Vector.IsHardwareAccelerated)
        {
            for (; i <= target.Length - Vector<float>.Count; i += Vector<float>.Count)
                (new Vector<float>(target[i..]) + new Vector<float>(a[i..]) * new Vector<float>(b[i..]))
                    .CopyTo(target[i..]);
        }
        for (; i < target.Length; i++)
            target[i] += a[i] * b[i];
    }
}
