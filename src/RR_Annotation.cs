using System;
using System.Collections.Generic;


namespace SelvaRen {
    /// <summary>
    /// Represents a redaction annotation. Provides a view of core redaction
    /// information, and allows custom data to be stored in the annotation.
    /// </summary>
    public class RR_Annotation {
        /// <summary>The prefix used to group annotations by page number.</summary>
        public static readonly string pageNumberGroup = "RRPNAnnotations";

        /// <summary>
        /// Maps redaction annotation properties to group name prefixes.
        /// </summary>
        private static Dictionary<Properties, string> prefixes;

        private Nullable<int> annotationNum = null;
        private string text;
        private AnnotationTypes type;

        private Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// Each property is saved as an annotation group named prefix+value. RedactionID and State
        /// use a single bracket as the prefix, and their value gets the closing bracket added, for
        /// example "{" + id + "}".
        /// </summary>
        static RR_Annotation() {
            prefixes = new Dictionary<Properties, string>();

            prefixes.Add(Properties.User, "PropUser_");
            prefixes.Add(Properties.State, "[");
            prefixes.Add(Properties.Source, "PropSrc_");
            prefixes.Add(Properties.Version, "PropVer_");
            prefixes.Add(Properties.RedactionID, "{");
            prefixes.Add(Properties.PageNum, RR_Annotation.pageNumberGroup);
            prefixes.Add(Properties.Target, "PropTarget_");
            prefixes.Add(Properties.Regex, "PropRegex_");
            prefixes.Add(Properties.Template, "PropTemplate_");
            prefixes.Add(Properties.SearchTargetID, "PropSearchTargetID_");
        }

        /// <summary>
        /// Constructs an annotation from existing data. Implies that an
        /// annotation already exists.
        /// </summary>
        /// <param name="annotationNum">Identifies the existing annotation.</param>
        /// <param name="trapezePlugin">The plugin.</param>
        public RR_Annotation(int annotationNum, TrapezePlugin trapezePlugin) {
            this.annotationNum = annotationNum;
            // The groups are read first, so the properties dictionary is filled before text and
            // type are fetched.
            ReadProperties(trapezePlugin);
            text = trapezePlugin.GetAnnotationText(annotationNum);
            type = trapezePlugin.GetAnnotationType(annotationNum);
        }

        public override string ToString()
        {
            string annoNum = annotationNum.HasValue ? annotationNum.Value.ToString() : "-";

            if (text == null) {
                return String.Format("Annotation No.{0}, type = {1}, source = {2}, no text, redaction ID = {3}",
                    annoNum, type, Source, RedactionID);
            }
            else {
                return String.Format("Annotation No.{0}, type = {1}, source = {2}, text = \"{3}\", redaction ID = {4}",
                    annoNum, type, Source, text, RedactionID);
            }
        }

        /// <summary>
        /// Constructs an annotation for a yet-to-be-created annotation. For use
        /// by subclasses only (<c>RR_PictureAnnotation</c>, <c>RR_RectangleAnnotation</c>,
        /// <c>RR_EllipseRedactionAnnotation</c>, <c>RR_RectangleRedactionAnnotation</c>).
        /// </summary>
        protected RR_Annotation(string source, string text) {
            // Every new mark gets the Windows user name and a new GUID as its ID, on top of its
            // source.
            SetProperty(Properties.Source, source);
            SetProperty(Properties.User, CurrentUserName);
            SetProperty(Properties.RedactionID, Guid.NewGuid().ToString());
            this.text = text;
        }

        internal void SetNum(int annotationNum) {
            this.annotationNum = annotationNum;
        }


        #region Set/Get Properties ----------------------

        public enum Properties {
            RedactionID = 0,
            State = 1,
            Source = 2,
            User = 3,
            Version = 4,
            PageNum = 5,
            Target = 6,
            Regex = 7,
            Template = 8,
            SearchTargetID = 9
        }

        /// <summary>
        /// Adds or updates an annotation property and saves it to the
        /// underlying viewer.
        /// </summary>
        /// <param name="property">The property to set.</param>
        /// <param name="value">The property's new value.</param>
        public void SetProperty(Properties property, string value) {
            if (!prefixes.ContainsKey(property)) {
                MIVITIX_Logging.Log.Warning(string.Format(
                 "Failed to set annotation property: no prefix for {0}", property), 1);
                return;
            }

            string prefix = prefixes[property];
            // A null value removes the property. This is different from an empty string, which is
            // stored.
            if (value == null) {
                ClearProperty(prefix);
                return;
            }

            switch (property) {
                case Properties.RedactionID:
                    // The closing bracket is added here and removed again by GetProperty. Both
                    // sides must change together.
                    SetProperty(prefix, value + "}");
                    return;

                case Properties.State:
                    SetProperty(prefix, value + "]");
                    return;

                default:
                    SetProperty(prefix, value);
                    return;
            }
        }

