/*
 * Builds an annotation's tag set from its group strings and makes sure it has an id: when no valid
 * id tag is present, a new Guid is generated and written into the tags. Subclasses supply the raw
 * annotation and may report being a redaction.
 */
using System;
using System.Collections.Generic;

namespace SelvaRen.Annotations
{
    public abstract class BaseAnnotation
    {
        private Guid _id;

        // ReSharper disable once MemberCanBePrivate.Global
        protected BaseAnnotation(List<string> annotationGroups)
        {
            Tags = new AnnotationTags(annotationGroups);

            _id = Tags.GetAnnotationId();
            // Empty means the id tag was missing or not a valid Guid.
            if (_id == Guid.Empty)
            {
                SetId();
            }
        }

        protected AnnotationTags Tags { get; }

        public Guid Id => _id;

        // ReSharper disable once MemberCanBePrivate.Global
        public abstract RawAnnotation RawAnnotation { get; }

        public virtual bool IsRedaction => false;

        public virtual void FinalizeRedaction()
        {
            // Throws only for subclasses that report a redaction without overriding this method.
            if (IsRedaction)
            {
                throw new NotSupportedException("Finalizing a redaction is not supported by this annotation type");
            }
        }

        private void SetId()
        {
            _id = Guid.NewGuid();
            // Storing the id as a tag lets a tag set rebuilt from these groups read back the same
            // id.
            Tags.SetAnnotationId(_id);
        }
    }
}
