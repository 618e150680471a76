using System;

namespace SelvaRen {
    /// <summary>
    /// Defines the properties of a barcode page annotation.
    /// </summary>
    public class Barcode {
        /// <summary>
        /// Defines a new barcode with the given text which is searchable in the
        /// image.
        /// </summary>
        /// <param name="text">The text of the barcode.</param>
        public Barcode(string text) {
            // Null and empty text are stored without any check.
            this.Text = text;
        }

        /// <summary>
        /// The barcode's text suitable to be searched with Trapeze Doc Find.
        /// </summary>
        public String Text { get; private set; }
    }
}
