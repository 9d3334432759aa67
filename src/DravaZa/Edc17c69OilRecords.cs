/*
 * Locates engine-oil records in an EDC17C69 EEPROM image and checks that a modified image differs
 * from the original only in each record's reset oil field and recomputed checksum. FindRecords
 * scans for the three-byte record signature. It keeps a match only when a full 128-byte record
 * fits there and the CRC16 over its first 126 bytes equals the little-endian value stored at byte
 * 126. TryValidateResult runs that search on both images, requires identical record positions, and
 * then compares every byte range outside the oil fields and CRCs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace DravaZa;

/// <summary>EDC17C69-only reset of the engine-oil field.</summary>
internal static class Edc17c69OilRecords
{
    internal const string EcuModel = "EDC17C69";
    internal const string RequestModel = "EDC17C69_RESET_OLIO";
    internal const string Mode = "RESET OLIO";
    internal const string Verification = "OilRecordsCrc16";
    /// <summary>
    /// The image must be exactly 0x40000 (262,144) bytes. Each record is 128 bytes, with the 7-byte
    /// oil field at byte 4 and a 2-byte CRC at byte 126, so 9 bytes per record may change.
    /// </summary>
    internal const int EepromSize = 0x40000;
    internal const int RecordSize = 128;
    internal const int OilFieldOffset = 4;
    internal const int OilFieldSize = 7;
    internal const int CrcOffset = 126;
    internal const int TargetBytesPerRecord = OilFieldSize + 2;

    internal enum RecordSearch
    {
        Found,
        NoSignature,
        NoValidRecords,
        OverlappingRecords
    }

    private static readonly byte[] OilRecordId = [0xC2, 0xFC, 0x01];
    private static readonly byte[] ResetOilField = [1, 1, 1, 1, 1, 1, 1];
    internal static ReadOnlySpan<byte> ReferenceOilField => ResetOilField;

    internal static RecordSearch FindRecords(ReadOnlySpan<byte> eeprom, out List<int> offsets)
    {
        offsets = [];
        bool signaturePresent = false;
        int searchOffset = 0, lastRecordEnd = 0;
        // Searching resumes one byte after each match, so a signature inside a rejected candidate
        // is still tried.
        while (searchOffset < eeprom.Length)
        {
            int relative = eeprom.Slice(searchOffset).IndexOf(OilRecordId);
            if (relative < 0) break;
            int offset = searchOffset + relative;
            searchOffset = offset + 1;
            signaturePresent = true;
            // Matches too close to the end or with a bad CRC are skipped, but they still prove the
            // signature exists.
            if (offset > eeprom.Length - RecordSize ||
                !HasValidCrc(eeprom.Slice(offset, RecordSize))) continue;
            // A valid record that starts inside the previous valid one aborts the whole search.
            if (offset < lastRecordEnd) return RecordSearch.OverlappingRecords;
            offsets.Add(offset);
            lastRecordEnd = offset + RecordSize;
        }
        if (offsets.Count > 0) return RecordSearch.Found;
        // NoValidRecords means the signature appeared but no match passed the CRC check.
        return signaturePresent ? RecordSearch.NoValidRecords : RecordSearch.NoSignature;
    }

    private static bool HasValidCrc(ReadOnlySpan<byte> record) =>
        ComputeCrc(record[..CrcOffset]) == BinaryPrimitives.ReadUInt16LittleEndian(record[CrcOffset..]);

    internal static bool TryValidateResult(
        ReadOnlySpan<byte> original,
        ReadOnlySpan<byte> result,
        out int targetBytes,
        out int changedBytes)
    {
        targetBytes = changedBytes = 0;
        if (original.Length != EepromSize || result.Length != EepromSize) return false;
        if (FindRecords(original, out List<int> originalOffsets) != RecordSearch.Found) return false;
        // Record positions must match, and because FindRecords requires a valid CRC, the result's
        // checksums must already be recomputed.
        if (FindRecords(result, out List<int> resultOffsets) != RecordSearch.Found ||
            !originalOffsets.SequenceEqual(resultOffsets)) return false;
        // protectedStart marks the end of the last checked record, so the gap since then and the
        // record header up to the oil field are compared in one step.
        int changed = 0, protectedStart = 0;
        foreach (int offset in originalOffsets)
        {
            int oilStart = offset + OilFieldOffset;
            int oilEnd = oilStart + OilFieldSize;
            int crcStart = offset + CrcOffset;
            int recordEnd = offset + RecordSize;
            if (!result[oilStart..oilEnd].SequenceEqual(ReferenceOilField)) return false;
            // For example, with records at 0x100 and 0x200, the result must match the original
            // over 0x0–0x103, 0x10B–0x17D, 0x180–0x203, 0x20B–0x27D and from 0x280 to the end.
            // That leaves only the oil fields and the CRC words at 0x17E and 0x27E free to change.
            if (!original[protectedStart..oilStart].SequenceEqual(result[protectedStart..oilStart])) return false;
            if (!original[oilEnd..crcStart].SequenceEqual(result[oilEnd..crcStart])) return false;
            for (int i = offset; i < recordEnd; i++) if (original[i] != result[i]) changed++;
            protectedStart = recordEnd;
        }
        if (!original[protectedStart..].SequenceEqual(result[protectedStart..])) return false;
        // targetBytes is the most that may change, 9 per record or 18 for two records.
        // changedBytes can be lower when some of those bytes already held their final value.
        targetBytes = originalOffsets.Count * TargetBytesPerRecord;
        changedBytes = changed;
        return true;
    }

    /// <summary>
    /// Computes an MSB-first CRC16 with polynomial 0x1021, initial value 0 and no final XOR,
    /// masking the int to 16 bits after each shift.
    /// </summary>
    internal static ushort ComputeCrc(ReadOnlySpan<byte> data)
    {
        int crc = 0;
        foreach (byte value in data)
        {
            crc ^= value << 8;
            for (int bit = 0; bit < 8; bit++)
            {
                bool high = (crc & 0x8000) != 0;
                crc = (crc << 1) & 0xffff;
                if (high) crc ^= 0x1021;
            }
        }
        return (ushort)crc;
    }
}
