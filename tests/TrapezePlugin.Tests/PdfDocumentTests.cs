/*
 * Checks PDFs built from other PDFs and from images, the compression and resolution used for their
 * pages, their text and its boxes, per-page scales and annotations, and the argument and state
 * errors. Several tests change the static PDFDocument settings for resolution and compression,
 * which hold for every later call in the process. The compression test therefore restores its
 * setting in a finally block. PageSize renders a page to learn its pixel size, so its result
 * depends on the resolution set last.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.IO;
	using Xunit;

	/// <summary>
	/// Jobs 9 and 10: PDF files created, opened, edited and saved, and the data of their pages.
	/// </summary>
	public class PdfDocumentTests
	{
		/// <summary>
		/// The page is rendered as an RGB24 DIB at the current static resolution, and the size of
		/// that DIB is returned as (width, height).
		/// </summary>
		private static (int, int) PageSize(PDFDocument pdf, int pageNum)
		{
			using (WinHandle dib = pdf.GetDib(pageNum, ColourType.RGB24, PDFDocument.DitherMode.None, false, true, out _))
			{
				return (TiffDocument.GetDibWidth(dib), TiffDocument.GetDibHeight(dib));
			}
		}

		[Fact]
		public void APdfIsBuiltFromPagesOfOthersAndAnImageThenSavedAndReopened()
		{
			string path = TestFiles.NewPath(".pdf");
			// At 100 dpi, a US Letter page of 612 by 792 points (8.5 by 11 inches) renders at 850
			// by 1100. This setting holds for PageSize below as well.
			PDFDocument.SetResolution(100);
			using (PDFDocument pdf = PDFDocument.CreateNew(path))
			using (var host = new HostedPlugin())
			{
				pdf.AppendPDF(TestFiles.Pdf(2));
				pdf.AppendPageFromPDF(TestFiles.Pdf("Other"), 1);
				host.Plugin.Open(TestFiles.Tiff((300, 200)), true, 1);
				using (WinHandle dib = host.Plugin.GetDib())
				{
					// The order of pages is traced here. After AppendPDF and AppendPageFromPDF the
					// document holds blank, blank, Other. Inserting the image at 2 gives blank,
					// image, blank, Other, and deleting page 1 leaves image, blank, Other, which
					// is three pages.
					pdf.InsertPage(2, dib, new TiffDocument.ResolutionScale(100, 1, 100, 1, TiffDocument.Units.Inch), AnnotationRotation.None, CompressionMethod.None);
				}
				pdf.DeletePage(1);
				Assert.Equal(3, pdf.PageCount);
				pdf.Save();
			}
			using (PDFDocument reopened = PDFDocument.OpenExisting(path, false, null))
			{
				Assert.Equal(3, reopened.PageCount);
				// The scale is 100 dpi in both directions, so the 300 by 200 pixel image becomes a
				// 3 by 2 inch page. That page renders back at 300 by 200.
				Assert.Equal((300, 200), PageSize(reopened, 1));
				Assert.Equal((850, 1100), PageSize(reopened, 2));
				Assert.Contains("Other", reopened.GetOcrText());
				// The image page is reported as not vector, while the page of drawn text is
				// vector.
				Assert.True(reopened.GetPDFPageInfo(1).IsVector == false && reopened.GetPDFPageInfo(3).IsVector);
				Assert.True(reopened.IsNonPageDataValid());
				Assert.Equal(PDFPageQualities.Valid, reopened.QualityOfPage(2));
			}
		}

		[Fact]
		public void AnImagePageIsWrittenWithTheCompressionSetForItsColourType()
		{
			string path = TestFiles.NewPath(".pdf");
			try
			{
				// The compression is set per colour type and is static. The page is saved as Jpeg6
				// even though InsertPage is passed CompressionMethod.None, so for this grey image
				// the per-colour-type setting is the one that takes effect.
				PDFDocument.SetCompressionMethod(ColourType.Grey256, CompressionMethod.Jpeg6);
				using (PDFDocument pdf = PDFDocument.CreateNew(path))
				using (var host = new HostedPlugin())
				{
					host.Plugin.Open(TestFiles.Tiff((300, 200)), true, 1);
					using (WinHandle dib = host.Plugin.GetDib())
					{
						pdf.InsertPage(1, dib, new TiffDocument.ResolutionScale(100, 1, 100, 1, TiffDocument.Units.Inch), AnnotationRotation.None, CompressionMethod.None);
					}
					pdf.Save();
				}
			}
			finally
			{
				PDFDocument.SetCompressionMethod(ColourType.Grey256, CompressionMethod.None);
			}
			using (PDFDocument saved = PDFDocument.OpenExisting(path, false, null))
			{
				Assert.Equal(CompressionMethod.Jpeg6, saved.GetPDFPageInfo(1).Compression);
			}
		}

		[Fact]
		public void APageIsDrawnAtTheAskedResolutionAndItsTextHasBoxes()
		{
			using (PDFDocument pdf = PDFDocument.OpenExisting(TestFiles.Pdf("Hello World"), false, null))
			{
				PDFDocument.SetResolution(72);
				using (WinHandle dib = pdf.GetDib(1, ColourType.Grey256, PDFDocument.DitherMode.None, true, true, out TiffDocument.ResolutionScale resolution))
				{
					Assert.Equal((612, 792), (TiffDocument.GetDibWidth(dib), TiffDocument.GetDibHeight(dib)));
					// The resolution comes back as a fraction, and 72/1 gives 72 dpi. At that
					// resolution a 612 by 792 point page is 612 by 792 pixels.
					Assert.Equal(72, resolution.xNumerator / resolution.xDenominator);
				}
				using (OcrText text = pdf.GetOcrText(1))
				{
					Assert.Equal("Hello World", text.PlainText);
					// Text boxes are in pixels at 150 dpi: the words sit an inch from the left, near the top.
					Assert.Equal("Hello", text.GetText(new WinRect(140, 120, 270, 220)).Trim());
				}
			}
		}

		[Fact]
		public void APageKeepsItsScaleAndAnnotations()
		{
			string path = TestFiles.Pdf(2);
			var resolution = new TiffDocument.ResolutionScale(150, 1, 150, 1, TiffDocument.Units.Inch);
			// The second argument lets the document be saved. The last test shows that a document
			// opened with false throws on Save.
			using (PDFDocument pdf = PDFDocument.OpenExisting(path, true, null))
			using (var annotations = new PageAnnotations())
			{
				Assert.Null(pdf.GetScale(1));
				// Page 1 gets a scale built from a 1/100-inch ResolutionScale and the 150 dpi
				// resolution, while page 2 gets the annotations. After reopening, each page has
				// only what it was given.
				pdf.SetScale(1, new PdfScale(new TiffDocument.ResolutionScale(1, 100, 1, 100, TiffDocument.Units.Inch), resolution));
				annotations.Add(new RR_RectangleAnnotation(new WinRect(10, 10, 60, 40), "Notes", "a"));
				pdf.SetAnnotations(2, annotations);
				pdf.Save(false);
			}
			using (PDFDocument pdf = PDFDocument.OpenExisting(path, true, null))
			{
				Assert.NotNull(pdf.GetScale(1));
				Assert.Null(pdf.GetScale(2));
				using (PageAnnotations read = pdf.GetAnnotations(2)) { Assert.Equal(1, read.Count); }
				using (PageAnnotations read = pdf.GetAnnotations(1)) { Assert.Equal(0, read.Count); }
				pdf.ClearAnnotations(2);
				using (PageAnnotations read = pdf.GetAnnotations(2)) { Assert.Equal(0, read.Count); }
			}
		}

		[Fact]
		public void FinalizingRedactionsKeepsUngroupedAndGroupedAnnotations()
		{
			using (PDFDocument pdf = PDFDocument.OpenExisting(TestFiles.Pdf(1), true, null))
			using (var annotations = new PageAnnotations())
			{
				annotations.Add(new RR_RectangleAnnotation(new WinRect(10, 10, 60, 40), "Notes", "a"));
				// Add returns the new annotation's index, here 1, and that index is passed to
				// SetGroups to place it in "Draft".
				annotations.SetGroups(annotations.Add(new RR_RectangleAnnotation(new WinRect(70, 10, 120, 40), "Notes", "b")), new System.Collections.Generic.List<string> { "Draft" });
				pdf.SetAnnotations(1, annotations);
				// After FinalizeRedactions both plain rectangles remain, and index 1 keeps its
				// group.
				pdf.FinalizeRedactions();
				using (PageAnnotations read = pdf.GetAnnotations(1))
				{
					Assert.Equal(2, read.Count);
					Assert.Equal(new[] { "Draft" }, read.GetGroups(1));
				}
			}
		}

		[Fact]
		public void PathsPagesAndAppendingAreChecked()
		{
			Assert.Throws<ArgumentNullException>(() => PDFDocument.CreateNew(null));
			string existing = TestFiles.Pdf(1);
			// CreateNew refuses both a file that already exists and a folder, throwing
			// IOException.
			Assert.Throws<IOException>(() => PDFDocument.CreateNew(existing));
			Assert.Throws<IOException>(() => PDFDocument.CreateNew(Path.GetTempPath()));
			Assert.Throws<TrapezeException>(() => PDFDocument.OpenExisting(TestFiles.Tiff((10, 10)), false, null));
			// TryOpenExisting on a path that does not exist returns null instead of throwing, and
			// it reports 2 through its out value.
			Assert.NotNull(PDFDocument.TryOpenExisting(TestFiles.NewPath(".pdf"), false, null, out int missing) == null ? (object)missing : null);
			Assert.Equal(2, missing);
			using (PDFDocument pdf = PDFDocument.OpenExisting(existing, true, null))
			{
				// The document has one page, so page 2 and page 0 are both out of range. Pages are
				// numbered from 1.
				Assert.Throws<ArgumentOutOfRangeException>(() => pdf.DeletePage(2));
				Assert.Throws<ArgumentOutOfRangeException>(() => pdf.QualityOfPage(0));
				Assert.Throws<ArgumentOutOfRangeException>(() => pdf.GetOcrText(2));
				// Appending a document to itself throws TrapezeException.
				Assert.Throws<TrapezeException>(() => pdf.AppendPDF(existing));
				// A source file that does not exist throws an ArgumentException that names
				// filePath and carries a message beginning "Please provide".
				ArgumentException missingSource = Assert.Throws<ArgumentException>(() => pdf.AppendPageFromPDF(TestFiles.NewPath(".pdf"), 1));
				Assert.Equal("filePath", missingSource.ParamName);
				Assert.StartsWith("Please provide", missingSource.Message);
			}
			using (PDFDocument pdf = PDFDocument.OpenExisting(existing, false, null))
			{
				Assert.Throws<TrapezeException>(() => pdf.Save(false));
			}
		}
	}
}
