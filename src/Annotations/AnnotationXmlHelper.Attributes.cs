/*
 * Reads and writes typed XML attribute values, and holds the element-stack checks and annotation
 * construction used while one annotation entry is read. Each Get method comes in two forms.
 * Without a default it throws XmlException when the attribute is absent or fails to parse; with a
 * default it returns that default in both cases. Each SetAttribute overload that takes a default
 * writes nothing when the value equals it, so a reader using the same default gets the value back.
 * The private parsers trim the text (except for GUIDs) and return null on failure. OpeningNode and
 * ClosingNode push and pop _elementNames, which CheckParentElement and ParentElementIs read to
 * validate nesting.
 */
using System.Xml;
using MIVITIX_Logging;
using System;
using System.Globalization;

namespace SelvaRen.Annotations
{
    public partial class AnnotationXmlHelper
    {
        //------------
        // READ XML
        //------------

        public static bool HasAttribute(XmlReader reader, string attributeName)
        {
            // GetAttribute returns null only when the attribute is absent from the current node;
            // an attribute that is present with an empty value counts as present.
            var value = reader.GetAttribute(attributeName);
            return value != null;
        }

        public static string GetStringAttribute(XmlReader reader, string attributeName)
        {
            var value = reader.GetAttribute(attributeName);

            // An empty attribute value passes this check and is returned as an empty string, not
            // rejected.
            if (value == null)
            {
                throw new XmlException($"XMLHelper: Required attribute \"{attributeName}\" not found");
            }

            return value;
        }

        /// <summary>
        /// Present text is returned unchanged, so an empty value is returned as "" rather than
        /// replaced by defaultValue.
        /// </summary>
        public static string GetStringAttribute(XmlReader reader, string attributeName, string defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            return raw;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, string value)
        {
            writer.WriteAttributeString(attributeName, value);
        }

        /// <summary>
        /// Pairs with the defaulted reader: an omitted attribute reads back as the same default, so
        /// value "a" with default "a" writes nothing.
        /// </summary>
        public static void SetAttribute(XmlWriter writer, string attributeName, string value, string defaultValue)
        {
            if (value == defaultValue)
            {
                return;
            }

            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// Built on the required string reader, so a missing attribute throws its "not found"
        /// XmlException before parsing; text GetBool cannot map, such as "maybe", throws the
        /// invalid-value XmlException.
        /// </summary>
        public static bool GetBoolAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetBool(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for boolean attribute {attributeName}");
            }

            return value.Value;
        }

        /// <summary>
        /// Missing and unparsable text both yield defaultValue: Flag="Y" with default false returns
        /// true, while Flag="maybe" returns false.
        /// </summary>
        public static bool GetBoolAttribute(XmlReader reader, string attributeName, bool defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetBool(raw);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, bool value)
        {
            // Writes lowercase "true" or "false", both of which GetBool reads back.
            writer.WriteAttributeString(attributeName, value ? "true" : "false");
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, bool value, bool defaultValue)
        {
            if (value == defaultValue)
            {
                return;
            }
            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// Example: Width=" 1158 " is trimmed to "1158" and returns 1158; "11.5", or a value beyond
        /// int.MaxValue, fails TryParse and throws XmlException.
        /// </summary>
        public static int GetIntAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetInt(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for integer attribute {attributeName}");
            }

            return value.Value;
        }

        /// <summary>
        /// Same fallback rule as the bool reader: absent or unparsable text returns defaultValue,
        /// never an exception.
        /// </summary>
        public static int GetIntAttribute(XmlReader reader, string attributeName, int defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetInt(raw);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, int value)
        {
            // int.ToString() formats with the current culture, unlike the double setter, which
            // formats invariantly.
            writer.WriteAttributeString(attributeName, value.ToString());
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, int value, int defaultValue)
        {
            if (value == defaultValue)
            {
                return;
            }

            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// GetFloat parses with the invariant culture and NumberStyles.Float, so "1.5", "-2" and
        /// "1e3" are accepted, but a comma decimal such as "1,5" throws XmlException.
        /// </summary>
        public static float GetFloatAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetFloat(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for float attribute {attributeName}");
            }

            return value.Value;
        }

        public static float GetFloatAttribute(XmlReader reader, string attributeName, float defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetFloat(raw);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        /// <summary>
        /// Same parsing rules as the float reader, at double precision.
        /// </summary>
        public static double GetDoubleAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetDouble(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for double attribute {attributeName}");
            }

            return value.Value;
        }

