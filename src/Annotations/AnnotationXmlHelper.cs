/*
 * Reads and writes the annotations XML, reading in two passes. ReadAnnotations first walks the
 * document and stores the outer XML of each <Annotation> under <Annotations>. It then parses each
 * stored string with a fresh reader, dispatching every node by name to a handler that tracks open
 * elements on _elementNames and fills the per-entry fields. When a shape element closes directly
 * inside <Annotation>, a RectangleRedaction or an UnknownAnnotation holding the raw XML is added
 * to _annotations. Writing builds strings: WriteType1Node and WriteAnnotation compose one entry,
 * and WriteAnnotations wraps each annotation's raw XML in the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using MIVITIX_Logging;

namespace SelvaRen.Annotations
{
    public partial class AnnotationXmlHelper
    {
        /// <summary>
        /// Deserialize all annotations from a Trapeze-produced annotations XML string.
        /// </summary>
        public ICollection<IAnnotation> ReadAnnotations(string xml)
        {
            Log.Verbose("Reading annotations from XML");

            // Null or empty input returns a new empty list without touching _annotations.
            if (string.IsNullOrEmpty(xml))
            {
                Log.Verbose("XML is missing, returning empty list of annotations");
                return new List<IAnnotation>();
            }

            var settings = new XmlReaderSettings();

            // With default settings the reader does not skip white space or comments;
            // ReadAnnotationsNode skips white space and the declaration itself.
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                // Read <Annotations> node
                var hasNode = reader.Read();
                while (hasNode)
                {
                    // Checked before dispatch because HandleAnnotationNode's ReadOuterXml leaves
                    // the reader on the node after </Annotation>, and calling Read again would
                    // skip that node, which may be the next <Annotation>.
                    var isAnnotation = reader.NodeType == XmlNodeType.Element && reader.Name == AnnotationNodeName;

                    ReadAnnotationsNode(reader);

                    // Reading an annotation's outer XML already moves on to the next node
                    hasNode = isAnnotation ? !reader.EOF : reader.Read();
                }
            }

            // Second pass: each entry is parsed on its own reader, with _xml set first so that
            // CreateAnnotation records the entry's full XML.
            foreach (var item in _annotationXmlList)
            {
                _xml = item;

                ReadAnnotation(item);
            }

            // Returns the instance's own list, not a copy.
            return _annotations;
        }

        /// <summary>
        /// Serialize the given annotations as a Trapeze-compatible annotations XML string.
        /// </summary>
        public string WriteAnnotations(ICollection<IAnnotation> annotations)
        {
            var annotationsXml = "";

            foreach (var annotation in annotations)
            {
                // Each annotation's RawAnnotation.Xml is appended with a two-space indent and a
                // newline; an empty collection yields a root with no children.
                annotationsXml = $"{annotationsXml}  {annotation.RawAnnotation.Xml}\n";
            }

            return $@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<Annotations>
{annotationsXml}</Annotations>";
        }

        /// <summary>
        /// Serialize the given details to a Trapeze-compatible annotation XML string.
        /// </summary>
        public string WriteAnnotation(List<string> groups, string typeNodeXml)
        {
            // WriteGroupsNode returns "" for an empty list, which leaves an indented blank line
            // where <Groups> would be.
            var groupsNodeXml = WriteGroupsNode(groups);

            return $@"  <Annotation>
    {groupsNodeXml}
    {typeNodeXml}  </Annotation>
";
        }

        /// <summary>
        /// Serialize the given details as a Trapeze-compatible redaction annotation <Type1> XML string.
        /// </summary>
        public string WriteType1Node(WinRect region, TrapezeColour backColour)
        {
            return WriteType1Node(region, backColour, false);
        }

        /// <summary>
        /// Serialize the given details as a Trapeze-compatible redaction annotation <Type1> XML string.
        /// </summary>
        /// <remarks>
        /// If <paramref name="finalizedRedaction"/> is True, the backColour must not be partially transparent.
        /// </remarks>
        public string WriteType1Node(WinRect region, TrapezeColour backColour, bool finalizedRedaction)
        {
            // RectangleRedaction.RawAnnotation passes its finalized flag here, so after
            // FinalizeRedaction has run, reading that property raises this exception.
            if (finalizedRedaction)
            {
                throw new NotImplementedException("WriteType1Node: Finalized redactions are not supported in Trapeze annotations xml");
            }
            
            // These are the X, Y, Width and Height attributes HandleRectangleNode reads back. The
            // text after '#' is whatever TrapezeColour produces when interpolated.
            return $@"    <Type1 X=""{region.X}"" Y=""{region.Y}"" Width=""{region.Width}"" Height=""{region.Height}"" BackColor=""#{backColour}"">
    </Type1>
";
        }

        //----------------
        // DATA READING
        //----------------

        // Single extant annotation
        private void ReadAnnotation(string xml)
        {
            var settings = new XmlReaderSettings();

            // Groups start empty for each entry, so an <Annotation> without <Groups> does not
            // inherit a previous entry's groups.
            _groups = new List<string>();
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                // Every node, including end elements and text, goes through ReadAnnotationNode,
                // and the handlers act on the node type themselves.
                while (reader.Read())
                {
                    ReadAnnotationNode(reader);
                }
            }
        }

        private void ReadAnnotationNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            // White space and the declaration carry nothing. Text and comment nodes match no name,
            // so they fall to the unknown handler, which only logs them.
            if (type == XmlNodeType.Whitespace || type == XmlNodeType.XmlDeclaration)
            {
                return;
            }

            switch (name)
            {
                // This is the root node
                case AnnotationNodeName:
                    HandleRootAnnotationNode(reader);
                    break;

                // Groups
                case GroupsNodeName:
                    HandleGroupsNode(reader);
                    break;
                case GroupNodeName:
                    HandleGroupNode(reader);
                    break;

                // Graphic types
                case Type1NodeName:     // Rectangle Redaction
                case Type7NodeName:     // Ellipse
                case Type12NodeName:    // Ellipse Redaction
                case Type18NodeName:    // Rectangle
                case Type19NodeName:    // Filled Rectangle
                case Type22NodeName:    // Hollow Rectangle
                case Type28NodeName:    // Filled Ellipse
                case Type31NodeName:    // Hollow Ellipse
                    // All eight shape names share one handler, which reads attributes according to
                    // the name and decides the annotation type when the shape closes.
                    HandleRectangleNode(reader);
                    break;

                default:
                    // Any other element is logged and, when it closes directly inside
                    // <Annotation>, becomes an UnknownAnnotation.
                    HandleUnknownAnnotationNode(reader);
                    break;
            }
        }

        private void HandleRootAnnotationNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    // Could be empty but whatever
                    if (!reader.IsEmptyElement)
                    {
                        // Only a non-empty element will later produce an end element, so only then
                        // is it pushed; an empty <Annotation/> leaves the stack unchanged.
                        OpeningNode(name);
                    }

                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        private void HandleGroupsNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    // Groups are reset per <Groups> element; an entry without one keeps the
                    // empty list that ReadAnnotation starts it with.
                    _groups = new List<string>();

                    if (!reader.IsEmptyElement)
                    {
                        OpeningNode(name);
                    }

                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        private void HandleGroupNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:

                    // Throws if <Group> is not directly inside <Groups>, for example a <Group>
                    // placed straight under <Annotation>.
                    CheckParentElement(GroupsNodeName, name);

                    // An empty <Group/> has no text and no end element, and adds no group.
                    if (reader.IsEmptyElement)
                    {
                        return;
                    }

                    // Expect to see a text node next
                    OpeningNode(name);

                    // The element's text is consumed here. A <Group></Group> without text adds no
                    // group, and the node read instead is handled as usual.
                    reader.Read();

                    if (reader.NodeType != XmlNodeType.Text)
                    {
                        UnexpectedNodeType(reader.NodeType, reader.Name);
                        // Handing the node back to the dispatcher lets an immediate </Group> pop
                        // the element pushed above, keeping the stack balanced.
                        ReadAnnotationNode(reader);
                        return;
                    }

                    // Example: <Group>Admin</Group> adds "Admin". The reader now sits on the text
                    // node, and the next Read in ReadAnnotation delivers </Group>.
                    _groups.Add(reader.Value);

                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        private void HandleRectangleNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    switch (name)
                    {
                        case Type1NodeName:
                            // Type1 requires all four geometry attributes; a missing or
                            // non-integer one throws XmlException from GetIntAttribute.
                            _x = GetIntAttribute(reader, XAttributeName);
                            _y = GetIntAttribute(reader, YAttributeName);
                            _width = GetIntAttribute(reader, WidthAttributeName);
                            _height = GetIntAttribute(reader, HeightAttributeName);

                            // BackColor is optional and falls back to TrapezeColour.NoColour,
                            // which RectangleRedaction's BackColour setter turns into a colour
                            // with 0, 0, 0 components.
                            _backColour = GetColourAttribute(reader, BackColorAttributeName, TrapezeColour.NoColour);
                            break;

                        case Type7NodeName:
                            // Style and Link are optional, but a Style that is present and not an
                            // integer throws XmlException.
                            _style = HasAttribute(reader, StyleAttributeName) ? GetIntAttribute(reader, StyleAttributeName) : 0;
                            _link = HasAttribute(reader, LinkAttributeName) ? GetStringAttribute(reader, LinkAttributeName) : "";
                            break;

                        case Type12NodeName:
                            _backColour2 = GetColourAttribute(reader, BackColor2AttributeName, TrapezeColour.NoColour);
                            break;

                        case Type18NodeName:
                            _displayBackColour = GetColourAttribute(reader, DisplayBackColorAttributeName, TrapezeColour.NoColour);
                            break;

                        case Type19NodeName:
                        case Type22NodeName:
                        case Type28NodeName:
                        case Type31NodeName:
                            break;

                        default:
                            HandleUnknownAnnotationNode(reader);
                            return;
                    }

                    // The name is pushed even for a self-closing element, because the jump below
                    // pops it again at once.
                    OpeningNode(name);
                    // A self-closing shape has no end element, so it is closed here.
                    if (reader.IsEmptyElement)
                    {
                        goto case XmlNodeType.EndElement;
                    }
                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    // A shape nested inside another element closes without creating anything; only
                    // a shape directly under <Annotation> counts.
                    if (!ParentElementIs(AnnotationNodeName))
                    {
                        return;
                    }

                    // The groups decide the type: with a redaction tag, the stored X, Y, Width,
                    // Height and BackColor build a RectangleRedaction; otherwise the raw XML is
                    // kept as an UnknownAnnotation.
                    if (IsRedaction())
                    {
                        CreateAnnotation(SupportedTypes.RectangleRedaction);
                    }
                    else
                    {
                        CreateAnnotation(SupportedTypes.Unknown);
                    }

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        private void HandleUnknownAnnotationNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    Log.Warning($"Unknown annotation - node \"{name}\" ({type})");

                    OpeningNode(name);
                    // A self-closing element has no end element, so it is closed here.
                    if (reader.IsEmptyElement)
                    {
                        goto case XmlNodeType.EndElement;
                    }
                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    // Each unknown element that closes directly under <Annotation> adds one
                    // UnknownAnnotation, so two such siblings in one entry add two annotations
                    // with the same raw XML.
                    if (ParentElementIs(AnnotationNodeName))
                    {
                        CreateAnnotation(SupportedTypes.Unknown);
                    }

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        /// <summary>
        /// Selects which annotation CreateAnnotation builds.
        /// </summary>
        private enum SupportedTypes
        {
            Unknown,
            RectangleRedaction
        }

        // Set of annotations
        private void ReadAnnotationsNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            if (type == XmlNodeType.Whitespace || type == XmlNodeType.XmlDeclaration)
            {
                return;
            }

            switch (name)
            {
                case AnnotationsNodeName:
                    HandleAnnotationsNode(reader);
                    break;

                case AnnotationNodeName:
                    HandleAnnotationNode(reader);
                    break;

                default:
                    // Any node other than these two names, such as a comment or a stray element,
                    // is only logged here.
                    Log.Warning($"Trapeze: Discarding {type} node \"{name}\"");
                    break;
            }
        }

        private void HandleAnnotationsNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    // A fresh list is created for each <Annotations> start element, and the second
                    // pass in ReadAnnotations iterates it.
                    _annotationXmlList = new List<string>();

                    // Could be empty but whatever
                    if (!reader.IsEmptyElement)
                    {
                        OpeningNode(name);
                    }

                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }

        private void HandleAnnotationNode(XmlReader reader)
        {
            var name = reader.Name;
            var type = reader.NodeType;

            switch (type)
            {
                case XmlNodeType.Element:
                    // Requires the <Annotation> to sit directly inside an <Annotations> element
                    // that was pushed, so it must not be empty.
                    CheckParentElement(AnnotationsNodeName, name);

                    // ReadOuterXml consumes the whole element including its end tag, so this pass
                    // never sees </Annotation> and _elementNames is unchanged by the entry.
                    _annotationXmlList.Add(reader.ReadOuterXml());

                    break;

                case XmlNodeType.EndElement:
                    ClosingNode(name);

                    break;

                default:
                    UnexpectedNodeType(type, name);
                    break;
            }
        }
    }
}
