using System;
using System.Text;
using System.Xml;
using System.IO;

namespace SelvaRen
{
  /// <summary>
  /// How a converted PDF needs to be scaled before it can be output as TIFF.
  /// </summary>
  public class PdfScale
  {
    /// <summary>
    /// Initialise from details of PDF's original size, and the result resolution.
    /// </summary>
    public PdfScale(TiffDocument.ResolutionScale scale, TiffDocument.ResolutionScale resolution)
    {
      // We need TIFFTAG_RESCALE_RESOLUTION in DPI to track the PDF's original size
      // (scale can be in RESUNIT_INCH or RESUNIT_CENTIMETER)
      var resolutionDpi = TiffDocument.ConvertUnits(resolution, TiffDocument.Units.Inch);
      // Resolution is turned into DPI first so that GetTiffScale can divide by it whatever unit
      // the caller used.
      xResDpi = ToDouble(resolutionDpi.xNumerator, resolutionDpi.xDenominator);
      yResDpi = ToDouble(resolutionDpi.yNumerator, resolutionDpi.yDenominator);

      // Make the scale a floating-point value
      xScale = ToDouble(scale.xNumerator, scale.xDenominator);
      // A zero denominator gives infinity or NaN here rather than an exception, because the
      // division is done in double.
      yScale = ToDouble(scale.yNumerator, scale.yDenominator);

      // The scale's own unit is kept so the result of GetTiffScale is expressed in the same unit.
      unit = scale.unit;

      // This scale doesn't contain a ratio
      has2ndScale = false;
    }

    /// <summary>
    /// Work out the TIFF scale needed to scale the converted PDF to the correct size on-screen.
    /// </summary>
    public TiffDocument.ResolutionScale GetTiffScale(TiffDocument.ResolutionScale resolution)
    {
      // Force TIFF resolution into DPI
      var resFinal = TiffDocument.ConvertUnits(resolution, TiffDocument.Units.Inch);

      // X,Y Scales needed to scale the .tif back to the original size on-screen
      double scale1x = ToDouble(resFinal.xNumerator, resFinal.xDenominator) / xResDpi;
      // For example, a 300 dpi result against a 200 dpi original gives 1.5 on that axis.
      double scale1y = ToDouble(resFinal.yNumerator, resFinal.yDenominator) / yResDpi;

      // Ratio scale
      double scale2 = 1.0;
      if (has2ndScale)
      {
        // Convert scale ratio to a common unit
        int numerator, denominator;
        // length2 / length1 is reduced to a fraction so it can pass through ConvertUnits, which
        // takes rational values; has2ndScale guarantees that neither length is zero.
        Trapeze.ToRational(length2 / length1, out numerator, out denominator);
        // The ratio is expressed in unit1 and converted to unit2, so lengths given in different
        // units still compare.
        var convertedLengths = TiffDocument.ConvertUnits(new TiffDocument.ResolutionScale(numerator, denominator, numerator, denominator, unit1), unit2);
        scale2 = ToDouble(convertedLengths.xNumerator, convertedLengths.xDenominator);
      }

      int xNum, xDen, yNum, yDen;
      // Both axes share the same ratio scale2 but keep their own base scale and DPI factor.
      Trapeze.ToRational(xScale * scale1x * scale2, out xNum, out xDen);
      Trapeze.ToRational(yScale * scale1y * scale2, out yNum, out yDen);
      var tiffScale = new TiffDocument.ResolutionScale(xNum, xDen, yNum, yDen, unit);
      return tiffScale;
    }

    /// <summary>
    /// PdfScale as a string
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      var scale = new StringBuilder();
      // Exact double comparison is deliberate, because YScale is only written when it differs from
      // XScale.
      if (xScale == yScale)
        scale.AppendFormat("Scale = {0} dots per {1}", xScale, unit);
      else
        scale.AppendFormat("Scale = ({0}, {1}) dots per {2}", xScale, yScale, unit);
      if (xResDpi == yResDpi)
        scale.AppendFormat(" for {0} dpi image", xResDpi);
      else
        scale.AppendFormat(" for ({0}, {1}) dpi image", xResDpi, yResDpi);
      if (has2ndScale)
        scale.AppendFormat(" with ratio {0} {1} to {2} {3}", length1, unit1, length2, unit2);
      return scale.ToString();
    }

    /// <summary>
    /// Initialise from XML fragment, as returned by GetXmlFragment().
    /// </summary>
    public PdfScale(string xml)
    {
      if (xml == null)
        throw new ArgumentNullException("xml", "Please provide the scale data in XML format.");

      var readerSettings = new XmlReaderSettings();
      // The reader is not disposed; it only reads from an in-memory string.
      var xmlReader = XmlReader.Create(new StringReader(xml), readerSettings);
      SetFieldsFromXml(xmlReader);
    }

    /// <summary>
    /// This produces the single Scale element that PdfScale(string) reads back. Optional attributes
    /// are left out when they equal their defaults.
    /// </summary>
    internal string GetXmlFragment()
    {
      var sb = new StringBuilder();
      var xmlWriterSettings = new XmlWriterSettings();
      xmlWriterSettings.OmitXmlDeclaration = true;
      // The writer is closed inside MakeXml, which flushes it into sb before sb is read.
      var xmlWriter = XmlWriter.Create(sb, xmlWriterSettings);
      MakeXml(xmlWriter);
      return sb.ToString();
    }

