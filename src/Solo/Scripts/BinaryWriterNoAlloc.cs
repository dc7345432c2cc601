using System;
using System.Buffers.Binary;
using System.IO;

// A BinaryWriter that writes numbers through one reused buffer (little-endian, like BinaryReader reads them).
public class BinaryWriterNoAlloc : BinaryWriter {
    private readonly byte[] scratch = new byte[8];

    public BinaryWriterNoAlloc(Stream output) : base(output) {
    }

    public override void Write(float value) {
        BinaryPrimitives.WriteSingleLittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 4);
    }

    public override void Write(short value) {
        BinaryPrimitives.WriteInt16LittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 2);
    }

    public override void Write(ushort value) {
        BinaryPrimitives.WriteUInt16LittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 2);
    }

    public override void Write(int value) {
        BinaryPrimitives.WriteInt32LittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 4);
    }

    public override void Write(uint value) {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 4);
    }

    public override void Write(long value) {
        BinaryPrimitives.WriteInt64LittleEndian(scratch, value);
        OutStream.Write(scratch, 0, 8);
    }
}
