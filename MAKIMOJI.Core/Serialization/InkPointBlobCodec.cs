/*
 * Converts a list of ink samples to a byte array and back in the MKP1 layout. The layout is an
 * 8-byte header of four magic bytes and a little-endian point count, then one 16-byte record per
 * point holding X, Y and pressure as floats and a uint time. Encode normalises what it can by
 * clamping pressure into 0..1 and making time non-decreasing. Decode rejects out-of-range values
 * instead of repairing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MAKIMOJI.Core.Models;

namespace MAKIMOJI.Core.Serialization;

/// <summary>Encodes raw ink samples to and from the little-endian MKP1 blob format.</summary>
public static class InkPointBlobCodec
{
    private const int HeaderSize = 8;
    private const int RecordSize = 16;
    /// <summary>
    /// Raw coordinates may lie up to 100 units outside the 1000-unit canvas on each side.
    /// </summary>
    private const float MinimumRawCoordinate = -100f;
    private const float MaximumRawCoordinate = 1100f;

    public static byte[] Encode(IReadOnlyList<InkPoint> points)
    {
        if (points == null)
        {
            throw new ArgumentNullException(nameof(points));
        }
        if (points.Count == 0)
        {
            throw new ArgumentException("A stroke must contain at least one point.", nameof(points));
        }
        if (points.Count > ProjectFormat.MaximumPointsPerBlob)
        {
            throw new ArgumentOutOfRangeException(nameof(points),
                "An MKP1 blob exceeds the maximum point count.");
        }
        // Size is 8 bytes plus 16 per point, so 3 points take 56 bytes; with at most 100000 points
        // the checked result is at most 1,600,008.
        int byteLength = checked(HeaderSize + points.Count * RecordSize);
        byte[] blob = new byte[byteLength];
        blob[0] = (byte)'M';
        blob[1] = (byte)'K';
        blob[2] = (byte)'P';
        blob[3] = 0x31;
        WriteUInt32(blob, 4, (uint)points.Count);

        uint timestamp = 0;
        for (int index = 0; index < points.Count; index++)
        {
            InkPoint point = points[index];
            ValidateCoordinate(point.X, nameof(point.X));
            ValidateCoordinate(point.Y, nameof(point.Y));
            // Non-finite pressure throws, while finite values outside 0..1 are clamped, so 1.3 is
            // stored as 1.0.
            if (float.IsNaN(point.Pressure) || float.IsInfinity(point.Pressure))
            {
                throw new ArgumentOutOfRangeException(nameof(point.Pressure),
                    "Pressure must be finite.");
            }
            float clamped = ClampPressure(point.Pressure);
            // A time that goes backwards is raised to the previous stored time, keeping the stream
            // non-decreasing for Decode: inputs 10, 5, 12 are written as 10, 10, 12.
            uint persistedTime = Math.Max(timestamp, point.TimeMs);
            int offset = HeaderSize + index * RecordSize;
            WriteSingle(blob, offset, point.X);
            WriteSingle(blob, offset + 4, point.Y);
            WriteSingle(blob, offset + 8, clamped);
            WriteUInt32(blob, offset + 12, persistedTime);
            timestamp = persistedTime;
        }
        return blob;
    }

    public static IReadOnlyList<InkPoint> Decode(byte[] blob)
    {
        if (blob == null)
        {
            throw new ArgumentNullException(nameof(blob));
        }
        if (blob.Length < HeaderSize || blob[0] != (byte)'M' || blob[1] != (byte)'K'
            || blob[2] != (byte)'P' || blob[3] != 0x31)
        {
            throw new InvalidDataException("The stroke blob does not use the MKP1 format.");
        }
        uint pointCount = ReadUInt32(blob, 4);
        // The count is checked against the limit before the length math, so the int casts below
        // cannot go negative.
        if (pointCount == 0 || pointCount > ProjectFormat.MaximumPointsPerBlob)
        {
            throw new InvalidDataException("The MKP1 point count is invalid.");
        }
        int expectedLength;
        try { expectedLength = checked(HeaderSize + (int)pointCount * RecordSize); }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("The MKP1 blob is too large.", exception);
        }
        // The length must match exactly, so both trailing and missing bytes fail.
        if (blob.Length != expectedLength)
        {
            throw new InvalidDataException("The MKP1 blob length does not match its point count.");
        }

        var points = new List<InkPoint>((int)pointCount);
        uint timestamp = 0;
        for (int index = 0; index < (int)pointCount; index++)
        {
            int offset = HeaderSize + index * RecordSize;
            float x = ReadSingle(blob, offset);
            float y = ReadSingle(blob, offset + 4);
            float pressure = ReadSingle(blob, offset + 8);
            uint time = ReadUInt32(blob, offset + 12);

            // An out-of-range coordinate surfaces here as ArgumentOutOfRangeException, not
            // InvalidDataException.
            ValidateCoordinate(x, nameof(x));
            ValidateCoordinate(y, nameof(y));
            if (float.IsNaN(pressure) || float.IsInfinity(pressure) || pressure < 0f || pressure > 1f)
            {
                throw new InvalidDataException("The MKP1 pressure value is outside 0..1.");
            }
            // Equal times are allowed; only a decrease fails.
            if (index > 0 && time < timestamp)
            {
                throw new InvalidDataException("The MKP1 timestamps are not monotonic.");
            }
            points.Add(new InkPoint(x, y, pressure, time));
            timestamp = time;
        }
        return points;
    }

    private static float ClampPressure(float pressure) => Math.Max(0f, Math.Min(1f, pressure));

    private static void ValidateCoordinate(float coordinate, string parameterName)
    {
        if (float.IsNaN(coordinate) || float.IsInfinity(coordinate)
            || coordinate < MinimumRawCoordinate || coordinate > MaximumRawCoordinate)
        {
            throw new ArgumentOutOfRangeException(parameterName,
                "Raw coordinates must be finite and within -100..1100.");
        }
    }

    private static void WriteSingle(byte[] buffer, int offset, float value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        // BitConverter uses machine byte order, so the bytes are reversed on big-endian hosts to
        // keep the blob little-endian.
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }
        Buffer.BlockCopy(bytes, 0, buffer, offset, 4);
    }

    private static float ReadSingle(byte[] buffer, int offset)
    {
        byte[] bytes = new byte[4];
        Buffer.BlockCopy(buffer, offset, bytes, 0, 4);
        if (!BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }
        return BitConverter.ToSingle(bytes, 0);
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        // The shifts write the low byte first regardless of host order, so 3 becomes 03 00 00 00.
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    /// <summary>
    /// The top byte shifted by 24 may give a negative int, and the uint cast restores the bit
    /// pattern.
    /// </summary>
    private static uint ReadUInt32(byte[] buffer, int offset)
        => (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16)
            | (buffer[offset + 3] << 24));
}
