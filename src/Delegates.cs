/*
 * Declares handler signatures for annotation and command events; each takes the sender and an
 * event-argument object. Begin-drag, editing and sizing share AnnotationChangingEventArgs, while
 * AnnotationsChangedHandler takes plain EventArgs and so carries no annotation details.
 */
using System;

namespace SelvaRen
{
    public delegate void AddingAutoExemptionCodesHandler(object sender, AddingAutoExemptionCodesEventArgs e);

    public delegate void AnnotationBeginDragHandler(object sender, AnnotationChangingEventArgs eventArgs);

    public delegate void AnnotationChangedHandler(object sender, AnnotationChangedEventArgs eventArgs);

    public delegate void AnnotationCreatedHandler(object sender, AnnotationCreatedEventArgs eventArgs);

    public delegate void AnnotationDeletingHandler(object sender, AnnotationDeletingEventArgs eventArgs);

    public delegate void AnnotationEditingHandler(object sender, AnnotationChangingEventArgs eventArgs);

    public delegate void AnnotationSizingHandler(object sender, AnnotationChangingEventArgs eventArgs);

    public delegate void AnnotationsChangedHandler(object sender, EventArgs eventArgs);

    public delegate void AnnotationsDeletingHandler(object sender, AnnotationsDeletingEventArgs eventArgs);

    public delegate void CommandCompleteHandler(object sender, CommandCompleteEventArgs eventArgs);
}
