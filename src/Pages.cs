using System;
using System.Drawing.Imaging;

namespace SelvaRen
{
	/// <summary>
	/// Specifies the content of a PDF page.
	/// </summary>
	public enum PDFContentType: byte
	{
		/// <summary>
		/// No content is available.
		/// </summary>
		NoContent = 0x00,

		/// <summary>
		/// The content is images.
		/// </summary>
		Images = 0x01,

		/// <summary>
		/// The content is anything else.
		/// </summary>
		OtherContent = 0x02,

		/// <summary>
		/// The content inludes images and anything else.
		/// </summary>
		ImagesAndOtherContent = 0x03,
	}

	/// <summary>
	/// Called for each scanned page with its file path. pageFlags may combine several
	/// ScannedPageFlags bits, so test each bit separately.
	/// </summary>
	internal delegate int PageScannedDelegate(string filePath, ScannedPageFlags pageFlags, IntPtr lParam);
}
