// Stand-in for the OpenHtmlToPdf package, which no registry here serves. It holds only the members
// that InvoicesViewModel.PdfConvert calls and hands the HTML to the wkhtmltopdf program (Debian
// package wkhtmltopdf), which renders it headless and returns the PDF's bytes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace OpenHtmlToPdf
{
    public static class Pdf
    {
        public static PdfDocument From(string html) => new PdfDocument(html);
    }

    /// <summary>
    /// Only A4 exists in this stub, while the OpenHtmlToPdf library's PaperSize offers further
    /// sizes.
    /// </summary>
    public sealed class PaperSize
    {
        public static readonly PaperSize A4 = new PaperSize("A4");

        public string Name { get; }

        private PaperSize(string name) => Name = name;
    }

    public readonly struct Length
    {
        public double Value { get; }
        public string Unit { get; }

        public Length(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture) + Unit;
    }

    public static class LengthExtensions
    {
        public static Length Centimeters(this double value) => new Length(value, "cm");
    }

    public sealed class PdfDocument
    {
        private readonly string _html;
        private PaperSize _paperSize = PaperSize.A4;
        private string _title;
        private bool _outline = true;
        private Length? _margins;
        private string _orientation = "Portrait";
        private bool _compressed;

        internal PdfDocument(string html) => _html = html;

        public PdfDocument OfSize(PaperSize paperSize) { _paperSize = paperSize; return this; }
        public PdfDocument WithTitle(string title) { _title = title; return this; }
        public PdfDocument WithoutOutline() { _outline = false; return this; }
        public PdfDocument WithMargins(Length margins) { _margins = margins; return this; }
        public PdfDocument Portrait() { _orientation = "Portrait"; return this; }
        public PdfDocument Comressed() { _compressed = true; return this; }

        /// <summary>
        /// Runs wkhtmltopdf with the HTML on its standard input and returns what it writes to its
        /// standard output. A failed run throws with wkhtmltopdf's error text.
        /// </summary>
        public byte[] Content()
        {
            var arguments = new List<string> { "--quiet", "--encoding", "utf-8", "--page-size", _paperSize.Name, "--orientation", _orientation };
            if (_title != null) arguments.AddRange(new[] { "--title", _title });
            arguments.Add(_outline ? "--outline" : "--no-outline");
            if (_margins is Length m)
                arguments.AddRange(new[] { "-T", m.ToString(), "-B", m.ToString(), "-L", m.ToString(), "-R", m.ToString() });
            if (!_compressed) arguments.Add("--no-pdf-compression");
            arguments.AddRange(new[] { "-", "-" });

            // This stub starts wkhtmltopdf by name, so the program must be on the search path,
            // whereas OpenHtmlToPdf ships its own wkhtmltopdf binary.
            var startInfo = new ProcessStartInfo("wkhtmltopdf")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            arguments.ForEach(startInfo.ArgumentList.Add);

            using var process = Process.Start(startInfo);
            var pdf = new MemoryStream();
            var output = process.StandardOutput.BaseStream.CopyToAsync(pdf);
            var errors = process.StandardError.ReadToEndAsync();
            using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                input.Write(_html);
            Task.WaitAll(output, errors);
            process.WaitForExit();

            if (process.ExitCode != 0 || pdf.Length == 0)
                throw new InvalidOperationException($"wkhtmltopdf failed ({process.ExitCode}): {errors.Result}");
            return pdf.ToArray();
        }
    }
}
