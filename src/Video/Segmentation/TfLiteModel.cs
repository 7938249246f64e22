/*
 * Reads a TensorFlow Lite FlatBuffers file by numeric field indices, without a schema. Parse walks
 * the root table to the operator codes, the buffers and the first subgraph. From the subgraph it
 * builds tensors, decoding constant data from the buffers, and then operations. The builder for
 * each operation kind reads its options and throws NotSupportedException for any setting the
 * executor cannot honour. Dequantize produces no operation; its output tensor takes the input's
 * constant array. Every other helper turns byte positions into values: Field finds a table field,
 * Ref follows an offset, and Length, Element, String, Ints and BufferBytes read vectors.
 */
using System.Buffers.Binary;

namespace RemoteDesktop.Core.Video.Segmentation;

/// <summary>
/// Uzunluk ön ekli (little-endian) FlatBuffers seri tabanı (= tüm .tflite). Tablo ile alan okumaz, alan adıyla değil sıra dizinleriyle çözer— böylece şema dosyasına ihtiyaç kalmaz. Yalnız önceden eğitilmiş yüz ayrıştırma modelimizin kullandığı işlem kümesini tanır; dışındaki her işlem için açık bir hata fırlatır.
/// </summary>
sealed class TfLiteModel
{
    const int OpAdd = 0;
    const int OpConv2D = 3;
    const int OpDepthwise = 4;
    const int OpDequantize = 6;
    const int OpLogistic = 14;
    const int OpMul = 18;
    const int OpRelu = 19;
    const int OpResizeBilinear = 23;
    const int OpCustom = 32;
    const int OpMean = 40;
    const int OpHardSwish = 117;
    /// <summary>
    /// Tensor type codes as stored in the file. Only these three can carry constant data; any other
    /// type that has data is rejected.
    /// </summary>
    const int TypeFloat32 = 0, TypeFloat16 = 1, TypeInt32 = 2;

    /// <summary>
    /// The whole file. BufferBytes returns spans into it rather than copies.
    /// </summary>
    readonly byte[] _data;
    public int Input { get; private set; }
    public int Output { get; private set; }
    public List<TfTensor> Tensors { get; } = [];
    public List<TfOperation> Operations { get; } = [];

    TfLiteModel(byte[] data) => _data = data;

    public static TfLiteModel Load(byte[] data)
    {
        var model = new TfLiteModel(data);
        model.Parse();
        return model;
    }

    void Parse()
    {
        // The first four bytes of the file hold an offset from position 0 to the root table.
        int root = Ref(0);
        int opcodeVector = Ref(Field(root, 1));
        var opcodes = new List<(int Code, string Custom)>();
        for (int k = 0; k < Length(opcodeVector); k++)
        {
            int opcode = Element(opcodeVector, k);
            int deprecatedCodeField = Field(opcode, 0);
            // An operator code has two code fields: a single byte in field 0 and an int32 in field
            // 3. Taking the larger one resolves the code when only one of them is filled in.
            int deprecatedCode = deprecatedCodeField > 0 ? _data[deprecatedCodeField] : 0;
            int builtinCodeField = Field(opcode, 3);
            int builtinCode = builtinCodeField > 0 ? I32(builtinCodeField) : 0;
            opcodes.Add((Math.Max(deprecatedCode, builtinCode), String(Field(opcode, 1))));
        }

        int buffers = Ref(Field(root, 4));
        // Only the first subgraph is read; any others are ignored.
        int subgraph = Element(Ref(Field(root, 2)), 0);
        int tensorVector = Ref(Field(subgraph, 0));
        for (int k = 0; k < Length(tensorVector); k++)
        {
            int entry = Element(tensorVector, k);
            // Tensor fields: 0 is the shape, 1 the type byte, 2 the buffer index and 3 the name.
            // An absent type defaults to 0 (float32), and an absent buffer index defaults to
            // buffer 0.
            var tensor = new TfTensor { Name = String(Field(entry, 3)), Shape = Ints(Field(entry, 0)) };
            int typeField = Field(entry, 1);
            int type = typeField > 0 ? _data[typeField] : 0;
            int bufferField = Field(entry, 2);
            int bufferIndex = bufferField > 0 ? I32(bufferField) : 0;
            var payload = BufferBytes(Element(buffers, bufferIndex));
            // An empty payload leaves Constant null, so SegmentationModel allocates a working
            // buffer for the tensor instead.
            if (payload.Length > 0)
            {
                switch (type)
                {
                    case TypeFloat16:
                        float[] floats = new float[payload.Length / 2];
                        // Each half-precision value takes two little-endian bytes and is widened
                        // to float, so the constant holds half as many floats as the payload has
                        // bytes.
                        for (int i = 0; i < floats.Length; i++) floats[i] = (float)BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(payload[(i * 2)..]));
                        tensor.Constant = floats;
                        break;
                    case TypeFloat32:
                        float[] singles = new float[payload.Length / 4];
                        for (int i = 0; i < singles.Length; i++) singles[i] = BinaryPrimitives.ReadSingleLittleEndian(payload[(i * 4)..]);
                        tensor.Constant = singles;
                        break;
                    case TypeInt32:
                        int[] integers = new int[payload.Length / 4];
                        for (int i = 0; i < integers.Length; i++) integers[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[(i * 4)..]);
                        tensor.IntConstant = integers;
                        break;
                    default: throw new NotSupportedException($"Tensor turu {type} desteklenmiyor ({tensor.Name}).");
                }
            }
            Tensors.Add(tensor);
        }

