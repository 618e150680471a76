/*
 * Wraps an annotation the reader could not interpret and returns the exact raw XML and groups it
 * was built from, so writing reproduces it unchanged.
 */
namespace SelvaRen.Annotations
{
    public class UnknownAnnotation : BaseAnnotation, IAnnotation
    {
        private readonly RawAnnotation _rawAnnotation;

        public UnknownAnnotation(RawAnnotation rawAnnotation) : base(rawAnnotation.Groups)
        {
            _rawAnnotation = rawAnnotation;
        }

        public override RawAnnotation RawAnnotation
        {
            get
            {
                return _rawAnnotation;
            }
        }
    }

}
