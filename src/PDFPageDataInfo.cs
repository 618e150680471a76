using System.Runtime.InteropServices;

namespace SelvaRen
{
	/// <summary>
	/// Structure representing PDF page data info
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct PDFPageDataInfo
	{
		/// <summary>
		/// This is a sequential layout, so the field order fixes the memory layout and must not
		/// change.
		/// </summary>
		internal readonly CompressionMethod compression;
		internal readonly PDFContentType contentType;
		internal readonly ColourType colorType;
		internal readonly int maxDPI;
		internal readonly int minDPI;
	}
}
