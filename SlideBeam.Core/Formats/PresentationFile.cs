/*
 * Chooses a format from a file extension for saving. Opening reads the whole stream into memory
 * and checks the leading bytes: non-ZIP input is rejected with a message that singles out legacy
 * .ppt files, and ZIP input is routed to the ODP or PPTX reader. Save dispatches on the requested
 * format.
 */
using SlideBeam.Core.Model;

namespace SlideBeam.Core.Formats;

public enum FileFormat { Pptx, Odp }

public static class PresentationFile
{
    public static FileFormat FormatOf(string name)
    {
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        // Only .odp and .otp map to Odp; any other extension, or none, gives Pptx.
        return ext is ".odp" or ".otp" ? FileFormat.Odp : FileFormat.Pptx;
    }

    public static Presentation Open(System.IO.Stream s, string name)
    {
        using var buffer = new System.IO.MemoryStream();
        // Buffering lets the header be inspected first and the data then be read again from the
        // start.
        s.CopyTo(buffer);
        var data = buffer.ToArray();
        // Check header before entering the ZIP reader, so corrupt archives
        // do not produce xmlns declaration errors but a clear message.
        if (data.Length < 4 || data[0] != 0x50 || data[1] != 0x4B)
        {
            if (data.Length >= 8 && data[0] == 0xD0 && data[1] == 0xCF)
                throw new System.IO.InvalidDataException(
                    "Das ist eine alte PowerPoint-Datei (.ppt). Bitte in PowerPoint oder LibreOffice als .pptx speichern.");
            throw new System.IO.InvalidDataException("Die Datei ist keine PowerPoint- oder OpenDocument-Präsentation.");
        }
        // An ODF package stores its "mimetype" entry uncompressed at the front, so the entry name
        // and content appear as plain text within the first 100 bytes.
        var isOdp = System.Text.Encoding.ASCII.GetString(data, 0, System.Math.Min(data.Length, 100))
                        .Contains("mimetypeapplication/vnd.oasis.opendocument");
        using var input = new System.IO.MemoryStream(data);
        var result = isOdp ? Odp.Read(input) : PptxReader.Read(input);
        if (result.Title.Length == 0) result.Title = System.IO.Path.GetFileNameWithoutExtension(name);
        return result;
    }

    public static void Save(System.IO.Stream s, Presentation p, FileFormat format,
        System.Func<ChartElement, byte[]>? renderChart = null)
    {
        // renderChart is passed on as given and may be null.
        if (format == FileFormat.Odp) Odp.Write(s, p, renderChart);
        else PptxWriter.Write(s, p, renderChart);
    }
}
