/*
 * Holds a set of unique, trimmed tag strings, which Newtonsoft.Json serializes as TagList with
 * Count left out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Model.Binary
{
    public class TagCollection
    {
        private HashSet<string> _tagSet;

        [JsonProperty("TagList")]
        public HashSet<string> TagSet
        {
            get => _tagSet;
            // Copies the assigned set, so later changes to the caller's set do not reach this one;
            // a null value throws.
            set => _tagSet = new HashSet<string>(value);
        }

        public TagCollection() => _tagSet = new HashSet<string>();
        public void Add(string tag)
        {
            if (tag == null)
                return;
            // Trimming first makes " a " and "a" the same tag.
            tag = tag.Trim();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                _tagSet.Add(tag);
            }
        }
        
        public bool Contains(string tag)
        {
            return _tagSet.Contains(tag);
        }

        [JsonIgnore]
        public int Count => _tagSet.Count;
    }
}
