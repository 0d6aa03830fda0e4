using System.Text;
using BelteTia.ViewModels;
using Xunit;

namespace BelteTia.Tests
{
    public class PdfConvertTests
    {
        [Fact]
        public void PdfConvert_TurnsHtmlIntoPdf()
        {
            var bytes = InvoicesViewModel.PdfConvert("<html><body><h1>Rechnung</h1></body></html>", "Rechnung.pdf");

            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
        }
    }
}
