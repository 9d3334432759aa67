/*
 * Tests for BatchFirmwareMerger that use a 32-byte all-zero original and results made by filling
 * one run of bytes with a single value. They check that changes on separate bytes combine. When
 * two labels change the same byte, the label's rank decides the winner, not the order of Add, and
 * a label comparison settles the rest. The tests also check how lost bytes are counted and
 * sampled, how effective changes per label are reported, and which inconsistent inputs Add
 * refuses.
 */
using BraneVik;

namespace Tests;

public class MergeTests
{
    private static readonly byte[] Original = new byte[32];

    /// <summary>
    /// Cloning leaves the shared Original untouched. For example, Result(0xAA, 0, 4) gives four
    /// 0xAA bytes followed by 28 zeros.
    /// </summary>
    private static byte[] Result(byte value, int from, int count)
    {
        var result = (byte[])Original.Clone();
        Array.Fill(result, value, from, count);
        return result;
    }

    [Fact]
    public void SolutionsOnSeparateBytesCombine()
    {
        var merger = new BatchFirmwareMerger(Original);
        merger.Add("EGR", Result(0xAA, 0, 4));
        merger.Add("DPF", Result(0xBB, 10, 2));

        byte[] merged = merger.GetBytes();

        Assert.Equal(Result(0xAA, 0, 4)[..10], merged[..10]);
        Assert.Equal([0xBB, 0xBB, 0], merged[10..13]);
        Assert.Equal(6, merger.ChangedBytes);
        Assert.Equal(0, merger.PriorityResolvedBytes);
    }

    /// <summary>
    /// DPF beats EGR whichever of them is added first, and SWIRL beats FULL EGR. The last two cases
    /// are decided by label with case ignored, since 'egr a' wins over 'EGR B'.
    /// </summary>
    [Theory]
    [InlineData("EGR", "DPF", "DPF")]
    [InlineData("DPF", "EGR", "DPF")]
    [InlineData("FULL EGR", "SWIRL", "SWIRL")]
    [InlineData("EGR B", "EGR A", "EGR A")]
    [InlineData("egr a", "EGR B", "egr a")]
    public void ContestedByteGoesByRankThenLabel(string first, string second, string winner)
    {
        var merger = new BatchFirmwareMerger(Original);
        merger.Add(first, Result(1, 0, 1));
        merger.Add(second, Result(2, 0, 1));

        Assert.Equal(winner == first ? 1 : 2, merger.GetBytes()[0]);
    }

    [Fact]
    public void LossesAreCountedWithSampleLines()
    {
        var merger = new BatchFirmwareMerger(Original);
        merger.Add("EGR", Result(0xAA, 0, 12));
        // Byte 10 gets the same value from both, so it is no loss.
        var dpf = Result(0xBB, 0, 10);
        dpf[10] = 0xAA;
        merger.Add("DPF", dpf);

        Assert.Equal(0xBB, merger.GetBytes()[0]);
        // Bytes 0 to 9 differ between the two results and go to DPF, which gives 10 resolved
        // bytes, all lost by EGR. Byte 11 belongs to EGR alone.
        Assert.Equal(10, merger.PriorityResolvedBytes);
        var resolution = Assert.Single(merger.PriorityResolutions);
        Assert.Equal("EGR", resolution.Label);
        Assert.Equal(10, resolution.LostBytes);
        string[] lines = resolution.SampleLines.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // Only eight of the ten lost bytes are listed. Each line gives the address as eight hex
        // digits, the losing label and value, then the winning label and value.
        Assert.Equal(8, lines.Length);
        Assert.Equal("0x00000001: EGR=AA; prevale DPF=BB", lines[1]);
        // Label lookup ignores case. EGR keeps byte 10, which it shares with DPF, and byte 11, so
        // its count is 2. DPF holds bytes 0 to 10, so its count is 11. A label never added gives
        // 0.
        Assert.Equal(2, merger.GetEffectiveChangedBytes("egr"));
        Assert.Equal(11, merger.GetEffectiveChangedBytes("DPF"));
        Assert.Equal(0, merger.GetEffectiveChangedBytes("IMMO"));
    }

    [Fact]
    public void InconsistentSolutionsAreRefused()
    {
        var merger = new BatchFirmwareMerger(Original);
        merger.Add("DPF", Result(1, 0, 1));

        // A result whose length differs from the original is refused as bad data. A second 'dpf',
        // and a 'FAP' result that touches byte 1, are refused as invalid operations.
        Assert.Throws<InvalidDataException>(() => merger.Add("EGR", new byte[31]));
        Assert.Throws<InvalidOperationException>(() => merger.Add("dpf", Result(2, 1, 1)));
        Assert.Throws<InvalidOperationException>(() => merger.Add("FAP", Result(2, 1, 1)));
        Assert.Throws<InvalidDataException>(() => merger.Add("EGR", Result(2, 1, 1), alreadyApplied: true));
        Assert.Throws<InvalidDataException>(() => merger.Add("EGR", Original));
        // EGR is still accepted after its three refused attempts. With alreadyApplied, a result
        // identical to the original is allowed, although the same call without it was refused.
        merger.Add("EGR", Original, alreadyApplied: true);
    }
}
