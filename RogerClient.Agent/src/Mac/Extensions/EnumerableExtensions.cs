/*
 * Sequence helpers: run an action on every element, or copy the elements into an observable
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RogerClient.Agent.Mac.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Runs eagerly and returns the source itself, so a lazy source is enumerated again by whoever
    /// uses the result.
    /// </summary>
    public static IEnumerable<T> ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
    {
        foreach (var e in enumerable)
        {
            action(e);
        }
        return enumerable;
    }

    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> enumerable)
    {
        return new ObservableCollection<T>(enumerable);
    }
}
