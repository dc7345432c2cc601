using System.IO;

// The replay's BinaryWriter: .NET's BinaryWriter already writes numbers little-endian without allocating.
public class BinaryWriterNoAlloc : BinaryWriter {
    public BinaryWriterNoAlloc(Stream output) : base(output) {
    }
}
