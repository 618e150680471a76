using System.Collections.Generic;

namespace SelvaRen.Annotations
{
    /// <summary>
    /// The back colour is always stored as partially transparent until FinalizeRedaction makes it
    /// opaque.
    /// </summary>
    public class RectangleRedaction : BaseAnnotation, IAnnotation
    {
        private TrapezeColour _backColour;
        private bool _finalized;

        /// <param name="region">The annotation area (in pixels) that will be covered by the redaction.</param>
        public RectangleRedaction(WinRect region) : this(region, TrapezeColour.Black, null)
        {
        }

        /// <param name="region">The annotation area (in pixels) that will be covered by the redaction.</param>
        /// <param name="backColour">The colour with which the redaction will fill the annotation region.</param>
        public RectangleRedaction(WinRect region, TrapezeColour backColour) : this(region, backColour, null)
        {
        }

        /// <param name="region">The annotation area (in pixels) that will be covered by the redaction.</param>
        /// <param name="backColour">The colour with which the redaction will fill the annotation region.</param>
        /// <param name="groups">Tags used for including or excluding on certain burn-in types.</param>
        public RectangleRedaction(WinRect region, TrapezeColour backColour, List<string> groups) : base(groups)
        {
            Region = region;
            BackColour = backColour;

            // The redaction tag is added on construction, so a rebuilt redaction keeps its group
            // when written and read again.
            Tags.SetIsRedaction(true);
        }

        public WinRect Region { get; private set; }

        public TrapezeColour BackColour
        {
            get
            {
                return _backColour;
            }
            set
            {
                // This is set before the finalized flag changes, so colours assigned after
                // finalizing are stored opaque.
                var partialTransparency = !_finalized;

                if (value.IsNoColour)
                {
                    // NoColour maps to black, the same as the default constructor's fill.
                    _backColour = new TrapezeColour(0, 0, 0, partialTransparency);
                    return;
                }
                
                _backColour = new TrapezeColour(value.R, value.G, value.B, partialTransparency);
            }
        }

        public override bool IsRedaction
        {
            get
            {
                return true;
            }
        }

        public override RawAnnotation RawAnnotation
        {
            get
            {
                var helper = new AnnotationXmlHelper();

                // The XML is regenerated on every get, so after FinalizeRedaction this getter
                // throws NotImplementedException.
                var type1Node = helper.WriteType1Node(Region, BackColour, _finalized);
                var rawXml = helper.WriteAnnotation(Tags.Groups, type1Node);

                return new RawAnnotation()
                {
                    Groups = Tags.Groups,
                    Xml = rawXml
                };
            }
        }
        
        public override void FinalizeRedaction()
        {
            // Make annotation opaque
            _finalized = true;
            // This mutates the stored colour in place, which only holds if TrapezeColour is a
            // mutable value or reference type.
            _backColour.MakeOpaque();
        }
    }
}
