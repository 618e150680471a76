/*
 * Sequential-layout pair of an OcrText's byte size and native handle, copied from its OcrSize and
 * TrapezeOcrText properties.
 */
using System.Runtime.InteropServices;

namespace SelvaRen {
	/// <summary>
	/// Mirrors TrapezeAPI.h struct OCRTextData.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct OcrTextDataRec {
		internal readonly int Size;
		internal readonly TrapezeOcrText OcrText;

		internal OcrTextDataRec(OcrText ocrText) {
			this.Size = ocrText.OcrSize;
			this.OcrText = ocrText.TrapezeOcrText;
		}
	}
}
