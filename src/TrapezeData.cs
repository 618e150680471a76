using System.Runtime.InteropServices;

namespace SelvaRen
{
    #region Structs for Tiff/Image operations

    /// <summary>
    /// Represents information about a file for use when opening it.
    /// </summary>
    internal struct FileOpenInfo
    {
        /// <summary>
        /// The size of the datastructure in bytes.
        /// </summary>
        private short size;

        private string filePath;

        private bool readOnly;

        private uint pageNum;

        public FileOpenInfo(string filePath, bool readOnly, int pageNum)
            : this()
        {

            // The size is measured on the struct itself after the chained default constructor
            // runs, so the native side receives the marshalled byte size.
            this.size = (short)Marshal.SizeOf(this);
            this.filePath = filePath;
            this.readOnly = readOnly;
            // A negative page number becomes a very large unsigned value, because the cast does no
            // range check.
            this.pageNum = (uint)pageNum;
        }
    }
    #endregion

    #region Structs for Controlling Reasons for Exemption

    /// <summary>
    /// A structure that represents exemption code dialog information in Trapeze, including the
    /// codes and descriptions as well as whether to show the line in the dialog.
    /// </summary>
    public struct TrapezeExemptionCodes : System.IDisposable
    {
        /// <summary>
        /// Determines whether to show the exemption code dialog line in the dialog.
        /// </summary>
        private bool showLine;

        /// <summary>
        /// The exemption codes and description pairs passed to Trapeze.
        /// </summary>
        private WinHandle hCodeDescriptionPairs;

        /// <summary>
        /// The parent window.
        /// </summary>
        private System.IntPtr hParentWindow;

        #region Interop API
        /// <summary>Gets exemption codes from a pointer, copying them to a new structure</summary>
        /// <param name="pExemptionCodes"></param>
        /// <returns></returns>
        public static TrapezeExemptionCodes FromPointer(System.IntPtr pExemptionCodes)
        {
            // We're not responsible for freeing the pointer passed to us, so copy its contents
            // to a new structure.
            TrapezeExemptionCodes result = (TrapezeExemptionCodes)
                Marshal.PtrToStructure(pExemptionCodes, typeof(TrapezeExemptionCodes));
            // Takes ownership of the memory handles (frees them later)
            result.hCodeDescriptionPairs.Accept();
            return result;
        }

        public static TrapezeExemptionCodes MakeTrapezeExemptionCodes(bool showLine,
            System.IntPtr pCodeDescriptionPairs, int pairsSize, int libCallDepth)
        {
            return new TrapezeExemptionCodes
            {
                showLine = showLine,
                hCodeDescriptionPairs = CopyPointerToHandle(pCodeDescriptionPairs, pairsSize,
                    "Exemption code description pairs", libCallDepth + 1),
                hParentWindow = System.IntPtr.Zero
            };
        }

        /// <summary>Copies memory from a pointer into a newly allocated memory handle.</summary>
        private static WinHandle CopyPointerToHandle(System.IntPtr pSource, int pairsSize, string purpose,
            int libCallDepth)
        {
            libCallDepth++;
            WinHandle result = new WinHandle(pairsSize, false, purpose, libCallDepth);
            // When the size is zero, the handle is left unlocked and nothing is copied, so pSource
            // is never read.
            if (pairsSize == 0)
            {
                // Memory handle will be NULL, no memory to copy.
                return result;
            }
            System.IntPtr pDest = result.Lock();
            try
            {
                // The lock is taken first so that pDest is a usable address; the finally block
                // releases the lock even if the copy fails.
                Windows.CopyMemory(pDest, pSource, pairsSize);
            }
            finally
            {
                result.Unlock();
            }
            return result;
        }
        #endregion

