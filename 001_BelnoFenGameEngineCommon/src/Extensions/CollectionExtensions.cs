/*
 * Small helpers over sequences, collections and dictionaries: joining into text, appending one
 * item, adding or removing only when needed, looking up a value or its default, and picking a
 * random item.
 */
namespace BelnoFen.GameEngine.Common.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class CollectionExtensions
    {
        private static readonly Random Random = new Random();

        public static bool AddIfNotContains<T>(this ICollection<T> collection, T item)
        {
            if (collection.Contains(item))
            {
                return false;
            }

            collection.Add(item);
            return true;
        }

        public static IEnumerable<T> ConcatOne<T>(this IEnumerable<T> sequence, T item)
        {
            return sequence.Concat(new[] { item });
        }

        /// <summary>
        /// Returns the value stored under the key, or the type's default when there is none.
        /// </summary>
        public static TValue Find<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static string GetJoinedString<T>(this IEnumerable<T> sequence, string separator)
        {
            return string.Join(separator, sequence);
        }

        public static bool RemoveIfContains<T>(this ICollection<T> collection, T item)
        {
            return collection.Contains(item) && collection.Remove(item);
        }

        public static bool RemoveIfContains<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.ContainsKey(key) && dictionary.Remove(key);
        }

        public static T TakeByRandom<T>(this IList<T> list)
        {
            lock (Random)
            {
                return list[Random.Next(list.Count)];
            }
        }
    }
}
