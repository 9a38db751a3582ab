// Stands in for Wintellect PowerCollections' OrderedMultiDictionary: keys in sorted order, each key's values in insertion order.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Wintellect.PowerCollections
{
    public class OrderedMultiDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, ICollection<TValue>>>
    {
        readonly SortedDictionary<TKey, List<TValue>> dict = new SortedDictionary<TKey, List<TValue>>();
        readonly bool allowDuplicateValues;

        public OrderedMultiDictionary(bool allowDuplicateValues)
        {
            this.allowDuplicateValues = allowDuplicateValues;
        }

        public int Count { get; private set; }

        public IEnumerable<KeyValuePair<TKey, TValue>> KeyValuePairs
        {
            get { return dict.SelectMany(x => x.Value, (x, v) => new KeyValuePair<TKey, TValue>(x.Key, v)); }
        }

        public void Add(TKey key, TValue value)
        {
            if (!dict.TryGetValue(key, out var list))
                dict.Add(key, list = new List<TValue>());
            else if (!allowDuplicateValues && list.Contains(value))
                return;
            // Values are appended, so a key's values stay in insertion order here;
            // PowerCollections keeps each key's values sorted by the value comparer.
            list.Add(value);
            Count++;
        }

        public bool Remove(TKey key, TValue value)
        {
            if (!dict.TryGetValue(key, out var list) || !list.Remove(value))
                return false;
            if (list.Count == 0)
                dict.Remove(key);
            Count--;
            return true;
        }

        public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator()
        {
            return dict.Select(x => new KeyValuePair<TKey, ICollection<TValue>>(x.Key, x.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