        int[] subgraphInputs = Ints(Field(subgraph, 1));
        int[] subgraphOutputs = Ints(Field(subgraph, 2));
        // SegmentationModel copies one image in and one mask out, so any other count of graph
        // inputs or outputs is rejected here.
        if (subgraphInputs.Length != 1 || subgraphOutputs.Length != 1) throw new NotSupportedException("Tek giris ve tek cikis bekleniyor.");
        Input = subgraphInputs[0];
        Output = subgraphOutputs[0];

        int operationVector = Ref(Field(subgraph, 3));
        for (int k = 0; k < Length(operationVector); k++)
        {
            int entry = Element(operationVector, k);
            int opcodeField = Field(entry, 0);
            // Operator fields: 0 is the opcode index, 1 the inputs, 2 the outputs and 4 the
            // builtin options table, which is 0 when absent.
            int opcodeIndex = opcodeField > 0 ? I32(opcodeField) : 0;
            (int builtin, string custom) = opcodes[opcodeIndex];
            int[] inputs = Ints(Field(entry, 1));
            int[] outputs = Ints(Field(entry, 2));
            int optionsField = Field(entry, 4);
            int options = optionsField > 0 ? Ref(optionsField) : 0;
            if (builtin == OpDequantize)
            {
                // Sharing the array means later operations read the input constant's values
                // through the output tensor index. The output keeps its own declared shape.
                Tensors[outputs[0]].Constant = Tensors[inputs[0]].Constant; // Ayrı ayrıştırma 16 bit kayan nokta kullanır; kantize edilmiş tensörleri tanımıyoruz
                continue;
            }
            Operations.Add(builtin switch
            {
                OpConv2D => Convolution(TfOp.Conv2D, inputs, outputs, options, 3),
                OpDepthwise => Convolution(TfOp.DepthwiseConv2D, inputs, outputs, options, 4),
                OpAdd => Plain(TfOp.Add, inputs, outputs, options, 0),
                OpMul => Plain(TfOp.Mul, inputs, outputs, options, 0),
                OpRelu => Plain(TfOp.Relu, inputs, outputs, 0, -1),
                OpHardSwish => Plain(TfOp.HardSwish, inputs, outputs, 0, -1),
                OpLogistic => Plain(TfOp.Logistic, inputs, outputs, 0, -1),
                OpMean => Mean(inputs, outputs, options),
                OpResizeBilinear => new TfOperation { Op = TfOp.ResizeBilinear, Inputs = inputs, Outputs = outputs, AlignCorners = options != 0 && Field(options, 2) > 0 && _data[Field(options, 2)] != 0, HalfPixelCenters = options != 0 && Field(options, 3) > 0 && _data[Field(options, 3)] != 0 },
                OpCustom when custom == "Convolution2DTransposeBias" => TransposeConvolution(inputs, outputs, entry),
                _ => throw new NotSupportedException($"Islem desteklenmiyor: {(builtin == OpCustom ? custom : (object)builtin)}."),
            });
        }
    }

    TfOperation Convolution(TfOp kind, int[] inputs, int[] outputs, int options, int activationField)
    {
        RequireNoActivation(options, activationField);
        // Dilation fields sit at 4 and 5 for Conv2D and at 5 and 6 for depthwise. An absent field
        // or the value 1 passes.
        foreach (int field in kind == TfOp.Conv2D ? new[] { 4, 5 } : new[] { 5, 6 }) // genisletme (1 degil ise hata)
            if (options != 0 && Field(options, field) is int f && f > 0 && I32(f) != 1) throw new NotSupportedException("Genisletilmis (dilated) evrisim desteklenmiyor.");
        // For depthwise convolution, field 3 is the depth multiplier. The executor pairs each
        // input channel with exactly one output channel, so only 1 is accepted.
        if (kind == TfOp.DepthwiseConv2D && options != 0 && Field(options, 3) is int m && m > 0 && I32(m) != 1) throw new NotSupportedException("Derinlik carpani 1 olmali.");
        return new TfOperation
        {
            Op = kind, Inputs = inputs, Outputs = outputs,
            PaddingValid = options != 0 && Field(options, 0) is int p && p > 0 && _data[p] == 1,
            StrideW = options != 0 && Field(options, 1) is int w && w > 0 ? I32(w) : 1,
            StrideH = options != 0 && Field(options, 2) is int h && h > 0 ? I32(h) : 1,
        };
    }

    TfOperation Plain(TfOp kind, int[] inputs, int[] outputs, int options, int activationField)
    {
        // A negative field index means the operation has no fused activation to check.
        if (activationField >= 0) RequireNoActivation(options, activationField);
        return new TfOperation { Op = kind, Inputs = inputs, Outputs = outputs };
    }

    TfOperation Mean(int[] inputs, int[] outputs, int options)
    {
        int[] axes = Tensors[inputs[1]].IntConstant ?? [];
        bool keepDims = options != 0 && Field(options, 0) is int k && k > 0 && _data[k] != 0;
        // Only a mean over axes 1 and 2 with keep_dims is accepted, which is the case
        // SegmentationModel.Mean computes with its 1x1 output.
        if (!keepDims || axes.Length != 2 || axes.Min() != 1 || axes.Max() != 2) throw new NotSupportedException("MEAN yalnizca yukseklik ve genislik uzerinde, boyut korunarak destekleniyor.");
        return new TfOperation { Op = TfOp.Mean, Inputs = inputs, Outputs = outputs };
    }

    TfOperation TransposeConvolution(int[] inputs, int[] outputs, int op)
    {
        // Field 5 of the operator table holds the custom options bytes.
        int options = Field(op, 5);
        if (options == 0) throw new NotSupportedException("Ters evrisim secenekleri yok.");
        int tuple = Ref(options);
        if (Length(tuple) < 12) throw new NotSupportedException("Ters evrisim secenekleri kisa.");
        // The option bytes are read as three little-endian int32 values after the length prefix:
        // padding, stride width and stride height.
        int padding = I32(tuple + 4), strideW = I32(tuple + 8), strideH = I32(tuple + 12);
        if (padding is not (1 or 2)) throw new NotSupportedException("Ters evrisim dolgusu bilinmiyor.");
        // A padding value of 2 maps to valid and 1 to same-style padding.
        return new TfOperation { Op = TfOp.TransposeConvBias, Inputs = inputs, Outputs = outputs, PaddingValid = padding == 2, StrideW = strideW, StrideH = strideH };
    }

    void RequireNoActivation(int options, int field)
    {
        // A fused activation byte that is present and non-zero is rejected, because the kernels
        // never apply one after the bias.
        if (options != 0 && Field(options, field) is int activation && activation > 0 && _data[activation] != 0) throw new NotSupportedException("Birlesik aktivasyon desteklenmiyor.");
    }

    int I32(int position) => BinaryPrimitives.ReadInt32LittleEndian(_data.AsSpan(position));
    /// <summary>
    /// FlatBuffers offsets are relative to the position where they are stored.
    /// </summary>
    int Ref(int position) => position + I32(position);

    int Field(int table, int index)
    {
        // The first int32 of a table is a signed offset back to its vtable. The vtable starts with
        // its own byte size, followed by one ushort per field after a four-byte header.
        int vtable = table - I32(table);
        ushort size = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(vtable));
        int slot = 4 + index * 2;
        // Example: index 3 needs slot 10, so a vtable of 10 bytes or fewer means the field is
        // absent. Both that case and a zero entry return 0, which callers treat as absent.
        if (slot >= size) return 0;
        ushort offset = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan(vtable + slot));
        return offset == 0 ? 0 : table + offset;
    }

    /// <summary>
    /// Position 0 stands for an absent vector and gives a length of 0.
    /// </summary>
    int Length(int vector) => vector == 0 ? 0 : I32(vector);
    /// <summary>
    /// Vector elements are offsets to tables, each stored in four bytes after the length prefix.
    /// </summary>
    int Element(int vector, int index) => Ref(vector + 4 + index * 4);

    string String(int field)
    {
        if (field == 0) return string.Empty;
        int position = Ref(field);
        // The string is UTF-8, preceded by its byte length.
        return System.Text.Encoding.UTF8.GetString(_data, position + 4, I32(position));
    }

    int[] Ints(int field)
    {
        if (field == 0) return [];
        int position = Ref(field);
        int[] values = new int[Length(position)];
        for (int i = 0; i < values.Length; i++) values[i] = I32(position + 4 + i * 4);
        return values;
    }

    ReadOnlySpan<byte> BufferBytes(int buffer)
    {
        int dataField = Field(buffer, 0);
        if (dataField == 0) return [];
        int position = Ref(dataField);
        // A buffer without a data field gives an empty span, which Parse treats as having no
        // constant.
        return _data.AsSpan(position + 4, Length(position));
    }
}
