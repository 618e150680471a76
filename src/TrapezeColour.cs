using System;
using System.Drawing;

namespace SelvaRen
{
    /** A colour, which can be converted to a 32-bit integer (encoding the R, G and B values into the
     *  lower 24 bits, and encoding the transparency in bit 24 of the integer).
     *  The NoColour property should be used where appropriate (an integer value of -1 signals
     *  the absence of a colour).
     *  Note that in Trapeze colours shown in hexadecimal are ordered B,G,R from the most-significant to
     *  least-significant byte. */
    public struct TrapezeColour
    {
        /** Encoded colour in a 32-bit integer where the least-significant three bytes are the colour
         *  components (red, then green, then blue), and bit 24 of the integer is the
         *  transparency bit. The value -1 represents the absence of a colour. */
        private int encodedColour;

        /// <summary>
        /// Colours are internally encoded as an integer, with the lower three bytes representing the R/G/B
        /// components, and bit 24 signalling transparency. This constant represents this bit.
        /// </summary>
        private const int TransparencyBit = 1 << 24;

        /// <summary>
        /// Colours are internally encoded as an integer, and the NoColour value is encoded as the number
        /// -1, to allow it to be distinguished from valid colour values. This constant represents this value.
        /// </summary>
        private const int CodeForNoColour = -1;

        #region Pre-Defined Colours

        /// <summary>
        /// Gets a colour that represents the absence of a colour. This is used to identify cases in Trapeze
        /// metadata where a colour is not available (e.g. the selected annotation group has no default colour).
        /// <see cref="IsNoColour"/> returns true for this value, and attempts to read its colour values
        /// throw an <see cref="InvalidOperationException"/>.
        /// </summary>
        public static TrapezeColour NoColour
        {
            get
            {
                return new TrapezeColour(CodeForNoColour);
            }
        }

        /// <summary>
        /// Gets a colour that represents an opaque black.
        /// </summary>
        public static TrapezeColour Black
        {
            get
            {
                return new TrapezeColour(0);
            }
        }

