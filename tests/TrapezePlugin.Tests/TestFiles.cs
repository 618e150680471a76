namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Makes small document files for the tests: grey TIFFs with one image per page, and PDFs with empty pages.
	/// </summary>
	internal static class TestFiles
	{
		internal static string NewPath(string extension)
		{
			string folder = Path.Combine(Path.GetTempPath(), "TrapezePluginTests");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, Guid.NewGuid().ToString("N") + extension);
		}

		/// <summary>
		/// A little-endian TIFF of uncompressed 8-bit grey pages of the given sizes, at 200 dpi.
		/// </summary>
		internal static string Tiff(params (int width, int height)[] pages)
		{
			var data = new List<byte>();
			void U16(int value) { data.Add((byte)value); data.Add((byte)(value >> 8)); }
			void U32(long value) { for (int i = 0; i < 4; i++) data.Add((byte)(value >> (8 * i))); }
			void Patch(int at, long value) { for (int i = 0; i < 4; i++) data[at + i] = (byte)(value >> (8 * i)); }
			data.AddRange(new byte[] { (byte)'I', (byte)'I', 42, 0 });
			int nextOffsetAt = data.Count;
			U32(0);
			foreach (var (width, height) in pages)
			{
				int pixelsAt = data.Count;
				for (int i = 0; i < width * height; i++) data.Add((byte)(i % 251));
				if (data.Count % 2 == 1) data.Add(0);
				int resolutionAt = data.Count;
				U32(200); U32(1);
				Patch(nextOffsetAt, data.Count);
				var entries = new (int tag, int type, long value)[]
				{
					(256, 4, width), (257, 4, height), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, pixelsAt),
					(277, 3, 1), (278, 4, height), (279, 4, width * height), (282, 5, resolutionAt), (283, 5, resolutionAt),
					(296, 3, 2)
				};
				U16(entries.Length);
				foreach (var (tag, type, value) in entries) { U16(tag); U16(type); U32(1); U32(value); }
				nextOffsetAt = data.Count;
				U32(0);
			}
			string path = NewPath(".tif");
			File.WriteAllBytes(path, data.ToArray());
			return path;
		}

		/// <summary>
		/// A PDF with the given number of empty US Letter pages.
		/// </summary>
		internal static string Pdf(int pageCount)
		{
			return Pdf(new string[pageCount]);
		}

		/// <summary>
		/// A PDF of US Letter pages, each showing its line of text (none for null) in 24-point Helvetica near its top.
		/// </summary>
		internal static string Pdf(params string[] pageTexts)
		{
			int pageCount = pageTexts.Length;
			var kids = new StringBuilder();
			var pages = new StringBuilder();
			for (int i = 0; i < pageCount; i++)
			{
				kids.Append($"{3 + i} 0 R ");
				string content = pageTexts[i] == null ? "" : $"BT /F1 24 Tf 72 700 Td ({pageTexts[i]}) Tj ET";
				pages.Append($"{3 + i} 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]/Contents {3 + pageCount + i} 0 R" +
					"/Resources<</Font<</F1<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>>>>>>>endobj\n");
				pages.Append($"{3 + pageCount + i} 0 obj<</Length {content.Length}>>stream\n{content}\nendstream endobj\n");
			}
			string text = $"%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[{kids}]/Count {pageCount}>>endobj\n{pages}trailer<</Root 1 0 R>>\n%%EOF\n";
			string path = NewPath(".pdf");
			File.WriteAllText(path, text);
			return path;
		}

		/// <summary>The 12-module patterns (1 bar, 0 space) of the Code 39 characters the tests draw.</summary>
		private static readonly Dictionary<char, string> Code39 = new Dictionary<char, string>
		{
			{ '*', "100101101101" }, { 'A', "110101001011" }, { 'B', "101101001011" }, { '1', "110100101011" }, { '2', "101100101011" }
		};

		/// <summary>
		/// A 200 dpi PNG page with a line of words at the top and, when given, a Code 39 barcode below them.
		/// </summary>
		internal static string WordsAndBarcode(string words, string barcode)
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
	}
}
