/*
 * Checks that a page's words are recognised with one rectangle per character, that recognised text
 * is stored in a TIFF and carried into its PDF, that barcodes are found on a whole page or inside
 * a rectangle, and that text handed to a page stays there until it is cleared. Each test opens a
 * generated page in a HostedPlugin and disposes the host at the end of its block. Where a test
 * saves and reopens a file, the second host reads back what the first one wrote.
 */
namespace SelvaRen.Tests
{
	using System.Linq;
	using System.Reflection;
	using Xunit;

	/// <summary>
	/// Jobs 12 and 13: the OCR text and the barcodes of a page.
	/// </summary>
	public class OcrBarcodeTests
	{
		[Fact]
		public void APageIsRecognisedAndItsWordsAreFoundByTheirPlace()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(TestFiles.WordsAndBarcode("HELLO WORLD", null), true, 1);
				using (OcrText text = host.Plugin.OcrPage(1))
				{
					Assert.Equal("HELLO WORLD", text.PlainText);
					// GetRectangles(0, 5) gives one rectangle for each character of "HELLO",
					// starting at character 0. The words are drawn at x = 60, so the first
					// rectangle's left edge lies between 55 and 75.
					WinRect[] hello = text.GetRectangles(0, 5);
					Assert.Equal(5, hello.Length);
					Assert.InRange(hello[0].Left, 55, 75);
					// The region runs from 5 pixels left of and above the H to 5 pixels right of
					// the O and 10 below its top edge plus height. It therefore holds the first
					// word and not WORLD.
					var region = new WinRect(hello[0].Left - 5, hello[0].Top - 5, hello[4].Left + hello[4].Width + 5, hello[0].Top + hello[0].Height + 10);
					Assert.Equal("HELLO", text.GetText(region).Trim());
				}
				// A DIB taken from the viewer can be recognised on its own by constructing OcrText
				// from it, with no page number involved.
				using (WinHandle dib = host.Plugin.GetDib())
				using (var text = new OcrText(dib))
				{
					Assert.Equal("HELLO WORLD", text.PlainText);
				}
			}
		}

		[Fact]
		public void TheTextOfATiffIsRecognisedKeptWithItAndCarriedIntoItsPdf()
		{
			string tiff = TestFiles.NewPath(".tif"), pdf = TestFiles.NewPath(".pdf");
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(TestFiles.WordsAndBarcode("HELLO WORLD", null), true, 1);
				host.Plugin.WriteFile(tiff, DocumentTypes.TIFF);
			}
			// UpdateOCR writes the recognised text into the TIFF file. The host opened next reads
			// it back with GetOcrText, and ConvertTIFFToPDF carries the same text into the PDF.
			TrapezeFile.UpdateOCR(tiff, false);
			TrapezeFile.ConvertTIFFToPDF(tiff, pdf);
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(tiff, true, 1);
				Assert.Equal("HELLO WORLD", host.Plugin.GetOcrText(1).PlainText);
			}
			using (PDFDocument converted = PDFDocument.OpenExisting(pdf, false, null))
			{
				Assert.Equal("HELLO WORLD", converted.GetOcrText().Trim());
			}
		}

		[Fact]
		public void ABarcodeIsFoundOnAPageAndInItsRectangle()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(TestFiles.WordsAndBarcode("SEPARATOR", "AB12"), true, 1);
				Assert.Equal("AB12", host.Plugin.GetBarcodes(1).Single().Text);
				Assert.Equal("AB12", host.Plugin.GetBarcodes(1, new WinRect(50, 200, 1000, 450)).Single().Text);
			}
		}

		[Fact]
		public void AnAppendedImageKeepsTheTextHandedInWithIt()
		{
			using (var host = new HostedPlugin())
			using (PDFDocument pdf = PDFDocument.OpenExisting(TestFiles.Pdf("Given text"), false, null))
			using (OcrText given = pdf.GetOcrText(1))
			{
				host.Plugin.Open(TestFiles.Tiff((100, 100)), false, 1);
				// The native text handle is read by reflection from the non-public instance field
				// hOcrText of given's TrapezeOcrText. It is then handed to AppendDib together with
				// its size.
				var blob = (System.IntPtr)typeof(TrapezeOcrText).GetField("hOcrText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(given.TrapezeOcrText);
				using (WinHandle dib = host.Plugin.GetDib())
				{
					var text = new WinHandle(blob);
					host.Plugin.AppendDib(dib, text, given.OcrSize);
					text.Relinquish();
				}
				// The one-page TIFF plus the appended image make two pages, and the text handed in
				// belongs to the new page 2.
				Assert.Equal("Given text", host.Plugin.GetOcrText(2).PlainText);
			}
		}

		[Fact]
		public void APageKeepsTheTextItIsGivenUntilItIsCleared()
		{
			string path = TestFiles.Tiff((100, 100), (100, 100));
			using (var host = new HostedPlugin())
			using (PDFDocument pdf = PDFDocument.OpenExisting(TestFiles.Pdf("Given text"), false, null))
			using (OcrText given = pdf.GetOcrText(1))
			{
				host.Plugin.Open(path, false, 1);
				// The second page of the generated TIFF starts with no text.
				Assert.True(host.Plugin.GetOcrText(2).IsEmpty);
				host.Plugin.SetOcrText(2, given);
				Assert.Equal("Given text", host.Plugin.GetOcrText(2).PlainText);
				// Saving and then reopening the same path shows that the text was written into the
				// file.
				Assert.True(host.Plugin.Save());
				host.Plugin.Open(path, false, 1);
				Assert.Equal("Given text", host.Plugin.GetOcrText(2).PlainText);
				host.Plugin.ClearOcrText();
				Assert.True(host.Plugin.GetOcrText(2).IsEmpty);
				// The document has two pages, so asking for page 3 throws.
				Assert.Throws<TrapezeException>(() => host.Plugin.GetOcrText(3));
			}
		}
	}
}
