/*
 * Checks page annotations read from a TIFF, grouped, written out as XML, saved back to a page, and
 * burnt into images. AnnotatedTiff builds a fresh two-page file whose first page holds a redaction
 * at index 0 and a grouped rectangle at index 1. Pixel reads colours straight out of the DIB
 * memory, so burn-in results can be compared pixel by pixel. Later tests also cover rotation
 * during burn-in, an empty set used without an engine, and the errors thrown for a missing file or
 * page 0.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using Xunit;

	/// <summary>
	/// Job 7: the annotations of a document file, read, changed, saved and burnt into an image.
	/// </summary>
	public class PageAnnotationTests
	{
		/// <summary>A TIFF whose first page the viewer has given a redaction and a rectangle in the group "Draft".</summary>
		private static string AnnotatedTiff()
		{
			// Two 300 by 200 pages are created, and only page 1 gets annotations here. This leaves
			// page 2 free for the first test to fill.
			string path = TestFiles.Tiff((300, 200), (300, 200));
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(path, false, 1);
				var codes = new TrapezeExemptionCodes(false);
				host.Plugin.AddAnnotation(new RR_RectangleRedactionAnnotation(new WinRect(10, 20, 110, 60), "Search", codes, 0));
				host.Plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(50, 100, 250, 180), "Notes", "Check this"));
				// Index 1 is the rectangle added second, so only it joins "Draft" and the
				// redaction at index 0 stays ungrouped.
				host.Plugin.SetAnnotationGroups(1, new List<string> { "Draft" });
				Assert.True(host.Plugin.Save());
			}
			return path;
		}

		[Fact]
		public void AnnotationsSavedWithAPageAreReadChangedAndSavedAgain()
		{
			string path = AnnotatedTiff();
			string xmlPath = TestFiles.NewPath(".xml");
			using (PageAnnotations annotations = PageAnnotations.Read(path, 1))
			{
				Assert.Equal(2, annotations.Count);
				Assert.Equal(new[] { "Draft" }, annotations.GetGroups(1));
				// The redaction added as (10, 20, 110, 60) is written with width 100 and height
				// 40. This shows that the last two WinRect arguments are the right and bottom
				// edges.
				Assert.Contains("<Type1 X=\"10\" Y=\"20\" Width=\"100\" Height=\"40\"", annotations.GetXml());

				// Deleting the group removes the annotation in it, which leaves only the
				// redaction.
				annotations.DeleteGroup("Draft");
				Assert.Equal(1, annotations.Count);
				annotations.SaveXml(xmlPath);
				using (var host = new HostedPlugin())
				{
					// The remaining annotation is put on page 2. Read(path) with no page number
					// then counts 2 on page 1 plus 1 on page 2, which gives 3.
					host.Plugin.Open(path, false, 2);
					host.Plugin.SetCurrentPageAnnotations(annotations);
					Assert.True(host.Plugin.Save());
				}
			}
			using (PageAnnotations saved = PageAnnotations.Read(xmlPath))
			{
				Assert.Equal(1, saved.Count);
			}
			using (PageAnnotations document = PageAnnotations.Read(path))
			{
				Assert.Equal(3, document.Count);
			}
		}

		[Fact]
		public void ARedactionIsBurntIntoTheImageUnderIt()
		{
			string path = AnnotatedTiff();
			using (var host = new HostedPlugin())
			using (PageAnnotations annotations = PageAnnotations.Read(path, 1))
			{
				host.Plugin.Open(path, false, 1);
				WinHandle dib = host.Plugin.GetDib();
				// The point (20, 30) lies inside the redaction (10, 20, 110, 60), while (200, 30)
				// lies outside it.
				int before = Pixel(dib, 20, 30);
				WinHandle burnt = annotations.BurnIntoNewImage(dib, AnnotationRotation.None, AnnotationBurnInFlags.RedactionsOnly);
				Assert.NotEqual(0, before);
				Assert.Equal(0, Pixel(burnt, 20, 30));
				Assert.Equal(Pixel(dib, 200, 30), Pixel(burnt, 200, 30));
				// BurnIntoNewImage turns the area under the redaction black in the new image,
				// matches the source outside it, and leaves the source pixels as they were.
				Assert.Equal(before, Pixel(dib, 20, 30));

				WinHandle original = dib;
				// BurnInInPlace keeps the same handle and blackens the source image itself.
				annotations.BurnInInPlace(ref dib, AnnotationRotation.None, AnnotationBurnInFlags.None);
				Assert.Equal(original.Handle, dib.Handle);
				Assert.Equal(0, Pixel(dib, 20, 30));
				// These two handles were not taken in using blocks, so they are disposed here by
				// hand.
				burnt.Dispose();
				dib.Dispose();
			}
		}

		[Fact]
		public void APictureAndATextAreBurntInAndTurnWithThePage()
		{
			string picture = TestFiles.NewPath(".png");
			using (var red = new System.Drawing.Bitmap(8, 8))
			{
				// The picture file is an 8 by 8 image filled with red, later stretched over the
				// rectangle (10, 10, 60, 40).
				using (var graphics = System.Drawing.Graphics.FromImage(red)) { graphics.Clear(System.Drawing.Color.Red); }
				red.Save(picture, System.Drawing.Imaging.ImageFormat.Png);
			}
			var label = new RR_RectangleAnnotation(new WinRect(100, 100, 300, 180), "Notes", "PAID");
			label.BackColour = TrapezeColour.White;
			label.SetFont("Times New Roman", 20, RectangleAnnotationFontStyle.Bold, new TrapezeColour(0, 0, 255));
			using (var host = new HostedPlugin())
			using (var annotations = new PageAnnotations())
			{
				annotations.Add(new RR_PictureAnnotation(new WinRect(10, 10, 60, 40), "Notes", picture, 0));
				annotations.Add(label);
				host.Plugin.Open(TestFiles.Tiff((300, 200)), true, 1);
				using (WinHandle dib = host.Plugin.GetDib())
				using (WinHandle upright = annotations.BurnIntoNewImage(dib, AnnotationRotation.None, AnnotationBurnInFlags.None))
				using (WinHandle turned = annotations.BurnIntoNewImage(dib, AnnotationRotation.Right, AnnotationBurnInFlags.None))
				{
					Assert.Equal(0xFF0000, Pixel(upright, 20, 20));
					// Turned right, the picture's corner (10, 10) of a 200 x 300 page lies at (290, 10).
					Assert.Equal(0xFF0000, Pixel(turned, 270, 20));
					// Once the page is turned, the upright picture's place at (20, 20) is no
					// longer red.
					Assert.NotEqual(0xFF0000, Pixel(turned, 20, 20));
					int blue = 0;
					for (int y = 100; y < 180; y++)
						for (int x = 100; x < 300; x++) { if (Pixel(upright, x, y) == 0x0000FF) blue++; }
					// The box is 200 by 80, which is 16,000 pixels on a white background. The bold
					// blue PAID is expected to cover between 200 and 8000 of them.
					Assert.InRange(blue, 200, 8000);
				}
			}
		}

		[Fact]
		public void AnEmptySetNeedsNoEngineAndAMissingFileIsAnError()
		{
			using (var annotations = new PageAnnotations())
			{
				Assert.Equal(0, annotations.Count);
				Assert.Equal(0, annotations.GroupCount);
				Assert.Equal(string.Empty, annotations.GetXml());
				annotations.Hide();
				// A plain rectangle can be added to an empty set without an engine, and Add
				// returns its index, here 0. A redaction throws NotImplementedException instead.
				Assert.Equal(0, annotations.Add(new RR_RectangleAnnotation(new WinRect(0, 0, 5, 5), "Notes", "a")));
				Assert.Equal(1, annotations.Count);
				Assert.Throws<NotImplementedException>(() =>
					annotations.Add(new RR_RectangleRedactionAnnotation(new WinRect(0, 0, 5, 5), "Search", new TrapezeExemptionCodes(false), 0)));
			}
			Assert.Throws<TrapezeException>(() => PageAnnotations.Read(TestFiles.NewPath(".tif")));
			// Page numbers start at 1, so page 0 of an existing file throws just as a missing file
			// does.
			Assert.Throws<TrapezeException>(() => PageAnnotations.Read(AnnotatedTiff(), 0));
		}

		/// <summary>A pixel of a 24-bit bottom-up DIB as 0xRRGGBB.</summary>
		private static int Pixel(WinHandle dib, int x, int y)
		{
			// Lock gives the packed DIB: a 40-byte header with the width at offset 4 and the
			// height at offset 8, followed directly by the pixels.
			IntPtr header = dib.Lock();
			try
			{
				int width = Marshal.ReadInt32(header, 4), height = Marshal.ReadInt32(header, 8);
				// Each row is padded to a multiple of 4 bytes. A width of 300 gives 900 bytes,
				// which is already aligned, while a width of 301 gives 903, rounded up to 904.
				int stride = (width * 3 + 3) & ~3;
				// Rows are stored bottom-up, so y is mirrored. For example, y = 30 on a 200-row
				// image is row 169.
				int at = 40 + stride * (height - 1 - y) + x * 3;
				// Each pixel's bytes are stored blue, green, red, and they are reassembled here as
				// 0xRRGGBB.
				return Marshal.ReadByte(header, at + 2) << 16 | Marshal.ReadByte(header, at + 1) << 8 | Marshal.ReadByte(header, at);
			}
			finally
			{
				// Unlocking in finally keeps the handle from staying locked if a read throws.
				dib.Unlock();
			}
		}
	}
}
