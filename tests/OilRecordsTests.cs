/*
 * Tests for Edc17c69OilRecords built on a synthetic image filled with 0xFF that holds two records,
 * at 0x100 and 0x2000. Each record starts with signature bytes, carries filler and an oil field
 * whose first byte is 1, and ends with a little-endian 16-bit CRC stored at CrcOffset. Reset fills
 * each oil field with 1 and rewrites both CRCs. The tests check that such a result validates, that
 * any other difference is refused, that FindRecords reports why no usable records exist, and that
 * the checksum matches a known check value.
 */
using System.Buffers.Binary;
using System.Text;
using static DravaZa.Edc17c69OilRecords;

namespace Tests;

public class OilRecordsTests
{
    private static readonly int[] Offsets = [0x100, 0x2000];

    /// <summary>
    /// The CRC covers the record's first CrcOffset bytes and is stored right after them. It must
    /// therefore be rewritten after any edit inside the record.
    /// </summary>
    private static void WriteCrc(byte[] image, int offset) =>
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(offset + CrcOffset),
            ComputeCrc(image.AsSpan(offset, CrcOffset)));

    private static byte[] Image()
    {
        var image = new byte[EepromSize];
        Array.Fill(image, (byte)0xFF);
        foreach (int offset in Offsets)
        {
            // The byte cast wraps i * 7 to give varied content. The signature and the oil byte are
            // then laid over it before the CRC is computed.
            for (int i = 0; i < RecordSize; i++) image[offset + i] = (byte)(i * 7);
            image[offset] = 0xC2; image[offset + 1] = 0xFC; image[offset + 2] = 0x01;
            image[offset + OilFieldOffset] = 1;
            WriteCrc(image, offset);
        }
        return image;
    }

    private static byte[] Reset(byte[] original)
    {
        var result = (byte[])original.Clone();
        foreach (int offset in Offsets)
        {
            Array.Fill(result, (byte)1, offset + OilFieldOffset, OilFieldSize);
            WriteCrc(result, offset);
        }
        return result;
    }

    [Fact]
    public void ResetResultIsValid()
    {
        byte[] original = Image(), result = Reset(original);

        Assert.True(TryValidateResult(original, result, out int target, out int changed));
        // Two records give 18 target bytes. changed counts only bytes that really differ, so it
        // can be lower than the target.
        Assert.Equal(18, target);
        Assert.Equal(original.Zip(result).Count(x => x.First != x.Second), changed);
        Assert.InRange(changed, 1, 17);
    }

    [Fact]
    public void ResultWithOtherChangesIsRefused()
    {
        byte[] original = Image();
        var outside = Reset(original);
        outside[0x10]++;
        var inRecord = Reset(original);
        // A change inside a record is still refused even with a corrected CRC. An unchanged result
        // and a result one byte short are refused too, and the short one reports a target of 0.
        inRecord[0x2000 + 40]++;
        WriteCrc(inRecord, 0x2000);

        Assert.False(TryValidateResult(original, outside, out _, out _));
        Assert.False(TryValidateResult(original, inRecord, out _, out _));
        Assert.False(TryValidateResult(original, original, out _, out _));
        Assert.False(TryValidateResult(original, Reset(original)[..^1], out int target, out _));
        Assert.Equal(0, target);
    }

    [Fact]
    public void FindRecordsTellsWhatIsWrong()
    {
        Assert.Equal(RecordSearch.NoSignature, FindRecords(new byte[EepromSize], out _));

        var badCrc = Image();
        // Signatures are present but every CRC is wrong, which FindRecords reports differently
        // from having no signature at all.
        foreach (int offset in Offsets) badCrc[offset + CrcOffset]++;
        Assert.Equal(RecordSearch.NoValidRecords, FindRecords(badCrc, out _));

        var overlapping = Image();
        // A second signature 64 bytes into the first record, with both CRCs made valid, gives two
        // valid records that overlap.
        int inside = Offsets[0] + 64;
        overlapping[inside] = 0xC2; overlapping[inside + 1] = 0xFC; overlapping[inside + 2] = 0x01;
        WriteCrc(overlapping, Offsets[0]);
        WriteCrc(overlapping, inside);
        Assert.Equal(RecordSearch.OverlappingRecords, FindRecords(overlapping, out _));

        Assert.Equal(RecordSearch.Found, FindRecords(Image(), out var offsets));
        Assert.Equal(Offsets, offsets);
    }

    [Fact]
    public void CrcIsXmodem() => Assert.Equal(0x31C3, ComputeCrc(Encoding.ASCII.GetBytes("123456789")));
}