        #region .NET-friendly API

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvaRen.TrapezeExemptionCodes"/> struct.
        /// </summary>
        /// <param name="codes">Codes.</param>
        /// <param name="descriptions">Descriptions.</param>
        /// <param name="showLine">If set to <c>true</c> show line.</param>
        public TrapezeExemptionCodes(System.Collections.Generic.List<string> codes,
            System.Collections.Generic.List<string> descriptions, bool showLine)
        {
            const int libCallDepth = 1;
            // Codes and descriptions are written as alternating strings, so unequal lengths would
            // shift every later pair.
            if (codes.Count != descriptions.Count)
            {
                throw new System.ArgumentException("Failed to create exemption code dialog info: "
                                            + "code and description lists of different lengths");
            }
            this.showLine = showLine;

            // Initialise to NULL.
            hParentWindow = System.IntPtr.Zero;
            // Example: codes [A,B] with descriptions [x,y] become "A\0x\0B\0y\0\0".
            string multiString = WriteTrapezeData(codes, descriptions);
            hCodeDescriptionPairs = WinHandle.MakeAnsiStringHandle(multiString,
                "exemption code pairs", libCallDepth);
            MIVITIX_Logging.Log.Verbose(string.Format("Created dialog info for {0} exemption codes.", codes.Count), 1);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SelvaRen.TrapezeExemptionCodes"/> struct.
        /// </summary>
        public TrapezeExemptionCodes(bool showLine)
            : this(new System.Collections.Generic.List<string>(), new System.Collections.Generic.List<string>(),
                showLine)
        {
        }

        /// <summary>
        /// Gets or sets a value indicating whether the exemption code dialog should show its fixed
        /// exemption code line.
        /// </summary>
        /// <value><c>true</c> if show line; otherwise, <c>false</c>.</value>
        public bool ShowLine
        {
            get
            {
                return this.showLine;
            }

            set
            {
                this.showLine = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="SelvaRen.WinHandle"/> containing the pairs.
        /// </summary>
        /// <value>The pairs handle.</value>
        public SelvaRen.WinHandle PairsHandle
        {
            get
            {
                return this.hCodeDescriptionPairs;
            }
        }

        internal void UpdatePairsHandle(SelvaRen.WinHandle oldPairsHandle)
        {
            hCodeDescriptionPairs.Update(oldPairsHandle);
        }

        internal System.IntPtr ParentWindow
        {
            set { this.hParentWindow = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="SelvaRen.TrapezeExemptionCodes"/> has
        /// any code values.
        /// </summary>
        /// <value><c>true</c>, if any code values are defined; otherwise, <c>false</c>.</value>
        public bool HasValues()
        {
            // A freed handle is treated as having no pairs instead of being locked.
            if (hCodeDescriptionPairs.IsFreed)
            {
                return false;
            }
            System.IntPtr pPairs = hCodeDescriptionPairs.Lock();
            try
            {
                return HasValues(pPairs);
            }
            finally
            {
                hCodeDescriptionPairs.Unlock();
            }
        }

        /// <summary>
        /// Gets the code and description values.
        /// </summary>
        /// <param name="codes">Codes.</param>
        /// <param name="descriptions">Descriptions.</param>
        public void GetValues(out System.Collections.Generic.List<string> codes,
            out System.Collections.Generic.List<string> descriptions)
        {
            if (hCodeDescriptionPairs.IsFreed)
            {
                // A freed handle produces two empty lists rather than throwing.
                ReadTrapezeData(System.IntPtr.Zero, out codes, out descriptions);
                return;
            }
            System.IntPtr pPairs = hCodeDescriptionPairs.Lock();
            try
            {
                ReadTrapezeData(pPairs, out codes, out descriptions);
            }
            finally
            {
                hCodeDescriptionPairs.Unlock();
            }
        }

        /// <summary>
        /// Clone this instance.
        /// </summary>
        /// <returns></returns>
        internal TrapezeExemptionCodes Clone()
        {
            System.Collections.Generic.List<string> codes;
            System.Collections.Generic.List<string> descriptions;
            this.GetValues(out codes, out descriptions);
            // A new handle is built from the values that were read back, so the clone never shares
            // memory with this instance.
            return new TrapezeExemptionCodes(codes, descriptions, this.ShowLine);
        }

        /// <summary>
        /// Determines whether this instance has values for the specified multiStringPointer.
        /// </summary>
        /// <param name="multiStringPointer">Multi string pointer.</param>
        private static bool HasValues(System.IntPtr multiStringPointer)
        {
            if (multiStringPointer == System.IntPtr.Zero)
            {
                // No pairs defined.
                return false;
            }
            // Only the first string is checked; an empty first string is the multi-string
            // terminator.
            return (Marshal.PtrToStringAnsi(multiStringPointer).Length > 0);
        }

        /// <summary>
        /// Reads the trapeze data.
        /// </summary>
        /// <returns>The trapeze data.</returns>
        /// <param name="multiStringPointer">Multi string pointer.</param>
        private static void ReadTrapezeData(System.IntPtr multiStringPointer,
            out System.Collections.Generic.List<string> codes,
            out System.Collections.Generic.List<string> descriptions)
        {
            codes = new System.Collections.Generic.List<string>();
            descriptions = new System.Collections.Generic.List<string>();
            if (multiStringPointer == System.IntPtr.Zero)
            {
                // No pairs defined.
                return;
            }
            System.IntPtr pNextCode = multiStringPointer;
            while (true)
            {
                string code = Marshal.PtrToStringAnsi(pNextCode);
                // An empty string marks the end, which is why Cooked turns empty codes into a
                // space; otherwise they would end the list early.
                if (code.Length == 0)
                {
                    // Reached end of multi-string.
                    break;
                }
                codes.Add(code);

                // The description starts just past the code's encoded bytes and its null
                // terminator; a character may take more than one byte.
                System.IntPtr pDescription = new System.IntPtr(pNextCode.ToInt64() + System.Text.Encoding.Default.GetByteCount(code) + 1);
                string description = Marshal.PtrToStringAnsi(pDescription);
                descriptions.Add(description);

                pNextCode = new System.IntPtr(pDescription.ToInt64() + System.Text.Encoding.Default.GetByteCount(description) + 1);
            }
        }

        /// <summary>
        /// Writes the results to a trapeze data format.
        /// </summary>
        /// <returns>
        /// The results to a trapeze data format.
        /// </returns>
        /// <param name="codes">Codes.</param>
        /// <param name="descriptions">Descriptions.</param>
        private static string WriteTrapezeData(System.Collections.Generic.List<string> codes,
            System.Collections.Generic.List<string> descriptions)
        {
            System.Text.StringBuilder multiStr = new System.Text.StringBuilder();
            for (int index = 0; index < codes.Count; index++)
            {
                // Embedded nulls become dots so that a value cannot split itself into extra
                // entries.
                multiStr.Append(Cooked(codes[index]));
                multiStr.Append('\0');
                multiStr.Append(Cooked(descriptions[index]));
                multiStr.Append('\0');
            }
            // Terminate the multi-string.
            multiStr.Append('\0');
            return multiStr.ToString();
        }

        /// <summary>
        /// Prepares a string for a multi-string: an empty string becomes a space and embedded
        /// null characters become dots.
        /// </summary>
        /// <returns>
        /// The prepared string.
        /// </returns>
        /// <param name="raw">Raw.</param>
        private static string Cooked(string raw)
        {
            if (raw.Length == 0)
            {
                return " ";
            }
            return raw.Replace('\0', '.');
        }

        /// <summary>
        /// Dispose the instance.
        /// </summary>
        public void Dispose()
        {
            hCodeDescriptionPairs.Dispose();
            // Calling SuppressFinalize on a struct boxes a copy and has no effect on the handle.
            System.GC.SuppressFinalize(this);
        }
        #endregion
    }
    #endregion

    #region Structs for DIB API

    /// <summary>Represents a DIB with optional OCR text.</summary>
    internal struct AppendDibInfo
    {
        public override string ToString()
        {
            // The OCR fields are only meaningful when the HasOCRText flag is set.
            if ((this.flags & AppendDibFlags.HasOCRText) != 0)
            {
                return string.Format("DIB {0} with OCR text {1} of {2} bytes", dib, ocrText, ocrTextSize);
            }
            return string.Format("DIB {0} without OCR text", dib);
        }

        /// <summary>The size of the datastructure in bytes.</summary>
        private short size;
        /// <summary>The flags for the AppendDIB.</summary>
        private AppendDibFlags flags;
        /// <summary>The memory handle containg the DIB.</summary>
        private WinHandle dib;
        /// <summary>The memory handle containing the OCR text.</summary>
        private WinHandle ocrText;
        /// <summary>The size in bytes of the OCR text.</summary>
        private int ocrTextSize;

        internal AppendDibInfo(WinHandle dib)
            : this()
        {
            // The size is set before the flags and handles are filled in, but SizeOf depends only
            // on the layout, so the order does not matter.
            this.size = (short)Marshal.SizeOf(this);
            this.flags = AppendDibFlags.None;
            this.dib = dib;
        }

        internal AppendDibInfo(WinHandle dib, WinHandle ocrText, int ocrTextSize)
            : this(dib)
        {
            this.flags |= AppendDibFlags.HasOCRText;
            this.ocrText = ocrText;
            this.ocrTextSize = ocrTextSize;
        }
    }
    #endregion

    #region Structs for Property API

    /// <summary>Represents information about how to retrieve a string property.</summary>
    internal struct GetStringPropertyInfo : System.IDisposable
    {
        /// <summary>A pointer to a buffer to hold the results.</summary>
        private WinPointer buffer;
        /// <summary>The size of the above buffer in characters.</summary>
        // it's a readonly field here
        internal readonly int sizeInChars;

        internal GetStringPropertyInfo(int sizeInChars, string description)
        {
            this.sizeInChars = sizeInChars;
            this.buffer = new WinPointer(sizeInChars, description);
        }

        internal string Value
        {
            get
            {
                if (this.buffer.IsFreed) return null;
                // The returned text stops at the first null in the buffer.
                return Marshal.PtrToStringAnsi((System.IntPtr)this.buffer);
            }
        }

        public void Dispose()
        {
            this.buffer.Dispose();
        }
    }

    /// <summary>Represents information about how to retrieve a string property.</summary>
    /// <remarks>This is an old version of GetStringPropertyInfo, limited to 64k characters.</remarks>
    [System.Obsolete("Replaced with GetStringPropertyInfo structure (removes the 64k-character limit)", true)]
    internal struct OldGetStringPropertyInfo : System.IDisposable
    {
        /// <summary>A pointer to a buffer to hold the results.</summary>
        private WinPointer buffer;

        /// <summary>The size of the above buffer in characters.</summary>
        internal readonly ushort sizeInChars;

        internal OldGetStringPropertyInfo(int sizeInChars, string description)
        {
            // The cast truncates anything above 65535, which is the 64k limit the newer struct
            // removes.
            this.sizeInChars = (ushort)sizeInChars;
            this.buffer = new WinPointer(sizeInChars, description);
        }

        internal string Value
        {
            get
            {
                if (this.buffer.IsFreed) return null;
                return Marshal.PtrToStringAnsi((System.IntPtr)this.buffer);
            }
        }

        public void Dispose()
        {
            this.buffer.Dispose();
        }
    }

    /// <summary>Represents information about how to retrieve annotation groups.</summary>
    /// <remarks>
    /// <para>Annotation group names are returned as 0-terminated &quot;multi-strings&quot;,
    /// so the client must know beforehand how many strings to expect. The count is
    /// returned from Trapeze in the <see cref="groupCount"/> field.
    /// </para>
    /// </remarks>
    internal struct GetAnnotationGroupsInfo : System.IDisposable
    {
        /// <summary>The number of annotation groups.</summary>
        internal readonly int groupCount;
        /// <summary>The size of the groups buffer in characters.</summary>
        internal readonly int sizeInChars;
        /// <summary>Returns the buffer that holds the annotation groups.</summary>
        private WinPointer groupsBuffer;

        internal GetAnnotationGroupsInfo(int sizeInChars)
        {
            // The count starts at 0, so Groups returns an empty list unless the native side writes
            // a count.
            this.groupCount = 0;
            this.sizeInChars = sizeInChars;
            this.groupsBuffer = new WinPointer(sizeInChars, "annotation groups");
        }

        /// <summary>Returns the groups obtained by Trapeze.</summary>
        internal System.Collections.Generic.List<string> Groups
        {
            get
            {
                if (this.groupsBuffer.IsFreed)
                {
                    throw new System.InvalidOperationException("Uninitialised GetAnnotationGroupsInfo structure,"
                        + " must set char count before reading Groups");
                }

                System.Collections.Generic.List<string> groups = new System.Collections.Generic.List<string>();
                if (this.groupCount == 0)
                {
                    return groups;
                }

                // The buffer holds the group names, each null-terminated; read as many
                // names as the group count says.
                int index = 0;
                for (int i = 0; i < this.groupCount; i++)
                {
                    // Each name starts just after the previous name's null terminator; for
                    // example, "ab\0c\0" gives offsets 0 and 3.
                    string groupName = Marshal.PtrToStringAnsi(this.groupsBuffer + index);
                    groups.Add(groupName);
                    index += System.Text.Encoding.Default.GetByteCount(groupName) + 1;
                }
                return groups;
            }
        }

        public void Dispose()
        {
            this.groupsBuffer.Dispose();
        }
    }

    /// <summary>Represents information about how to name a set of annotation groups.</summary>
    /// <remarks>
    /// <para>Annotation group names are passed as null-separated names,
    /// so a count of the strings must be passed also (see <see cref="groupCount"/>).
    /// </para>
    /// </remarks>
    internal struct SetAnnotationGroupsInfo : System.IDisposable
    {
        /// <summary>The number of annotation groups.</summary>
        internal readonly int groupCount;
        /// <summary>The list of group names, in unmanaged memory that Dispose frees: a marshalled string
        /// field would end at the first null under Mono.</summary>
        private System.IntPtr groupNames;

        internal SetAnnotationGroupsInfo(System.Collections.Generic.List<string> groupNames)
        {
            this.groupCount = groupNames.Count;
            System.Text.StringBuilder names = new System.Text.StringBuilder();
            bool firstName = true;
            foreach (string groupName in groupNames)
            {
                // Names are separated by nulls and the last is ended by one; the receiver
                // depends on groupCount, so an empty name still takes its place.
                if (!firstName)
                {
                    names.Append('\0');
                }
                firstName = false;
                names.Append(groupName);
            }
            byte[] bytes = System.Text.Encoding.Default.GetBytes(names.Append('\0').ToString());
            this.groupNames = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, this.groupNames, bytes.Length);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(this.groupNames);
            this.groupNames = System.IntPtr.Zero;
        }
    }

    /// <summary>Represents information about the client code exemption dialog.</summary>
    internal struct ExemptionCodeActionInfo : System.IDisposable
    {
        /// <summary>The action to perform.</summary>
        internal readonly ExemptionCodeActions Action;
        /// <summary>The size in bytes of the code/description pairs.</summary>
        internal readonly int Size;
        /// <summary>Describes the client code exemption code dialog info.</summary>
        internal WinPointer exemptionCodePairs;

        public ExemptionCodeActionInfo(ExemptionCodeActions action)
            : this()
        {
            // Size and exemptionCodePairs are left at their defaults by the chained constructor.
            this.Action = action;
        }

        public override string ToString()
        {
            return string.Format("Exemption code action {0} ({1})", this.Action, this.exemptionCodePairs);
        }

        public void Dispose()
        {
            this.exemptionCodePairs.Dispose();
        }
    }
    #endregion

    #region Structs for Annotations API

    /// <summary>Represents resolution data to Trapeze when retrieving PDF page dimensions.</summary>
    internal struct PDFPageDataResolution
    {
        /// <summary>The size of this structure in bytes.</summary>
        private System.IntPtr size;
        /// <summary>The resolution to open the PDF pages at.</summary>
        internal TiffDocument.ResolutionScale resolution;

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            return this.resolution.ToString();
        }
    }

    /// <summary>Represents a pointer to a Trapeze annotation list.</summary>
    internal struct TrapezeAnnotations
    {
        /// <summary>The pointer to the annotations.</summary>
        private System.IntPtr pAnnotations;

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            return this.pAnnotations.ToString();
        }
    }

    /// <summary>A set of annotations, holding the number of annotations and
    /// the pointer to them.</summary>
    internal struct AnnotationsInfo
    {
        /// <summary>The number of annotations.</summary>
        internal int Size;

        /// <summary>The pointer to the annotations.</summary>
        internal TrapezeAnnotations Annotations;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnnotationsInfo"/> struct.
        /// </summary>
        /// <param name="size">Size.</param>
        /// <param name="annotations">Annotations.</param>
        internal AnnotationsInfo (int size, TrapezeAnnotations annotations)
            : this()
        {
            this.Size = size;
            this.Annotations = annotations;
        }
    }
    #endregion

    #region Format and Resolution

    /// <summary>Represents a <em>possibly</em> non-integral fraction resolution, defined
    /// <em>n</em> dpi as <c><em>n</em>/1</c>. <em>Scaling</em> is a term used because
    /// in effect, you are specifying the relative scaling to apply to an image given
    /// unit dimensions (specifically, inches or centimetres).</summary>
    public struct ResolutionScale
    {
        /// <summary>The denominator of the resolution scaling.</summary>
        public readonly int denominator;
        /// <summary>The numerator of the resolution scaling.</summary>
        public readonly int numerator;
        /// <summary>The unit scaling.</summary>
        public readonly Units unit;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResolutionScale"/> struct.
        /// </summary>
        /// <param name="unit">Unit.</param>
        public ResolutionScale(Units unit)
            : this()
        {
            this.unit = unit;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResolutionScale"/> struct.
        /// </summary>
        /// <param name="dotsPer">Dots per unit.</param>
        /// <param name="unit">Unit.</param>
        public ResolutionScale(int dotsPer, Units unit)
            : this()
        {
            // A denominator of 1 makes this an integral resolution; for example, 300 with inches
            // means 300/1 dpi.
            this.denominator = 1;
            this.numerator = dotsPer;
            this.unit = unit;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ResolutionScale"/> struct.
        /// </summary>
        /// <param name="denominator">Denominator.</param>
        /// <param name="numerator">Numerator.</param>
        /// <param name="unit">Unit.</param>
        public ResolutionScale(int denominator, int numerator, Units unit)
            : this()
        {
            this.denominator = denominator;
            this.numerator = numerator;
            this.unit = unit;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="ResolutionScale"/> is valid.
        /// </summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get { return this.denominator != 0; } }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="ResolutionScale"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="ResolutionScale"/>.</returns>
        public override string ToString()
        {
            return string.Format("{0}/{1} {2}", this.numerator, this.denominator, this.unit);
        }
    }
    #endregion
}
