/*
 * Declares the element and attribute names the reader matches, and the mutable state its reading
 * methods share. The per-entry fields (_xml, _groups, coordinates and colours) are overwritten as
 * each <Annotation> is parsed, so one instance reads entries strictly one after another.
 */
using System.Collections.Generic;

namespace SelvaRen.Annotations
{
    /// <summary>
    /// <para>
    /// Serialization and deserialization of annotations XML used by the Trapeze API.
    /// </para>
    /// </summary>
    public partial class AnnotationXmlHelper
    {
        private const string AnnotationsNodeName = "Annotations";
        private const string AnnotationNodeName = "Annotation";

        private const string GroupsNodeName = "Groups";
        private const string GroupNodeName = "Group";

        private const string Type1NodeName = "Type1";
        private const string Type7NodeName = "Type7";
        private const string Type12NodeName = "Type12";
        private const string Type18NodeName = "Type18";
        private const string Type19NodeName = "Type19";
        private const string Type22NodeName = "Type22";
        private const string Type28NodeName = "Type28";
        private const string Type31NodeName = "Type31";

        private const string XAttributeName = "X";
        private const string YAttributeName = "Y";
        private const string WidthAttributeName = "Width";
        private const string HeightAttributeName = "Height";
        private const string BackColorAttributeName = "BackColor";
        private const string StyleAttributeName = "Style";
        private const string LinkAttributeName = "Link";
        private const string BackColor2AttributeName = "BackColor2";
        private const string DisplayBackColorAttributeName = "DisplayBackColor";

        /// <summary>
        /// Outer XML of each &lt;Annotation&gt; child, in document order; created when the
        /// &lt;Annotations&gt; start element is seen.
        /// </summary>
        private List<string> _annotationXmlList;
        private List<string> _groups;

        private string _xml;
        private int _x;
        private int _y;
        private int _width;
        private int _height;
        private TrapezeColour _backColour;
        private TrapezeColour _backColour2;
        private TrapezeColour _displayBackColour;
        private int _style;
        private string _link;

        /// <summary>
        /// Names of the currently open elements, innermost on top, used to check nesting.
        /// </summary>
        private readonly Stack<string> _elementNames = new Stack<string>();

        /// <summary>
        /// Annotations built so far; ReadAnnotations returns this same list.
        /// </summary>
        private readonly List<IAnnotation> _annotations = new List<IAnnotation>();
    }
}