        public static double GetDoubleAttribute(XmlReader reader, string attributeName, double defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetDouble(raw);
            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, double value)
        {
            // Invariant formatting writes "0.5" under any current culture, matching GetDouble's
            // invariant parsing. There is no float overload: a float argument binds here through
            // the implicit float-to-double conversion.
            writer.WriteAttributeString(attributeName, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, double value, double defaultValue)
        {
            // Don't write the attribute if not required
            if (value == defaultValue)
            {
                // This is an exact == comparison, and NaN never equals NaN, so a NaN value is
                // always written even when the default is NaN.
                return;
            }

            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// new Guid(string) accepts several layouts, such as hyphenated, braced or plain 32 hex
        /// digits; any other text throws XmlException.
        /// </summary>
        public static Guid GetGuidAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetGuid(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for GUID attribute {attributeName}");
            }

            return value.Value;
        }

        /// <summary>
        /// Absent or unparsable GUID text returns defaultValue.
        /// </summary>
        public static Guid GetGuidAttribute(XmlReader reader, string attributeName, Guid defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetGuid(raw);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, Guid value)
        {
            // "D" writes 32 hex digits in hyphenated 8-4-4-4-12 groups, a layout GetGuid accepts.
            writer.WriteAttributeString(attributeName, value.ToString("D"));
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, Guid value, Guid defaultValue)
        {
            if (value == defaultValue)
            {
                return;
            }

            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// Required form: a missing attribute, or text that DateTime.TryParse rejects, throws
        /// XmlException.
        /// </summary>
        public static DateTime GetDateTimeAttribute(XmlReader reader, string attributeName)
        {
            var raw = GetStringAttribute(reader, attributeName);
            var value = GetDateTime(raw);

            if (!value.HasValue)
            {
                throw new XmlException($"XMLHelper: Invalid value \"{raw}\" for DateTime attribute {attributeName}");
            }

            return value.Value;
        }

        public static DateTime GetDateTimeAttribute(XmlReader reader, string attributeName, DateTime defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);

            if (raw == null)
            {
                return defaultValue;
            }

            var value = GetDateTime(raw);

            if (!value.HasValue)
            {
                return defaultValue;
            }

            return value.Value;
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, DateTime value)
        {
            // "o" writes the round-trip ISO 8601 form with fractional seconds, plus a Z or offset
            // suffix for UTC or local values; GetDateTime reads that suffix back through
            // RoundtripKind.
            writer.WriteAttributeString(attributeName, value.ToString("o"));
        }

        public static void SetAttribute(XmlWriter writer, string attributeName, DateTime value, DateTime defaultValue)
        {
            // DateTime == compares ticks only, not Kind, so a UTC value with the same ticks as a
            // local default is not written.
            if (value == defaultValue)
            {
                return;
            }

            SetAttribute(writer, attributeName, value);
        }

        /// <summary>
        /// Matching is case-insensitive after trimming: " YES " gives true, "0" gives false, and
        /// "2" gives null. The shown callers pass only strings already checked for null.
        /// </summary>
        private static bool? GetBool(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide a boolean-valued string.");
            }

            switch (rawValue.Trim().ToLower())
            {
                case "true":
                case "yes":
                case "y":
                case "1":
                    return true;
                case "false":
                case "no":
                case "n":
                case "0":
                    return false;
                default:
                    return null;
            }
        }

        private static int? GetInt(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide an integer-valued string.");
            }

            int value;

            // With no style or culture given, int.TryParse allows surrounding white space and a
            // leading sign, but no decimal point or thousands separator.
            if (!int.TryParse(rawValue.Trim(), out value))
            {
                return null;
            }

            return value;
        }

        private static float? GetFloat(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide a number-valued string.");
            }

            float value;

            if (!float.TryParse(rawValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }

            return value;
        }

        private static double? GetDouble(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide a number-valued string.");
            }

            double value;

            if (!double.TryParse(rawValue.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return null;
            }

            return value;
        }

        private static Guid? GetGuid(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide a GUID-valued string.");
            }

