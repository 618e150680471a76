namespace SelvaRen.Annotations
{
	/// <summary>
	/// An annotation on a page.
	/// </summary>
	public interface IAnnotation
	{
		/// <summary>
		/// The raw data of the annotation.
		/// </summary>
		RawAnnotation RawAnnotation { get; }
	}
}
