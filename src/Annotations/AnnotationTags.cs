using System;
using System.Collections.Generic;
using MIVITIX_Logging;

namespace SelvaRen.Annotations
{
    /// <summary>
    /// Holds an annotation's tag groups as "name=value" strings, with lookup tables keyed by tag
    /// name that must be kept in step with the list.
    /// </summary>
    public class AnnotationTags
    {
        /// <summary>
        /// Internal tags all begin with this prefix; custom names that begin with it are escaped so
        /// they cannot collide.
        /// </summary>
        private const string TagPrefix = "&OTS_"; // Prepend this to each tag to distinguish from non-OneStop tags
        private const string IdTagName = TagPrefix + "ID";
        private const string RedactionTagName = TagPrefix + "Redaction";
        /// <summary>
        /// "&amp;OTS_ID" as a custom name is stored as "&amp;&amp;OTS_ID", which no longer begins
        /// with the prefix.
        /// </summary>
        private const string EscapeCharacter = "&"; // Prepend this to a name that is _not_ intended as a OneStop tag

        /// <summary>Extract redaction tag from a collection of annotation groups</summary>
        /// <param name="annotationGroups">Tag groups</param>
        /// <returns>True if the groups contain the redaction tag</returns>
        /// <remarks>This has to be _static_ because it's used to identify an annotation as a redaction annotation _before_ any object is able to be created</remarks>
        public static bool HasRedactionTag(List<string> annotationGroups)
        {
            // Matches only the exact group "&OTS_Redaction=true"; any other value does not count
            // as a redaction.
            return annotationGroups.Contains(MakeBoolTagGroup(RedactionTagName));
        }


        /// <summary>
        /// Every group in order, including ones with no "=" that the dictionaries do not track.
        /// </summary>
        private readonly List<string> _groups = new List<string>();
        private readonly Dictionary<string, string> _groupsByTagName = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _valuesByTagName = new Dictionary<string, string>();

        /// <summary>Create a new, empty set of tags</summary>
        public AnnotationTags()
        {
        }

        /// <summary>
        ///     Create a set of tags from list of tag=value pairs returned by trapeze
        ///     based on the tag name property.
        /// </summary>
        public AnnotationTags(List<string> groups)
        {
            // A null list produces an empty set of tags, the same as the parameterless
            // constructor.
            if (groups == null)
            {
                return;
            }

            foreach (var group in groups)
            {
                AddGroup(group);
            }
        }

        /// <summary>
        /// Returns Guid.Empty when the tag is missing or cannot be parsed as a Guid.
        /// </summary>
        public Guid GetAnnotationId()
        {
            var guid = GetTagValue(IdTagName);

            try
            {
                // A null value also throws here and is caught, so a missing tag gives Guid.Empty.
                return new Guid(guid);
            }
            catch (Exception)
            {
                // The value was not a valid Guid
                return Guid.Empty;
            }
        }

        public void SetAnnotationId(Guid guid)
        {
            SetTag(IdTagName, guid.ToString());
        }

        public bool GetIsRedaction()
        {
            return HasRedactionTag(_groups);
        }

        public void SetIsRedaction(bool isRedaction)
        {
            if (isRedaction)
            {
                SetTag(RedactionTagName, "true");
            }
            else
            {
                ClearTag(RedactionTagName);
            }
        }

        /// <summary>
        ///     Custom tag names beginning with '&amp;OTS_' are escaped with a leading '&amp;' to prevent
        ///     conflicting with OneStop tags, which reserve that range.
        /// </summary>
        public string GetCustomTagValue(string tagName)
        {
            return GetTagValue(EscapeTagName(tagName));
        }

        public void SetCustomTag(string tagName, string value)
        {
            SetTag(EscapeTagName(tagName), value);
        }

        /// <summary>
        /// A copy, so callers cannot change the internal list.
        /// </summary>
        public List<string> Groups => new List<string>(_groups);

        private void AddGroup(string group)
        {
            // Duplicate groups are logged and dropped, so the list never holds the same string
            // twice.
            if (_groups.Contains(group))
            {
                Log.Info($"Annotation already contains group \"{group}\".");
            }
            else
            {
                _groups.Add(group);
                ParseGroup(group);
            }
        }

        private void ClearTag(string tagName)
        {
            // Clear group by the value name
            if (_valuesByTagName.ContainsKey(tagName))
            {
                _valuesByTagName.Remove(tagName);
            }

            // Clear the group by group name
            if (_groupsByTagName.ContainsKey(tagName))
            {
                // Removes the exact group string recorded for this tag, so an untracked group with
                // the same name stays.
                _groups.Remove(_groupsByTagName[tagName]);
                _groupsByTagName.Remove(tagName);
            }
        }

        private string GetTagValue(string tagName)
        {
            return !_valuesByTagName.ContainsKey(tagName) ? null : _valuesByTagName[tagName];
        }

        /// <summary>
        /// A null value removes the tag; otherwise the old group for the name is replaced, so each
        /// name has at most one group.
        /// </summary>
        private void SetTag(string tagName, string value)
        {
            if (value == null)
            {
                ClearTag(tagName);
                return;
            }

            // get the new group string
            var group = MakeTagGroup(tagName, value);

            // No change needed if both group and value match
            if (_groups.Contains(group))
            {
                return;
            }

            // Clearing first stops Dictionary.Add from throwing on a name that is already present.
            ClearTag(tagName);

            _groups.Add(group);
            _groupsByTagName.Add(tagName, group);
            _valuesByTagName.Add(tagName, value);
        }

        private static string EscapeTagName(string tagName)
        {
            // Ordinal handling aside, only names that already carry the prefix get the escape
            // character.
            return tagName.StartsWith(TagPrefix) ? EscapeCharacter + tagName : tagName;
        }

        private static string MakeBoolTagGroup(string tagName)
        {
            return MakeTagGroup(tagName, "true");
        }

        private static string MakeTagGroup(string tagName, string value)
        {
            return tagName + "=" + value;
        }

        private void ParseGroup(string group)
        {
            // Splits at the first "=", so values may contain "=": "a=b=c" gives name "a" and value
            // "b=c".
            var equals = group.IndexOf("=", StringComparison.Ordinal);
            if (equals == -1)
            {
                return; // Not a valid tag
            }

            var value = group.Substring(equals + 1);
            var tagName = group.Substring(0, equals);

            if (string.IsNullOrEmpty(tagName))
            {
                return;
            }

            // When a name repeats, the first value wins and later groups stay in the list without
            // being tracked.
            if (_valuesByTagName.ContainsKey(tagName))
            {
                Log.Info(
                    $"Annotation has redundant \"{tagName}\" tag: retaining \"{_valuesByTagName[tagName]}\" and discarding \"{value}\".");
            }
            else
            {
                _valuesByTagName.Add(tagName, value);
                _groupsByTagName.Add(tagName, group);
            }
        }
    }
}
