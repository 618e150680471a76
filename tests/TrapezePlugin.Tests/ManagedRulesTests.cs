namespace SelvaRen.Tests
{
	using System;
	using Xunit;

	/// <summary>
	/// Managed rules that the jobs rest on and that need no native call: PDF scales, command lookup and colours.
	/// </summary>
	public class ManagedRulesTests
	{
		[Fact]
		public void APdfScaleSurvivesItsXmlAndGivesTheTiffScaleForAnotherResolution()
		{
			// A 1:100 scale of a 200 dpi rendering, to be shown at 300 dpi.
			var scale = new TiffDocument.ResolutionScale(1, 100, 1, 100, TiffDocument.Units.Inch);
			var resolution = new TiffDocument.ResolutionScale(200, 1, 200, 1, TiffDocument.Units.Inch);
			var pdfScale = new PdfScale(scale, resolution);

			var reread = new PdfScale(pdfScale.GetXmlFragment());
			Assert.Equal(pdfScale.ToString(), reread.ToString());

			var tiffScale = reread.GetTiffScale(new TiffDocument.ResolutionScale(300, 1, 300, 1, TiffDocument.Units.Inch));
			Assert.Equal(3, tiffScale.xNumerator);
			Assert.Equal(200, tiffScale.xDenominator);
			Assert.Equal(TiffDocument.Units.Inch, tiffScale.unit);
		}

		[Fact]
		public void ACommandIsFoundByItsCodeAndAnUnknownCodeGivesNull()
		{
			Assert.Same(Command.ZoomOut, Command.GetCommand(8));
			Assert.Null(Command.GetCommand(-12345));
		}

		[Fact]
		public void ColoursAreEncodedAsBlueGreenRedWithATransparencyBit()
		{
			var colour = new TrapezeColour(0x11, 0x22, 0x33, true);
			Assert.Equal(0x01332211, (int)colour);
			colour.MakeOpaque();
			Assert.Equal("00332211", colour.ToString());
			Assert.True(((TrapezeColour)(-1)).IsNoColour);
		}
	}
}
