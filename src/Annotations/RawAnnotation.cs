using System.Collections.Generic;

namespace SelvaRen.Annotations
{
    /// <summary>
    /// Raw annotation details, suitable for passing to an annotation-unaware Trapeze service.
    /// </summary>
    public class RawAnnotation
    {
        /// <summary>
        /// Gets or sets the annotation's raw annotation XML.
        /// </summary>
        /// <remarks>
        /// This is expected to be Trapeze-compatible.
        /// </remarks>
        public string Xml { get; set; }
        /// <summary>
        /// Gets or sets the annotation's groups.
        /// </summary>
        public List<string> Groups { get; set; }
    }
}
