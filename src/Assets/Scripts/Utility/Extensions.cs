/*
 * Compares lists and dictionaries by content and reads typed values from string-keyed object
 * dictionaries. The list check compares elements by position. The dictionary check compares by key
 * lookup, so the order of the entries does not matter.
 */
using System;
using System.Collections.Generic;

public static class Extensions
{
    /// <summary>
    /// Returns true for the same reference, including two nulls, and false if only one is null;
    /// otherwise counts must match and every element must be Equals to the one at the same index.
    /// </summary>
    public static bool IsContentEqual<TSource>(this IList<TSource> first, IList<TSource> second) where TSource : IEquatable<TSource>
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first.Count != second.Count)
        {
            return false;
        }

        for (int i = 0; i < first.Count; i++)
        {
            if (!first[ i ].Equals(second[ i ]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Equal counts plus every key of first being found in second means the two key sets match; a
    /// pair of values is equal when both are null or when Equals holds.
    /// </summary>
    public static bool IsContentEqual<TKey, TValue>(this IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second) where TKey : IEquatable<TKey> where TValue : IEquatable<TValue>
    {
        if (ReferenceEquals(first, second))
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first.Count != second.Count)
        {
            return false;
        }

        foreach (KeyValuePair<TKey, TValue> pair in first)
        {
            TValue otherValue;
            if (!second.TryGetValue(pair.Key, out otherValue))
            {
                return false;
            }

            if (pair.Value != null && otherValue != null)
            {
                if (!pair.Value.Equals(otherValue))
                {
                    return false;
                }
            }
            else
            {
                if (pair.Value != null && otherValue == null)
                {
                    return false;
                }

                if (pair.Value == null && otherValue != null)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// The stored value is converted to T, or to the underlying type for a Nullable T: a stored
    /// long 5 read as int? becomes the int 5. A null value stays null.
    /// </summary>
    public static T GetValue<T>(this IDictionary<string, object> dict, string key)
    {
        object value = dict[ key ];
        value = value == null ? null : Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        return (T)value;
    }
}
