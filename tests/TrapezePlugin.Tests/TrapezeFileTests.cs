/*
 * Checks how document files are typed by content and by extension, what each type can do,
 * conversions between TIFF, PDF, RRPDF and Office files with progress and cancelling, copying to
 * the same kind of file, and lock detection. PageCount opens a PDF read-only to count its pages.
 * The threaded part of the conversion test uses two events to run one conversion while another is
 * paused inside its progress handler.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using Xunit;

	/// <summary>
	/// Job 11: document files, their types, conversions between TIFF, PDF and Office documents, and locks.
	/// </summary>
	public class TrapezeFileTests
	{
		private static int PageCount(string pdfPath)
		{
			using (PDFDocument pdf = PDFDocument.OpenExisting(pdfPath, false, null)) { return pdf.PageCount; }
		}

		[Fact]
		public void AFileIsKnownByItsContentAndByItsExtension()
		{
			string png = TestFiles.NewPath(".png");
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(TestFiles.Tiff((30, 20)), true, 1);
				// A real PNG is written from a viewer DIB so that its type can be detected from
				// its content. A .dat file holding plain text is reported as Unknown.
				using (WinHandle dib = host.Plugin.GetDib()) { TrapezeFile.SaveDib(png, dib, DocumentTypes.PNG); }
			}
			string unknown = TestFiles.NewPath(".dat");
			File.WriteAllText(unknown, "not a document");

			Assert.Equal(DocumentTypes.PNG, TrapezeFile.GetDocumentType(png));
			Assert.Equal(DocumentTypes.Unknown, TrapezeFile.GetDocumentType(unknown));
			// The extension ".TIF" in upper case is still recognised as TIFF.
			Assert.Equal(DocumentTypes.TIFF, TrapezeFile.GetDocumentTypeFromExtension(".TIF"));
			// PDF reports exactly Open, Annotate and Redact.
			Assert.Equal(DocumentTypeCapabilities.Open | DocumentTypeCapabilities.Annotate | DocumentTypeCapabilities.Redact,
				TrapezeFile.GetCapabilities(DocumentTypes.PDF));
			Assert.Throws<TrapezeException>(() => TrapezeFile.GetCapabilities(DocumentTypes.NoCurrentDocument));
		}

		[Fact]
		public void ATiffBecomesAPdfAndBackPageByPageAndTheHostMayCancel()
		{
			string pdf = TestFiles.NewPath(".pdf"), tiff = TestFiles.NewPath(".tif");
			var progress = new List<int>();
			// A two-page TIFF gives one progress report per page, 50 and then 100.
			Assert.True(TrapezeFile.ConvertTIFFToPDFOK(TestFiles.Tiff((200, 100), (100, 200)), pdf, (sender, e) => progress.Add(e.PercentComplete)));
			Assert.Equal(new[] { 50, 100 }, progress);
			Assert.Equal(2, PageCount(pdf));

			// WriteTiff on a PDF writes the file as TIFF, and opening it shows both pages kept.
			new TrapezeFile(pdf).WriteTiff(tiff);
			Assert.Equal(DocumentTypes.TIFF, TrapezeFile.GetDocumentType(tiff));
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(tiff, true, 1);
				Assert.Equal(2, host.Plugin.PageCount);
			}

			string rrpdf = TestFiles.NewPath(".pdf");
			Assert.True(TrapezeFile.ConvertPDFtoRRPDFOK(pdf, rrpdf, null, true, (sender, e) => { }));
			Assert.Equal(DocumentTypes.RRPDF, TrapezeFile.GetDocumentType(rrpdf));
			Assert.Equal(2, PageCount(rrpdf));

			string cancelled = TestFiles.NewPath(".tif");
			// Cancelling from the first progress report makes the conversion return false and
			// leaves no output file.
			Assert.False(TrapezeFile.ConvertPDFToTIFFOK(pdf, cancelled, null, (sender, e) => e.CancelOperation()));
			Assert.False(File.Exists(cancelled));

			// A conversion that its host cancels on another thread leaves this thread's conversion running.
			string source = TestFiles.Tiff((200, 100), (100, 200));
			var otherStarted = new System.Threading.ManualResetEventSlim();
			var thisDone = new System.Threading.ManualResetEventSlim();
			// Starting at true means the false asserted below can only come from the thread's
			// result.
			bool otherConverted = true;
			// The other thread's first progress report sets otherStarted and then waits up to 5
			// seconds for thisDone before cancelling. The timeout keeps that thread from hanging
			// if this thread fails before it sets the event.
			var other = new System.Threading.Thread(() => otherConverted = TrapezeFile.ConvertTIFFToPDFOK(source, TestFiles.NewPath(".pdf"),
				(sender, e) => { otherStarted.Set(); thisDone.Wait(TimeSpan.FromSeconds(5)); e.CancelOperation(); }));
			other.Start();
			otherStarted.Wait();
			// This conversion runs while the other one is paused, and it completes with true. Only
			// then is thisDone set, which lets the other one cancel.
			Assert.True(TrapezeFile.ConvertTIFFToPDFOK(source, TestFiles.NewPath(".pdf"), (sender, e) => { }));
			thisDone.Set();
			other.Join();
			Assert.False(otherConverted);
		}

		[Fact]
		public void AnOfficeDocumentBecomesAPdf()
		{
			string document = TestFiles.NewPath(".fodt"), pdf = TestFiles.NewPath(".pdf");
			// The file is a flat OpenDocument text with a single paragraph, whose words are then
			// read from the converted PDF.
			File.WriteAllText(document, "<?xml version=\"1.0\"?><office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
				"xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\" office:mimetype=\"application/vnd.oasis.opendocument.text\">" +
				"<office:body><office:text><text:p>Quarterly report</text:p></office:text></office:body></office:document>");
			TrapezeFile.ConvertOfficeToPDF(document, pdf);
			using (PDFDocument converted = PDFDocument.OpenExisting(pdf, false, null))
			{
				Assert.Contains("Quarterly report", converted.GetOcrText());
			}
		}

		[Fact]
		public void FilesAreCopiedOnlyToTheirOwnKindAndALockedFileIsTold()
		{
			string tiffPath = TestFiles.Tiff((20, 20));
			var tiff = new TrapezeFile(tiffPath);
			string copy = TestFiles.NewPath(".tif"), pdf = TestFiles.NewPath(".pdf");
			tiff.WriteTiff(copy);
			tiff.WritePdf(pdf);
			// WriteTiff from a TIFF copies it byte for byte, while WritePdf converts it into a
			// one-page PDF.
			Assert.Equal(File.ReadAllBytes(tiffPath), File.ReadAllBytes(copy));
			Assert.Equal(1, PageCount(pdf));
			// UpdateOCR on a PDF throws InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => new TrapezeFile(pdf).UpdateOCR());
			// DocumentType is set to PNG by hand, and WritePdf then throws, although the file is
			// still a TIFF.
			var png = new TrapezeFile(tiffPath) { DocumentType = DocumentTypes.PNG };
			Assert.Throws<InvalidOperationException>(() => png.WritePdf(TestFiles.NewPath(".pdf")));

			Assert.False(TrapezeFile.FileIsLocked(tiffPath));
			using (var stream = new FileStream(tiffPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				// The whole file is byte-range locked through a stream that shares read and write
				// access, and FileIsLocked reports it. The lock is released before the stream
				// closes.
				stream.Lock(0, stream.Length);
				Assert.True(TrapezeFile.FileIsLocked(tiffPath));
				stream.Unlock(0, stream.Length);
			}
			Assert.Throws<ArgumentNullException>(() => TrapezeFile.GetDocumentType(null));
			// A path that does not exist throws FileNotFoundException instead of returning false,
			// and a null path throws ArgumentNullException.
			Assert.Throws<FileNotFoundException>(() => TrapezeFile.FileIsLocked(TestFiles.NewPath(".tif")));
		}
	}
}
