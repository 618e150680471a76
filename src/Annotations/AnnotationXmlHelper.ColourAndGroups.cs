/*
 * Converts hex colour attributes for the reader, and writes an entry's groups as an indented
 * <Groups> fragment for WriteAnnotation.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using MIVITIX_Logging;
using System.Globalization;
using System.IO;
using System.Text;

namespace SelvaRen.Annotations
{
    public partial class AnnotationXmlHelper
    {
        private TrapezeColour GetColourAttribute(XmlReader reader, string attributeName, TrapezeColour defaultValue)
        {
            var raw = reader.GetAttribute(attributeName);
            if (raw == null)
            {
                return defaultValue;
            }

            // Strip leading #
            raw = raw.TrimStart('#');

            int value;
            // TrimStart removes every leading '#', then the text is parsed as hex: "#000000" gives
            // 0 and "#FF0000" gives 16711680, which is then cast to TrapezeColour. Bad hex throws
            // ArgumentException instead of falling back to the default.
            if (!int.TryParse(raw, NumberStyles.HexNumber, null, out value))
            {
                throw new ArgumentException($"Unable to parse TrapezeColour value: '{raw}'");
            }

            return (TrapezeColour)value;
        }

        /*
        <?xml version="1.0" encoding="utf-8" ?>
        <Annotations>
            <Annotation>
                <Groups>
                    <Group>Admin</Group>
                    <Group>Master</Group>
                </Groups>
                <Type1 X="1948" Y="437" Width="1158" Height="325" BackColor="#000000">
                </Type1>
            </Annotation>
        </Annotations>
         */
        private string WriteGroupsNode(List<string> groups)
        {
            // An empty list writes no <Groups> element at all.
            if (groups.Count == 0)
            {
                return "";
            }

            using (var memoryStream = new MemoryStream())
            using (var xmlWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false))
            {
                Formatting = Formatting.Indented
            })
            {
                xmlWriter.WriteStartElement(GroupsNodeName);
                foreach (var group in groups)
                {
                    xmlWriter.WriteElementString(GroupNodeName, group);
                }
                xmlWriter.WriteEndElement();

                xmlWriter.Flush();
                // Closing flushes the writer before the buffer is read, and MemoryStream.ToArray
                // still works after the stream is closed. No declaration or BOM is written, so the
                // string starts at <Groups>.
                xmlWriter.Close();

                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }
    }
}