        /// <summary>
        /// Gets a colour that represents an opaque white.
        /// </summary>
        public static TrapezeColour White
        {
            get
            {
                // 16777215 is 0x00FFFFFF: all three components at 255, with the transparency bit
                // clear.
                return new TrapezeColour(16777215);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a new TrapezeColour as specified.
        /// </summary>
        /// <param name="r">Specifies the red component of the colour (must be between 0 and 255 inclusive).</param>
        /// <param name="g">Specifies the green component of the colour (must be between 0 and 255 inclusive).</param>
        /// <param name="b">Specifies the blue component of the colour (must be between 0 and 255 inclusive).</param>
        /// <param name="isTransparent">Specifies whether the colour is transparent.
        /// If <c>true</c> the colour is transparent so that background colours are visible through it, if 
        /// <c>false</c> the colour is opaque.</param>
        public TrapezeColour(int r, int g, int b, bool isTransparent)
        {
            // Components are masked to 8 bits, so an out-of-range value wraps rather than
            // throwing; r=300 stores 44. Example: r=0x12, g=0x34, b=0x56 encodes to 0x00563412,
            // blue in the high byte.
            encodedColour = (((b & 0xFF) << 8) | (g & 0xFF)) << 8 | (r & 0xFF);
            if (isTransparent)
            {
                encodedColour |= TransparencyBit;
            }
        }

        /// <summary>
        /// Constructs a new TrapezeColour as specified, with the transparency set to the default value (false).
        /// </summary>
        /// <param name="r">Specifies the red component of the colour (must be between 0 and 255 inclusive).</param>
        /// <param name="g">Specifies the green component of the colour (must be between 0 and 255 inclusive).</param>
        /// <param name="b">Specifies the blue component of the colour (must be between 0 and 255 inclusive).</param>
        public TrapezeColour(int r, int g, int b) : this(r, g, b, false)
        {
        }

        /// <summary>
        /// Constructs a new TrapezeColour to match the specified Windows colour.
        /// This will copy the red, green and blue value from the Windows colour into
        /// this structure. The Windows colour's alpha value is not copied, and instead the default
        /// value (false) is applied for transparency.
        /// </summary>
        /// <param name="windowsColor">Specifies the Windows colour to copy from.</param>
        public TrapezeColour(System.Drawing.Color windowsColor) : this(windowsColor.R, windowsColor.G, windowsColor.B)
        {
        }

        /// <summary>
        /// Internal constructor that constructs a TrapezeColour given a pre-encoded colour.
        /// </summary>
        /// <param name="encodedColour">The colour to construct TrapezeColour from.</param>
        internal TrapezeColour(int encodedColour)
        {
            this.encodedColour = encodedColour;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value that determines whether the instance represents the absence of a colour
        /// (see <see cref="NoColour"/>). If this property returns true, any attempt to read the colour
        /// values will throw an exception.
        /// </summary>
        public bool IsNoColour
        {
            get
            {
                // Only the exact value -1 counts as no colour; any other negative integer passed
                // through the explicit cast is read as a colour.
                return encodedColour == CodeForNoColour;
            }
        }

        /// <summary>
        /// Gets the red component of the colour (an integer ranging from 0 to 255 inclusive).
        /// </summary>
        public int R
        {
            get
            {
                // Reading components of NoColour would otherwise return 255 from the all-ones bit
                // pattern, so the getter throws instead.
                if (IsNoColour) throw new InvalidOperationException("Failed to get red colour value, not a colour.");
                
                return encodedColour & 0x000000FF;
            }
        }

        /// <summary>
        /// Gets the green component of the colour (an integer ranging from 0 to 255 inclusive).
        /// </summary>
        public int G
        {
            get
            {
                if (IsNoColour) throw new InvalidOperationException("Failed to get green colour value, not a colour.");

                return ((encodedColour & 0x0000FF00) >> 8);
            }
        }

        /// <summary>
        /// Gets the blue component of the colour (an integer ranging from 0 to 255 inclusive).
        /// </summary>
        public int B
        {
            get
            {
                if (IsNoColour) throw new InvalidOperationException("Failed to get blue colour value, not a colour.");

                // Blue is in the third byte because the encoding stores components as B,G,R from
                // most to least significant.
                return ((encodedColour & 0x00FF0000) >> 16);
            }
        }

        /// <summary>
        /// Gets a boolean to determine whether the instance represents a colour that allows background colours
        /// to show through (false by default).
        /// </summary>
        public bool IsTransparent
        {
            get
            {
                if (IsNoColour) throw new InvalidOperationException("Failed to get transparency of colour, not a colour.");

                // Bits above 24 are ignored here, so an encoded value with stray high bits still
                // reports only bit 24.
                return (encodedColour & TransparencyBit) == TransparencyBit;
            }
        }

        /// <summary>
        /// Converts the colour into an opaque one by clearing its transparency bit.
        /// </summary>
        public void MakeOpaque()
        {
            if (IsNoColour) throw new InvalidOperationException("Failed to make colour opaque, not a colour.");

            // Only bit 24 is cleared; the colour components are left unchanged.
            encodedColour &= ~TransparencyBit;
        }

        /// <summary>
        /// Converts the colour into a transparent one, where the colour allows background colours to show through.
        /// </summary>
        public void MakeTransparent()
        {
            if (IsNoColour) throw new InvalidOperationException("Failed to make colour transparent, not a colour.");

            encodedColour |= TransparencyBit;
        }

        /// <summary>
        /// Gets a windows-encoded colour that matches this instance (the transparency is not copied).
        /// </summary>
        public Color WindowsColour
        {
            get
            {
                // This goes through R, G and B, so it throws for NoColour; Color.FromArgb with
                // three arguments gives full alpha whatever the transparency bit says.
                return Color.FromArgb(R, G, B);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Converts a Trapeze colour into its integer-encoded format.
        /// </summary>
        /// <param name="c">Colour to convert</param>
        /// <returns>Integer-encoded version of the colour.</returns>
        public static explicit operator Int32(TrapezeColour c)
        {
            // This returns the raw encoding, including -1 for NoColour and the transparency bit,
            // without any validation.
            return c.encodedColour;
        }

        /// <summary>
        /// Converts an integer-encoded colour into a Trapeze colour structure. Invalid colours will be returned,
        /// so check whether colours are valid by examining the <see cref="IsNoColour"/> property first.
        /// </summary>
        /// <param name="i">Integer-encoded colour to convert.</param>
        /// <returns>Colour as a Trapeze colour structure.</returns>
        public static explicit operator TrapezeColour(int i)
        {
            return new TrapezeColour(i);
        }

        /// <summary>
        /// Gets a string represention of this colour, as the encoded value in hexadecimal.
        /// </summary>
        /// <returns>String version of the colour.</returns>
        public override string ToString()
        {
            // For example, opaque white prints as 00FFFFFF and NoColour prints as FFFFFFFF.
            return encodedColour.ToString("X8");
        }

        #endregion
    }
}