            // The Guid constructor throws on malformed text; every exception becomes null, so each
            // caller chooses between throwing and its default. The text is passed in without
            // trimming.
            try
            {
                return new Guid(rawValue);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static DateTime? GetDateTime(string rawValue)
        {
            if (rawValue is null)
            {
                throw new ArgumentNullException(nameof(rawValue), "XMLHelper: Please provide a DateTime-valued string.");
            }

            DateTime value;
            // The current culture's date formats apply, and ISO 8601 text also parses.
            // RoundtripKind sets Kind from a Z or offset suffix, so a value written by the "o"
            // setter reads back with its original Kind.
            var success = DateTime.TryParse(
                rawValue.Trim(),
                CultureInfo.CurrentCulture,
                DateTimeStyles.RoundtripKind,
                out value);

            if (!success)
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Whether the entry is a redaction depends on the groups gathered for the entry being
        /// read, not on its element name.
        /// </summary>
        private bool IsRedaction()
        {
            return AnnotationTags.HasRedactionTag(_groups);
        }

        // Create resulting annotation
        private void CreateAnnotation(SupportedTypes type)
        {
            // Captures the current entry's groups list and its complete outer <Annotation> XML,
            // which ReadAnnotations stores in _xml before parsing the entry.
            var rawAnnotation = new RawAnnotation
            {
                Groups = _groups,
                Xml = _xml,
            };

            switch (type)
            {
                case SupportedTypes.Unknown:
                    _annotations.Add(new UnknownAnnotation(rawAnnotation));
                    break;

                case SupportedTypes.RectangleRedaction:
                    // The rectangle is built as X, Y, X+Width, Y+Height. For X=1948, Y=437,
                    // Width=1158 and Height=325 the arguments are 1948, 437, 3106 and 762.
                    var region = new WinRect(_x, _y, _x + _width, _y + _height);
                    var annotation = new RectangleRedaction(region, _backColour, rawAnnotation.Groups);
                    _annotations.Add(annotation);
                    break;

                default:
                    // Reached only for an enum value that has no case above.
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// Handlers push an element's name when they open it, and ClosingNode pops it when the
        /// matching end element arrives.
        /// </summary>
        private void OpeningNode(string name)
        {
            Log.Verbose($"Reading XML: start \"{name}\" element");
            _elementNames.Push(name);
        }

        private void ClosingNode(string name)
        {
            Log.Verbose($"Reading XML: end \"{name}\" element");
            // An end element with nothing open, or one whose name differs from the top of the
            // stack, means the nesting is inconsistent, and InvalidOperationException is thrown.
            if (_elementNames.Count == 0)
            {
                throw new InvalidOperationException($"Found \"{name}\" closing node with no element open");
            }

            var openElementName = _elementNames.Peek();

            if (name != openElementName)
            {
                throw new InvalidOperationException(
                    $"Found \"{name}\" closing node while expecting \"{openElementName}\"");
            }

            _elementNames.Pop();
        }

        /// <summary>
        /// Checks that the element just read sits directly inside expectedParentName by reading the
        /// top of the stack. It has to run before the child itself is pushed.
        /// </summary>
        private void CheckParentElement(string expectedParentName, string childName)
        {
            if (expectedParentName == null)
            {
                throw new ArgumentNullException(nameof(expectedParentName));
            }
            if (_elementNames.Count == 0)
            {
                throw new InvalidOperationException($"Found \"{childName}\" node with no parent");
            }

            var parentName = _elementNames.Peek();

            if (parentName != expectedParentName)
            {
                throw new InvalidOperationException($"Found \"{childName}\" node in {parentName} element");
            }

            Log.Verbose($"\"{childName}\" element is child of \"{parentName}\" element, as expected");
        }

        /// <summary>
        /// Called after a shape's end element has been popped, so the top of the stack is the
        /// shape's container; only a shape directly inside &lt;Annotation&gt; produces an
        /// annotation.
        /// </summary>
        private bool ParentElementIs(string name)
        {
            if (name is null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (_elementNames.Count == 0)
            {
                throw new InvalidOperationException("No parent");
            }

            return _elementNames.Peek() == name;
        }

        /// <summary>
        /// Only logs the node; it is otherwise ignored and reading goes on.
        /// </summary>
        private void UnexpectedNodeType(XmlNodeType nodeType, string nodeName)
        {
            Log.Verbose($"Reading XML: Unexpected \"{nodeType}\" node \"{nodeName}\"");
        }
    }
}
