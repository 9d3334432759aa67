/*
 * Merges several patched copies of one firmware image into a single image, byte by byte, against
 * the untouched original. Each Add call diffs a result against the original. The first solution to
 * change a byte owns it, and when a later solution changes the same byte, the value from the label
 * with the higher Rank is kept, while every competing value is recorded per offset. ValidateMerge
 * runs lazily from GetBytes and GetEffectiveChangedBytes, and each Add resets it. It walks the
 * contested offsets to count how many bytes each solution lost and to build the
 * PriorityResolutions report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraneVik;

public sealed class BatchFirmwareMerger
{
    private readonly byte[] _original;
    private readonly List<string> _labels = new();
    private readonly List<int> _changedPerSolution = new();
    /// <summary>
    /// _combined holds the merged image, and _owners holds, per offset, the 1-based index into
    /// _labels of the solution whose byte is in _combined, with 0 meaning the byte still equals the
    /// original.
    /// </summary>
    private readonly byte[] _combined;
    private readonly byte[] _owners;
    /// <summary>
    /// Maps each contested offset to every value proposed for it, starting with the first
    /// claimer's, so ValidateMerge can tell which solutions lost.
    /// </summary>
    private readonly Dictionary<int, List<ByteClaim>> _overlaps = new();
    private int[] _effectiveChanges = Array.Empty<int>();
    private bool _validated;

    /// <summary>
    /// Counts distinct offsets changed by at least one solution, so a byte changed by two solutions
    /// counts once.
    /// </summary>
    public int ChangedBytes { get; private set; }
    public int PriorityResolvedBytes { get; private set; }
    public IReadOnlyList<BatchPriorityResolution> PriorityResolutions { get; private set; } =
        Array.Empty<BatchPriorityResolution>();

    private readonly struct ByteClaim
    {
        public readonly byte Owner;
        public readonly byte Value;
        public ByteClaim(byte owner, byte value) { Owner = owner; Value = value; }
    }

    /// <summary>
    /// DPF and FAP count as the same solution, so Add accepts only one of the two.
    /// </summary>
    private static bool IsDpf(string label) =>
        label.Trim().Equals("DPF", StringComparison.OrdinalIgnoreCase) ||
        label.Trim().Equals("FAP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives the priority for contested bytes, where the higher number wins. The label is trimmed,
    /// underscores become spaces and case is ignored, and the checks run in order so the first
    /// match decides. For example, "full_egr" becomes "FULL EGR", hits the FULL prefix and gets 15
    /// rather than the 110 for EGR, while "EGR_SWIRL" gets 110. A null or unmatched label gets 1.
    /// </summary>
    private static int Rank(string patchType)
    {
        string t = (patchType ?? "").Trim().Replace('_', ' ').ToUpperInvariant();
        if (t is "DPF" or "FAP" or "DPF OFF" or "FAP OFF") return 130;
        if (t.StartsWith("COMPLETO ", StringComparison.Ordinal) ||
            t.StartsWith("FULL ", StringComparison.Ordinal)) return 15;
        if (t.Contains("ADBLUE", StringComparison.Ordinal) || t is "SCR" or "SCR OFF") return 120;
        if (t.Contains("EGR", StringComparison.Ordinal)) return 110;
        if (t.Contains("SWIRL", StringComparison.Ordinal)) return 100;
        if (t.Contains("TVA", StringComparison.Ordinal)) return 90;
        if (t.Contains("IMMO", StringComparison.Ordinal)) return 80;
        if (t.Contains("START", StringComparison.Ordinal)) return 70;
        if (t.Contains("ESP", StringComparison.Ordinal)) return 60;
        if (t.Contains("SONDE", StringComparison.Ordinal) || t.Contains("LAMBDA", StringComparison.Ordinal)) return 50;
        if (t.Contains("POMPA", StringComparison.Ordinal)) return 40;
        if (t.Contains("TORQUE", StringComparison.Ordinal)) return 30;
        if (t.Contains("MAF", StringComparison.Ordinal)) return 20;
        if (t.Contains("STAGE", StringComparison.Ordinal)) return 10;
        return 1;
    }

    public BatchFirmwareMerger(byte[] original)
    {
        if (original is null || original.Length == 0) throw new ArgumentException("Originale vuoto.");
        // Keeps two copies: _original stays the diff baseline, while Add mutates _combined.
        _original = (byte[])original.Clone();
        _combined = (byte[])original.Clone();
        _owners = new byte[original.Length];
    }

    public void Add(string label, byte[] result, bool alreadyApplied = false)
    {
        if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("Soluzione mancante.");
        if (result is null || result.Length != _original.Length)
            throw new InvalidDataException($"{label}: dimensione diversa dall'originale.");
        // Owners are stored as bytes with 0 reserved for unowned, so at most 255 solutions fit.
        if (_labels.Count >= byte.MaxValue) throw new InvalidOperationException("Troppe soluzioni.");
        if (_labels.Contains(label, StringComparer.OrdinalIgnoreCase) ||
            (IsDpf(label) && _labels.Any(IsDpf)))
            throw new InvalidOperationException($"{label}: soluzione già presente nell'unione.");

        int changed = 0;
        for (int i = 0; i < result.Length; i++) if (result[i] != _original[i]) changed++;
        // A result flagged as already applied must equal the original, and any other result must
        // change at least one byte.
        if ((alreadyApplied && changed != 0) || (!alreadyApplied && changed == 0))
            throw new InvalidDataException($"{label}: risultato incoerente con lo stato dichiarato.");

        byte owner = (byte)(_labels.Count + 1);
        _labels.Add(label);
        _changedPerSolution.Add(changed);
        // Adding a solution discards the cached validation and its report.
        _validated = false;
        PriorityResolvedBytes = 0;
        PriorityResolutions = Array.Empty<BatchPriorityResolution>();

        for (int i = 0; i < result.Length; i++)
        {
            if (result[i] == _original[i]) continue;
            // A result that leaves a byte at its original value never claims that offset.
            if (_owners[i] == 0)
            {
                _owners[i] = owner;
                _combined[i] = result[i];
                ChangedBytes++;
                continue;
            }

            // On the first collision at an offset, the list is seeded with the current owner's
            // value, so later collisions only append.
            if (!_overlaps.TryGetValue(i, out var claims))
            {
                claims = new List<ByteClaim> { new(_owners[i], _combined[i]) };
                _overlaps.Add(i, claims);
            }
            claims.Add(new ByteClaim(owner, result[i]));
            // The higher rank takes the byte, and on equal rank the label that sorts first
            // ignoring case wins. For example, if EGR (110) already owns an offset and a Stage
            // solution (10) also changes it, EGR's value stays and the Stage claim is only
            // recorded.
            int nuovaPriorita = Rank(label), correntePriorita = Rank(_labels[_owners[i] - 1]);
            if (nuovaPriorita > correntePriorita ||
                (nuovaPriorita == correntePriorita &&
                 string.Compare(label, _labels[_owners[i] - 1], StringComparison.OrdinalIgnoreCase) < 0))
            {
                _owners[i] = owner;
                _combined[i] = result[i];
            }
        }
    }

    /// <summary>
    /// A claim loses at an offset only when its value differs from the final byte, so two solutions
    /// writing the same value both keep it. Each loss is subtracted from that solution's changed
    /// count, and at most 8 sample lines are kept per loser. Offsets are visited in ascending
    /// order, so the samples are the lowest lost offsets.
    /// </summary>
    private void ValidateMerge()
    {
        if (_validated) return;
        int resolved = 0;
        var counts = _changedPerSolution.ToArray();
        var deviated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var samples = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
        foreach (var overlap in _overlaps.OrderBy(x => x.Key))
        {
            int offset = overlap.Key;
            byte expected = _combined[offset];
            string winner = _labels[_owners[offset] - 1];
            bool deviatedByte = false;
            foreach (var claim in overlap.Value)
            {
                if (claim.Value == expected) continue;
                deviatedByte = true;
                string loser = _labels[claim.Owner - 1];
                counts[claim.Owner - 1]--;
                deviated.TryGetValue(loser, out int count);
                deviated[loser] = count + 1;
                if (!samples.TryGetValue(loser, out var sample))
                    samples.Add(loser, sample = new StringBuilder());
                if (count < 8)
                    sample.AppendLine($"0x{offset:X8}: {loser}={claim.Value:X2}; prevale {winner}={expected:X2}");
            }
            // PriorityResolvedBytes counts offsets with at least one loser, not the number of
            // losing claims.
            if (deviatedByte) resolved++;
        }
        PriorityResolvedBytes = resolved;
        PriorityResolutions = deviated.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .Select(x => new BatchPriorityResolution(x.Key, x.Value, samples[x.Key].ToString()))
            .ToList().AsReadOnly();
        _effectiveChanges = counts;
        _validated = true;
    }

    public int GetEffectiveChangedBytes(string label)
    {
        ValidateMerge();
        int index = _labels.FindIndex(x => x.Equals(label, StringComparison.OrdinalIgnoreCase));
        // An unknown label yields 0 rather than an error.
        return index >= 0 ? _effectiveChanges[index] : 0;
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the merged image.
    /// </summary>
    public byte[] GetBytes() { ValidateMerge(); return (byte[])_combined.Clone(); }
}

/// <summary>
/// One solution that lost contested bytes: how many, and up to 8 sample lines.
/// </summary>
public sealed record BatchPriorityResolution(string Label, int LostBytes, string SampleLines);