        /// <summary>
        /// Obtains an annotation property.
        /// </summary>
        /// <param name="property">The property to obtain.</param>
        /// <returns>Value of the annotation property if it exists, <c>null</c> otherwise.</returns>
        public string GetProperty(Properties property) {
            if (!prefixes.ContainsKey(property)) {
                MIVITIX_Logging.Log.Warning(string.Format(
                 "Failed to get annotation property: no prefix for {0}", property), 1);
                return null;
            }

            string prefix = prefixes[property];
            if (!properties.ContainsKey(prefix)) {
                return null;
            }
            string propertyValue = properties[prefix];

            // An empty stored value is returned as it is. That keeps Substring from being given a
            // length of -1.
            if (propertyValue == null || propertyValue.Length == 0) {
                return propertyValue;
            }
            if (property == Properties.RedactionID || property == Properties.State) {
                return propertyValue.Substring(0, propertyValue.Length - 1); // remove trailing '}' or ']'
            }
            return propertyValue;
        }
        #endregion


        /// <summary>
        /// Rebuilds a group name from every stored property, for example "PropSrc_" + "server1"
        /// gives "PropSrc_server1".
        /// </summary>
        public List<string> Groups {
            get {
                List<string> groups = new List<string>();
                foreach (string propertyName in properties.Keys) {
                    groups.Add(MakeGroup(propertyName, properties[propertyName]));
                }
                return groups;
            }
        }

        private void SetProperty(string prefix, string value) {
            if (properties.ContainsKey(prefix)) {
                properties[prefix] = value;
            }
            else {
                properties.Add(prefix, value);
            }
        }

        private void ClearProperty(string prefix) {
            if (properties.ContainsKey(prefix)) {
                properties.Remove(prefix);
            }
        }

        private static string MakeGroup(string prefix, string value) {
            return string.Format("{0}{1}", prefix, value);
        }

        /// <summary>
        /// Gets the group name used to identify annotations with a particular source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>The group name that identifies annotations with the source.</returns>
        public static string SourceGroupName(string source) {
            return MakeGroup(prefixes[Properties.Source], source);
        }

        /// <summary>
        /// Gets the group name used to identify annotations with a particular
        /// annotation property value.
        /// </summary>
        /// <param name="property">The annotation property.</param>
        /// <param name="value">The property value.</param>
        /// <returns>The group name identifying annotations with the specified property value.</returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException">
        /// When there is no group name prefix for the property.
        /// </exception>
        public static string MakeGroupName(Properties property, string value) {
            if (!prefixes.ContainsKey(property)) {
                throw new ArgumentOutOfRangeException("property",
                    "Failed to make a group because no prefix is defined this property.");
            }
            return MakeGroup(prefixes[property], value);
        }

        /// <summary>The index of the annotation in the underlying viewer.</summary>
        public int Num { get { return annotationNum.Value; } }

        public Guid RedactionID {
            // When no ID is stored, every read returns a different new GUID. A stored value that
            // cannot be parsed gives Guid.Empty.
            get {
                string value = GetProperty(Properties.RedactionID);
                if (value == null) {
                    return Guid.NewGuid();
                }
                try {
                    return new Guid(value);
                } catch (Exception) {
                    return Guid.Empty;
                }
            }
        }

        /// <summary>The \"source\" annotation property.</summary>
        /// <value>Source of the redaction, typically the server name.</value>
        public string Source { get { return GetProperty(Properties.Source); } }

        /// <summary>The \"user\" annotation property.</summary>
        /// <value>The Windows login name of the user who created the annotation.</value>
        public string User { get { return GetProperty(Properties.User); } }

        /// <summary>Annotation text</summary>
        /// <value>Text that was set in the annotation when it was created/edited, null if no text</value>
        /// <remarks>This text is generally set for user annotations, not redactions. Use the "Target" annotation property to get the redacted text.</remarks>
        public string Text { get { return text; } }

        /// <summary>Annotation type</summary>
        /// <value>Current type of the annotation.</value>
        public AnnotationTypes Type { get { return type; } }

        private string CurrentUserName { get { return Environment.UserName; } }


        private void ReadProperties(TrapezePlugin trapezePlugin) {
            if (!annotationNum.HasValue) {
                throw new InvalidOperationException("Cannot read annotation's properties without setting annotation No.");
            }

            List<string> groups = trapezePlugin.GetAnnotationGroups(annotationNum.Value);
            foreach (string group in groups) {
                ParseGroup(group);
            }
        }

        /// <summary>
        /// The first prefix found in dictionary order wins. Prefixes must not start with another
        /// prefix, or a group could be stored under the wrong property.
        /// </summary>
        private void ParseGroup(string group) {
            foreach (string prefix in prefixes.Values) {
                if (group.StartsWith(prefix)) {
                    string value = group.Substring(prefix.Length);
                    StoreProperty(prefix, value);
                    return;
                }
            }
            MIVITIX_Logging.Log.Verbose(string.Format("Found annotation group that does not represent a property: {0}", group), 1);
        }

        private void StoreProperty(string propertyName, string value) {
            // The first value read is kept, and later duplicates are logged and dropped.
            if (properties.ContainsKey(propertyName)) {
                MIVITIX_Logging.Log.Info(
                    String.Format(
                        "Annotation has redundant \"{0}\" property: " +
                        "retaining \"{1}\" and discarding \"{2}\".", propertyName, properties[propertyName], value),
                    1);
                return;
            }
            properties.Add(propertyName, value);
        }
    }
}
