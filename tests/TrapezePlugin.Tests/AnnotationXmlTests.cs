/*
 * Checks that AnnotationXmlHelper reads annotation XML into typed objects, writes a changed object
 * back, and rejects bad input with a distinct exception type for each fault. A Type1 shape whose
 * annotation carries the &OTS_Redaction=true group reads as a RectangleRedaction. The other
 * annotations in these tests read as an UnknownAnnotation, which keeps its raw XML. Wrap builds
 * the small one-annotation documents that the error tests read.
 */
namespace SelvaRen.Tests
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;
	using SelvaRen.Annotations;
	using Xunit;

	/// <summary>
	/// Job 8: the annotation XML model read, changed and written back through AnnotationXmlHelper.
	/// </summary>
	public class AnnotationXmlTests
	{
		/// <summary>
		/// The written &amp;amp; is an XML escape, so the first group reads as
		/// &amp;OTS_Redaction=true. The second annotation has no such group and holds a Type7
		/// shape.
		/// </summary>
		private const string Xml = @"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Annotations>
  <Annotation>
    <Groups><Group>&amp;OTS_Redaction=true</Group><Group>Legal</Group></Groups>
    <Type1 X=""10"" Y=""20"" Width=""30"" Height=""40"" BackColor=""#FF0000"">
    </Type1>
  </Annotation>
  <Annotation>
    <Groups><Group>Notes</Group></Groups>
    <Type7 X=""1"" Y=""2"" Width=""3"" Height=""4"" BackColor=""#00FF00"">
    </Type7>
  </Annotation>
</Annotations>";

		[Fact]
		public void ReadsChangesAndWritesBackATaggedRedactionAndKeepsAnUnknownAnnotation()
		{
			var annotations = new AnnotationXmlHelper().ReadAnnotations(Xml).ToList();

			Assert.Equal(2, annotations.Count);
			var redaction = Assert.IsType<RectangleRedaction>(annotations[0]);
			// The region is built from X, Y, Width and Height: right = 10 + 30 = 40 and bottom =
			// 20 + 40 = 60.
			Assert.Equal(new WinRect(10, 20, 40, 60), redaction.Region);
			Assert.Contains("Legal", redaction.RawAnnotation.Groups);
			var unknown = Assert.IsType<UnknownAnnotation>(annotations[1]);
			Assert.Contains("Type7", unknown.RawAnnotation.Xml);

			redaction.BackColour = TrapezeColour.Black;
			string written = new AnnotationXmlHelper().WriteAnnotations(annotations);

			var reread = new AnnotationXmlHelper().ReadAnnotations(written).ToList();
			var rereadRedaction = Assert.IsType<RectangleRedaction>(reread[0]);
			Assert.Equal(redaction.Region, rereadRedaction.Region);
			Assert.Equal(0, rereadRedaction.BackColour.R);
			Assert.Contains("Legal", rereadRedaction.RawAnnotation.Groups);
			// The unknown annotation's XML must come back unchanged after a write and a reread,
			// even though only the redaction was edited.
			Assert.Equal(unknown.RawAnnotation.Xml, reread[1].RawAnnotation.Xml);
		}

		[Fact]
		public void AMissingPositionIsAnXmlError()
		{
			string type1 = @"<Type1 Y=""20"" Width=""30"" Height=""40"" BackColor=""#FF0000""></Type1>";
			Assert.Throws<XmlException>(() => new AnnotationXmlHelper().ReadAnnotations(Wrap(type1)));
		}

		[Fact]
		public void ABadColourIsAnArgumentError()
		{
			string type1 = @"<Type1 X=""10"" Y=""20"" Width=""30"" Height=""40"" BackColor=""#GGHHII""></Type1>";
			Assert.Throws<ArgumentException>(() => new AnnotationXmlHelper().ReadAnnotations(Wrap(type1)));
		}

		[Fact]
		public void AMisplacedElementIsAnInvalidOperation()
		{
			string type1 = @"<Group>x</Group><Type1 X=""10"" Y=""20"" Width=""30"" Height=""40"" BackColor=""#FF0000""></Type1>";
			// The document here is well-formed XML, but a Group outside a Groups element is a
			// structural error, so it raises InvalidOperationException rather than XmlException.
			Assert.Throws<InvalidOperationException>(() => new AnnotationXmlHelper().ReadAnnotations(Wrap(type1)));
		}

		[Fact]
		public void AnAnnotationWithoutGroupsHasNoneOfThePreviousOnes()
		{
			string ungrouped = @"<Annotation><Type1 X=""1"" Y=""2"" Width=""3"" Height=""4"" BackColor=""#FF0000""></Type1></Annotation>";
			var annotations = new AnnotationXmlHelper().ReadAnnotations(Wrap(@"<Type1 X=""10"" Y=""20"" Width=""30"" Height=""40"" BackColor=""#FF0000""></Type1>")
				.Replace("</Annotations>", ungrouped + "</Annotations>")).ToList();

			Assert.IsType<RectangleRedaction>(annotations[0]);
			// The second Type1 has no Groups element. Its group list is empty rather than carried
			// over from the first annotation, and without the redaction group it reads as an
			// UnknownAnnotation.
			Assert.Empty(Assert.IsType<UnknownAnnotation>(annotations[1]).RawAnnotation.Groups);
		}

		[Fact]
		public void ASelfClosingShapeIsStillAnAnnotation()
		{
			var annotations = new AnnotationXmlHelper().ReadAnnotations(Wrap(@"<Type1 X=""10"" Y=""20"" Width=""30"" Height=""40"" BackColor=""#FF0000"" />")).ToList();

			Assert.Equal(new WinRect(10, 20, 40, 60), Assert.IsType<RectangleRedaction>(Assert.Single(annotations)).Region);
		}

		[Fact]
		public void NumbersAreWrittenAndReadTheSameWhateverTheCulture()
		{
			var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			// de-DE writes decimals with a comma, so a culture-bound format or parse would show up
			// here as "1,5" or as a wrong number. The finally block restores the thread's culture
			// for later tests.
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				var written = new System.Text.StringBuilder();
				using (var writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					writer.WriteStartElement("Scale");
					AnnotationXmlHelper.SetAttribute(writer, "Ratio", 1.5);
					writer.WriteEndElement();
				}
				Assert.Equal(@"<Scale Ratio=""1.5"" />", written.ToString());

				using (var reader = XmlReader.Create(new System.IO.StringReader(@"<Scale Ratio=""2.25"" />")))
				{
					reader.Read();
					Assert.Equal(2.25, AnnotationXmlHelper.GetDoubleAttribute(reader, "Ratio", 0));
				}
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void EmptyXmlGivesNoAnnotations()
		{
			// Empty input is not treated as an XML error; it yields an empty sequence.
			Assert.Empty(new AnnotationXmlHelper().ReadAnnotations(""));
		}

		private static string Wrap(string type1)
		{
			// Places the given shape after a Groups element that holds the redaction group, all
			// inside a single Annotation.
			return $@"<Annotations><Annotation><Groups><Group>&amp;OTS_Redaction=true</Group></Groups>{type1}</Annotation></Annotations>";
		}
	}
}
