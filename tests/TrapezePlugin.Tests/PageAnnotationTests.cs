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
			string path = TestFiles.Tiff((300, 200), (300, 200));
			using (var host = new HostedPlugin())
			{
				host.Plugin.Open(path, false, 1);
				var codes = new TrapezeExemptionCodes(false);
				host.Plugin.AddAnnotation(new RR_RectangleRedactionAnnotation(new WinRect(10, 20, 110, 60), "Search", codes, 0));
				host.Plugin.AddAnnotation(new RR_RectangleAnnotation(new WinRect(50, 100, 250, 180), "Notes", "Check this"));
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
				Assert.Contains("<Type1 X=\"10\" Y=\"20\" Width=\"100\" Height=\"40\"", annotations.GetXml());

				annotations.DeleteGroup("Draft");
				Assert.Equal(1, annotations.Count);
				annotations.SaveXml(xmlPath);
				using (var host = new HostedPlugin())
				{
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
				byte before = Pixel(dib, 20, 30);
				WinHandle burnt = annotations.BurnIntoNewImage(dib, AnnotationRotation.None, AnnotationBurnInFlags.RedactionsOnly);
				Assert.NotEqual(0, before);
				Assert.Equal(0, Pixel(burnt, 20, 30));
				Assert.Equal(Pixel(dib, 200, 30), Pixel(burnt, 200, 30));
				Assert.Equal(before, Pixel(dib, 20, 30));

				WinHandle original = dib;
				annotations.BurnInInPlace(ref dib, AnnotationRotation.None, AnnotationBurnInFlags.None);
				Assert.Equal(original.Handle, dib.Handle);
				Assert.Equal(0, Pixel(dib, 20, 30));
				burnt.Dispose();
				dib.Dispose();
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
				Assert.Equal(0, annotations.Add(new RR_RectangleAnnotation(new WinRect(0, 0, 5, 5), "Notes", "a")));
				Assert.Equal(1, annotations.Count);
				Assert.Throws<NotImplementedException>(() =>
					annotations.Add(new RR_RectangleRedactionAnnotation(new WinRect(0, 0, 5, 5), "Search", new TrapezeExemptionCodes(false), 0)));
			}
			Assert.Throws<TrapezeException>(() => PageAnnotations.Read(TestFiles.NewPath(".tif")));
			Assert.Throws<TrapezeException>(() => PageAnnotations.Read(AnnotatedTiff(), 0));
		}

		/// <summary>The blue byte of a pixel of a 24-bit bottom-up DIB.</summary>
		private static byte Pixel(WinHandle dib, int x, int y)
		{
			IntPtr header = dib.Lock();
			try
			{
				int width = Marshal.ReadInt32(header, 4), height = Marshal.ReadInt32(header, 8);
				int stride = (width * 3 + 3) & ~3;
				return Marshal.ReadByte(header, 40 + stride * (height - 1 - y) + x * 3);
			}
			finally
			{
				dib.Unlock();
			}
		}
	}
}
