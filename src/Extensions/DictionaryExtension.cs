/*
 * Copies each entry of source into destination through the indexer, so a key already present takes
 * the source value instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace Plugin.App.Extensions;

public static class DictionaryExtension
{
    public static void AddRange<TKey, TValue>(
        this IDictionary<TKey, TValue> destination,
        IDictionary<TKey, TValue> source)
    {
        if (destination == null)
            throw new ArgumentNullException(nameof(destination));

        foreach (var pair in source)
            destination[pair.Key] = pair.Value;
    }

}
