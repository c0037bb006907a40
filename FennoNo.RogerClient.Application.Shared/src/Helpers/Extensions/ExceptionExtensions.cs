/*
 * Tells whether an aggregate holds an access-denied error anywhere in its tree, and hands it out.
 */
using System;
using System.Linq;

namespace FennoNo.RogerClient.Application.Shared.Helpers.Extensions;

public static class ExceptionExtensions
{
    public static bool IsUnauthorizedAccessException(this AggregateException aggregateException, out UnauthorizedAccessException accessEx)
    {
        // Flatten reaches nested aggregates; the first match is returned, or null with a false
        // result.
        accessEx = aggregateException.Flatten().InnerExceptions.FirstOrDefault(x => x is UnauthorizedAccessException) as UnauthorizedAccessException;
        return accessEx != null;
    }
}
