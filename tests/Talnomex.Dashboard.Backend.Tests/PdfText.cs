using System.Diagnostics;

namespace Talnomex.Dashboard.Backend.Tests;

/// <summary>The text of a PDF, read with pdftotext (Debian's poppler-utils), as a reader shows it.</summary>
public static class PdfText
{
    public static string Extract(byte[] pdf)
    {
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, Math.Min(4, pdf.Length)));
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, pdf);
        try
        {
            using var process = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{path}\" -")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return text;
        }
        finally
        {
            File.Delete(path);
        }
    }
}
