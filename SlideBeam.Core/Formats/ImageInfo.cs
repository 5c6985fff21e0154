namespace SlideBeam.Core.Formats;

/// <summary>
/// Pixel-size extraction from raw image bytes (PNG, GIF, BMP, JPEG).
/// Returns null when the format isn't recognized.
/// </summary>
public static class ImageInfo
{
    public static (int W, int H)? Size(byte[] d)
    {
        // Truncated data makes the reads throw, and that is reported as null.
        try
        {
            // PNG: width/height at bytes 16..23, big-endian.
            if (d.Length > 24 && d[0] == 0x89 && d[1] == 0x50)
                return (BE(d, 16), BE(d, 20));
            // GIF: little-endian shorts at 6/8.
            if (d.Length > 10 && d[0] == (byte)'G' && d[1] == (byte)'I')
                return (d[6] | d[7] << 8, d[8] | d[9] << 8);
            // BMP: int32 LE at 18/22 (height can be negative).
            if (d.Length > 26 && d[0] == (byte)'B' && d[1] == (byte)'M')
                return (BitConverter.ToInt32(d, 18), Math.Abs(BitConverter.ToInt32(d, 22)));
            // JPEG: scan for an SOF0..SOF3/C0..CF marker.
            if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                // Keeps reads up to i+8 inside the array.
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    // Big-endian, and it counts its own two bytes, so the next marker is at
                    // i+2+segLen.
                    int segLen = d[i + 2] << 8 | d[i + 3];
                    // SOF0..SOF3, SOF5..SOF7, SOF9..SOFb, SOFd..SOFf (skip DHT/JPG/DAC)
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                        return (d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
                    i += 2 + segLen;
                }
            }
        }
        catch (IndexOutOfRangeException) { }
        catch (ArgumentException) { }
        return null;
    }

    private static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
}
