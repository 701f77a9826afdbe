/*
 * Keeps an ordered list of tags in which a tag's offset is its position in insertion order. Add
 * rejects null or empty strings and allows duplicates. GetTagOffset finds a tag by a linear scan,
 * and Get maps an offset back to its tag, returning null for an offset past the end.
 */
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.APM.Messages.Binary
{
    public class TagIndex
    {
        private readonly IList<string> _tags = new List<string>();

        public bool Add(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return false;
            }

            _tags.Add(tag);
            return true;
        }

        /// <summary>
        /// When a tag was added more than once, the scan returns the offset of its first
        /// occurrence. A tag that is absent gives null.
        /// </summary>
        public int? GetTagOffset(string tag)
        {
            for (int i = 0; i < _tags.Count; i++)
            {
                if (_tags[i] == tag)
                {
                    return i;
                }
            }

            return null;
        }

        public string Get(int index)
        {
            if (index >= _tags.Count)
            {
                return null;
            }

            return _tags[index];
        }

        public List<string> ToList()
        {
            // Returns a new list, so changes the caller makes to it do not reach the index.
            return _tags.ToList();
        }

        public int Count => _tags.Count;
    }
}
