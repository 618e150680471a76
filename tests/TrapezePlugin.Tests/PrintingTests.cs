/*
 * Checks printing of whole files, page ranges and the viewer's document, including missing fonts
 * and cancelled dialogs. The constructor points TRAPEZE_STUB_PRINTER at a fresh folder, and each
 * print job lands there as a PDF file. PrintedPageCounts opens those files in path order and
 * returns their page counts. Dispose clears both environment variables so that later tests in the
 * same process do not inherit them.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using Xunit;

	/// <summary>
	/// Job 20: printing a file or the viewer's document, with the stand-in printer writing each job into a folder.
	/// </summary>
	public class PrintingTests : IDisposable
	{
		/// <summary>
		/// NewPath("") gives a unique path under the temp folder, and the constructor creates a
		/// folder there.
		/// </summary>
		private readonly string printer = TestFiles.NewPath("");

		public PrintingTests()
		{
			Directory.CreateDirectory(printer);
			Environment.SetEnvironmentVariable("TRAPEZE_STUB_PRINTER", printer);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("TRAPEZE_STUB_PRINTER", null);
			Environment.SetEnvironmentVariable("TRAPEZE_STUB_DIALOGS", null);
		}

		private int[] PrintedPageCounts()
		{
			return Directory.GetFiles(printer).OrderBy(f => f).Select(job =>
			{
				using (PDFDocument pdf = PDFDocument.OpenExisting(job, false, null)) { return pdf.PageCount; }
			}).ToArray();
		}

		[Fact]
		public void PageRangesOfADocumentArePrinted()
		{
			using (var host = new HostedPlugin(false))
			{
				string document = TestFiles.Pdf(4);
				// The ranges 1-2 and 4-4 make one three-page job, and printing the whole document
				// makes a four-page job.
				Assert.True(Printing.PrintDocument(host.Form.Handle, document, new[] { new PageRange(1, 2), new PageRange(4, 4) }));
				Assert.True(Printing.PrintDocument(host.Form.Handle, document));
				Assert.Equal(new[] { 3, 4 }, PrintedPageCounts());
				// The range 3-5 runs past page 4 of the document and throws.
				Assert.Throws<TrapezeException>(() => Printing.PrintDocument(host.Form.Handle, document, new[] { new PageRange(3, 5) }));

				// With the printer variable cleared, the overload taking a handle throws. The
				// overload taking a form returns a failed result with error code 1801 instead.
				Environment.SetEnvironmentVariable("TRAPEZE_STUB_PRINTER", null);
				Assert.Throws<TrapezeException>(() => Printing.PrintDocument(host.Form.Handle, document));
				PrintJobResult noPrinter = Printing.PrintDocument(host.Form, document, Printing.MissingFontOptions.MissingFontsContinue);
				Assert.False(noPrinter.Success);
				Assert.Equal(1801, noPrinter.ErrorCode);
			}
		}

		[Fact]
		public void MissingFontsAreToldAndTheChosenActionIsTaken()
		{
			string document = TestFiles.NewPath(".pdf");
			// Replacing Helvetica with Garamond in the PDF's font resource makes the page ask for
			// Garamond. The result lists it as missing and names Helvetica as the default font.
			File.WriteAllText(document, File.ReadAllText(TestFiles.Pdf("Body text")).Replace("Helvetica", "Garamond"));
			using (var host = new HostedPlugin(false))
			{
				PrintJobResult continued = Printing.PrintDocument(host.Form, document, Printing.MissingFontOptions.MissingFontsContinue);
				Assert.True(continued.Success && continued.Warning);
				Assert.Equal(new[] { "Garamond" }, continued.MissingFonts);
				Assert.Equal("Helvetica", continued.DefaultFont);
				Assert.Contains("Garamond", continued.Description);

				// The cancel option returns a failed result with error code 1223.
				PrintJobResult cancelled = Printing.PrintDocument(host.Form, document, Printing.MissingFontOptions.MissingFontsCancel);
				Assert.False(cancelled.Success);
				Assert.Equal(1223, cancelled.ErrorCode);

				// Setting TRAPEZE_STUB_DIALOGS to "cancel" makes the dialog option fail as well.
				Environment.SetEnvironmentVariable("TRAPEZE_STUB_DIALOGS", "cancel");
				Assert.False(Printing.PrintDocument(host.Form, document, Printing.MissingFontOptions.MissingFontsShowDialog).Success);

				PrintJobResult standard = Printing.PrintDocument(host.Form, TestFiles.Pdf("Body text"), Printing.MissingFontOptions.MissingFontsCancel);
				Assert.True(standard.Success);
				Assert.False(standard.Warning);
				// Only the continued job and the standard job reach the folder, each with one
				// page.
				Assert.Equal(new[] { 1, 1 }, PrintedPageCounts());
			}
		}

		[Fact]
		public void TheViewerPrintsItsDocumentUnlessThePrintDialogIsCancelled()
		{
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(TestFiles.Tiff((40, 30), (40, 30)), true, 1);
				// Print with the dialog flags and Execute with PrintPages each produce one job.
				// The second job has one page.
				Assert.True(host.Plugin.Print(TrapezePlugin.PrintDialogFlags.CheckPrintAnnotationsCheckbox));
				Assert.True(host.Plugin.Execute(Command.PrintPages, false));
				Environment.SetEnvironmentVariable("TRAPEZE_STUB_DIALOGS", "cancel");
				// With the dialog cancelled, Print returns false, and no third file appears in the
				// folder.
				Assert.False(host.Plugin.Print(TrapezePlugin.PrintDialogFlags.None));
				Assert.Equal(new[] { 2, 1 }, PrintedPageCounts());
			}
		}
	}
}
