/*
 * Checks the binary point codec: a round trip keeps the points, encoding clamps pressure and
 * times, and decoding refuses a changed header, trailing bytes and out-of-range values.
 */
using System;
using System.IO;
using MAKIMOJI.Core.Models;
using MAKIMOJI.Core.Serialization;
using Xunit;

namespace MAKIMOJI.Tests;

public class InkPointBlobCodecTests
{
    [Fact]
    public void RoundTripKeepsThePoints()
    {
        var points = new[] { new InkPoint(-100f, 12.5f, 0.25f, 3), new InkPoint(1100f, 999f, 1f, 40) };
        var decoded = InkPointBlobCodec.Decode(InkPointBlobCodec.Encode(points));
        Assert.Equal(points, decoded);
    }

    [Fact]
    public void EncodeClampsPressureAndForcesTimesNonDecreasing()
    {
        // Pressures 1.5 and -0.5 clamp to 1 and 0, and time 5 after 10 is raised to 10.
        var points = new[] { new InkPoint(1, 1, 1.5f, 10), new InkPoint(2, 2, -0.5f, 5), new InkPoint(3, 3, 0.5f, 12) };
        var decoded = InkPointBlobCodec.Decode(InkPointBlobCodec.Encode(points));
        Assert.Equal(new[] { 1f, 0f, 0.5f }, new[] { decoded[0].Pressure, decoded[1].Pressure, decoded[2].Pressure });
        Assert.Equal(new uint[] { 10, 10, 12 }, new[] { decoded[0].TimeMs, decoded[1].TimeMs, decoded[2].TimeMs });
    }

    [Fact]
    public void DecodeRejectsBadBlobs()
    {
        byte[] blob = InkPointBlobCodec.Encode(new[] { new InkPoint(5, 5, 1, 0) });
        byte[] badMagic = (byte[])blob.Clone();
        badMagic[3] = (byte)'2';
        Assert.Throws<InvalidDataException>(() => InkPointBlobCodec.Decode(badMagic));

        // One extra byte is refused, so a blob must end exactly where its points end.
        byte[] tooLong = new byte[blob.Length + 1];
        Array.Copy(blob, tooLong, blob.Length);
        Assert.Throws<InvalidDataException>(() => InkPointBlobCodec.Decode(tooLong));

        byte[] outside = (byte[])blob.Clone();
        // Writes 1100.5 into the four bytes at offset 8 of the one-point blob. The decoder refuses
        // it as out of range, while the round trip accepts -100 and 1100.
        Array.Copy(BitConverter.GetBytes(1100.5f), 0, outside, 8, 4);
        Assert.Throws<ArgumentOutOfRangeException>(() => InkPointBlobCodec.Decode(outside));
    }
}
