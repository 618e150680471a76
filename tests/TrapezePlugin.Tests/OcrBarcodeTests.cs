namespace SelvaRen.Tests
{
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Linq;
	using Xunit;

	/// <summary>
	/// Jobs 12 and 13: the OCR text and the barcodes of a page.
	/// </summary>
	public class OcrBarcodeTests
	{
		/// <summary>The 12-module patterns (1 bar, 0 space) of the Code 39 characters the tests draw.</summary>
		private static readonly System.Collections.Generic.Dictionary<char, string> Code39 = new System.Collections.Generic.Dictionary<char, string>
		{
			{ '*', "100101101101" }, { 'A', "110101001011" }, { 'B', "101101001011" }, { '1', "110100101011" }, { '2', "101100101011" }
		};

		/// <summary>
		/// A 200 dpi PNG page with a line of words at the top and, when given, a Code 39 barcode below them.
		/// </summary>
		private static string Page(string words, string barcode)
		{
			string path = TestFiles.NewPath(".png");
			using (var bitmap = new Bitmap(1200, 500))
			using (Graphics graphics = Graphics.FromImage(bitmap))
			using (var font = new Font(FontFamily.GenericSansSerif, 40, GraphicsUnit.Pixel))
			{
				graphics.Clear(Color.White);
				graphics.DrawString(words, font, Brushes.Black, 60, 60);
				if (barcode != null)
				{
					string modules = string.Join("0", ("*" + barcode + "*").Select(c => Code39[c]));
					for (int i = 0; i < modules.Length; i++)
					{
						if (modules[i] == '1') { graphics.FillRectangle(Brushes.Black, 100 + i * 4, 250, 4, 150); }
					}
				}
				bitmap.SetResolution(200, 200);
				bitmap.Save(path, ImageFormat.Png);
			}
			return path;
		}

		[Fact]
		public void APageIsRecognisedAndItsWordsAreFoundByTheirPlace()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(Page("HELLO WORLD", null), true, 1);
				using (OcrText text = host.Plugin.OcrPage(1))
				{
					Assert.Equal("HELLO WORLD", text.PlainText);
					WinRect[] hello = text.GetRectangles(0, 5);
					Assert.Equal(5, hello.Length);
					Assert.InRange(hello[0].Left, 55, 75);
					var region = new WinRect(hello[0].Left - 5, hello[0].Top - 5, hello[4].Left + hello[4].Width + 5, hello[0].Top + hello[0].Height + 10);
					Assert.Equal("HELLO", text.GetText(region).Trim());
				}
				using (WinHandle dib = host.Plugin.GetDib())
				using (var text = new OcrText(dib))
				{
					Assert.Equal("HELLO WORLD", text.PlainText);
				}
			}
		}

		[Fact]
		public void ABarcodeIsFoundInItsRectangleAndMarksAJobSeparator()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(Page("SEPARATOR", "AB12"), true, 1);
				Assert.Equal("AB12", host.Plugin.GetBarcodes(1).Single().Text);
				Assert.Equal("AB12", host.Plugin.GetBarcodes(1, new WinRect(50, 200, 1000, 450)).Single().Text);
				Assert.Empty(host.Plugin.GetBarcodes(1, new WinRect(0, 0, 1200, 200)));

				var trapeze = new Trapeze(null, null, null, "Tests");
				using (WinHandle separator = host.Plugin.GetDib())
				{
					Assert.True(trapeze.IsJobSeparator(separator));
					Assert.Equal("AB12", trapeze.GetJobSeparatorBarcodeText(separator));
				}
				host.Plugin.Open(Page("PLAIN PAGE", null), true, 1);
				using (WinHandle plain = host.Plugin.GetDib())
				{
					Assert.False(trapeze.IsJobSeparator(plain));
				}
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
				Assert.True(host.Plugin.GetOcrText(2).IsEmpty);
				host.Plugin.SetOcrText(2, given);
				Assert.Equal("Given text", host.Plugin.GetOcrText(2).PlainText);
				Assert.True(host.Plugin.Save());
				host.Plugin.Open(path, false, 1);
				Assert.Equal("Given text", host.Plugin.GetOcrText(2).PlainText);
				host.Plugin.ClearOcrText();
				Assert.True(host.Plugin.GetOcrText(2).IsEmpty);
				Assert.Throws<TrapezeException>(() => host.Plugin.GetOcrText(3));
			}
		}
	}
}
