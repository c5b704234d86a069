/*
 * Wraps an existing dictionary, which is kept by reference rather than copied, and raises
 * IsModified whenever a value is written through the indexer. Reads, enumeration and TryGetValue
 * leave the flag alone, and callers may set or clear it directly. Writes made straight to the
 * wrapped dictionary are not tracked.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace BelnoFen.ModsLocalizationUtility.DAL
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ModifiableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly Dictionary<TKey, TValue> dictionary;

        bool isModified;

        public ModifiableDictionary(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
        }

        public bool IsModified
        {
            get => this.isModified;
            set => this.isModified = value;
        }

        public IEnumerable<TKey> Keys => this.dictionary.Keys;

        public IEnumerable<TValue> Values => this.dictionary.Values;

        public TValue this[TKey key]
        {
            get => this.dictionary[key];
            set
            {
                // Adds or overwrites, and marks the dictionary modified even when the stored value
                // is unchanged.
                this.dictionary[key] = value;
                this.IsModified = true;
            }
        }

        public ModifiableDictionary<TKey, TValue> Clone()
        {
            // Copies the entries into a new dictionary, so later writes to the clone leave this
            // one intact; the values themselves are not duplicated.
            var dictionary = new Dictionary<TKey, TValue>(this.dictionary);
            return new ModifiableDictionary<TKey, TValue>(dictionary) { IsModified = this.IsModified };
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return this.dictionary.TryGetValue(key, out value);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.dictionary.GetEnumerator();
        }
    }
}