    private double ToDouble(int numerator, int denominator)
    {
      return (double)numerator / (double)denominator;
    }

    private void SetFieldsFromXml(XmlReader reader)
    {
      // Every element in the fragment is read, so a fragment with several elements keeps the
      // values of the last one.
      while (reader.Read())
      {
        switch (reader.NodeType)
        {
          case XmlNodeType.Element:
            ReadElement(reader);
            break;
          default:
            break;
        }
      }
    }

    private void ReadElement(XmlReader reader)
    {
      // Any element other than Scale, including a nested child, makes parsing fail.
      if (reader.Name != "Scale")
        throw new XmlException("Failed to read scale XML: Expected 'Scale' element");

      xResDpi = GetDoubleAttribute(reader, "XDPI");
      // A missing YDPI or YScale falls back to the X value, matching MakeXml, which omits Y when
      // it is equal.
      yResDpi = GetDoubleAttribute(reader, "YDPI", xResDpi);
      xScale = GetDoubleAttribute(reader, "XScale");
      yScale = GetDoubleAttribute(reader, "YScale", xScale);
      unit = GetUnitAttribute(reader, "ScaleUnit");

      length1 = GetDoubleAttribute(reader, "ScaleRatioLength1", 0.0);
      length2 = GetDoubleAttribute(reader, "ScaleRatioLength2", 0.0);
      unit1 = GetUnitAttribute(reader, "ScaleRatioUnit1", TiffDocument.Units.None);
      unit2 = GetUnitAttribute(reader, "ScaleRatioUnit2", TiffDocument.Units.None);

      // Ignore this ratio if it doesn't really specify a ratio
      if (length1 == length2 && unit1 == unit2)
        length1 = length2 = 0;

      // The ratio is active only when both lengths are non-zero; a missing length defaults to 0
      // and so disables it.
      has2ndScale = length1 != 0 && length2 != 0;
    }

    private double GetDoubleAttribute(XmlReader reader, string name)
    {
      string attribute = reader.GetAttribute(name);
      if (attribute == null)
        throw new XmlException($"Failed to read XML: Expected '{name}' attribute");

      return MakeDouble(attribute, name);
    }

    private double GetDoubleAttribute(XmlReader reader, string name, double defaultValue)
    {
      string attribute = reader.GetAttribute(name);
      if (attribute == null)
        return defaultValue;

      return MakeDouble(attribute, name);
    }

    private static double MakeDouble(string rawValue, string attributeName)
    {
      double value;
      // TryParse uses the current culture, as does ToString in Write, so the XML round-trips only
      // under the same culture.
      if (!double.TryParse(rawValue, out value))
        throw new XmlException($"Failed to read XML: '{rawValue}' is not valid for floating-point attribute {attributeName}");
      return value;
    }


    private TiffDocument.Units GetUnitAttribute(XmlReader reader, string name)
    {
      string attribute = reader.GetAttribute(name);
      if (attribute == null)
        throw new XmlException($"Failed to read XML: Expected '{name}' attribute");

      return MakeUnit(attribute, name);
    }

    private TiffDocument.Units GetUnitAttribute(XmlReader reader, string name, TiffDocument.Units defaultValue)
    {
      string attribute = reader.GetAttribute(name);
      if (attribute == null)
        return defaultValue;

      return MakeUnit(attribute, name);
    }

    private TiffDocument.Units MakeUnit(string rawValue, string attributeName)
    {
      int intValue;
      if (!int.TryParse(rawValue, out intValue))
        throw new XmlException($"Failed to read XML: '{rawValue}' is not valid for integer attribute {attributeName}");
      // Any integer is accepted and cast, even one with no matching Units member.
      return (TiffDocument.Units)intValue;
    }


    private void MakeXml(XmlWriter writer)
    {
      writer.WriteStartElement("Scale");
      Write(writer, "XScale", xScale);
      if (yScale != xScale)
        Write(writer, "YScale", yScale);
      Write(writer, "ScaleUnit", unit);
      Write(writer, "XDPI", xResDpi);
      if (yResDpi != xResDpi)
        Write(writer, "YDPI", yResDpi);

      if (has2ndScale)
      {
        Write(writer, "ScaleRatioLength1", length1);
        Write(writer, "ScaleRatioLength2", length2);
        Write(writer, "ScaleRatioUnit1", unit1);
        Write(writer, "ScaleRatioUnit2", unit2);
      }

      writer.WriteEndElement();
      writer.Close();
    }

    private void Write(XmlWriter writer, string name, double value)
    {
      // The default ToString format is used, so the XML string may not reproduce every digit of
      // the value.
      string sValue = value.ToString();
      writer.WriteAttributeString(name, sValue);
    }

    private void Write(XmlWriter writer, string name, TiffDocument.Units unit)
    {
      string sValue = ((int)unit).ToString();
      writer.WriteAttributeString(name, sValue);
    }


    private double xResDpi; // Resolution of the original PDF, in DPI
    private double yResDpi;
    private double xScale; // X scale mapping PDF into .tif
    private double yScale; // Y scale mapping PDF into .tif
    private TiffDocument.Units unit; // Units scale above refers to

    private bool has2ndScale; // Set if we have a ratio that applies to this scale
    private double length1; // Length in terms of unit1
    private TiffDocument.Units unit1 = TiffDocument.Units.None; // Unit for ratio length1
    private double length2; // Length in terms of unit2
    private TiffDocument.Units unit2 = TiffDocument.Units.None; // Unit for ratio length2
  }
}
