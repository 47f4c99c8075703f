using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Dynamic;

/// <summary>
/// object extension methods provides select and where methods to work with non enumerable types.
/// </summary>
public static class ObjectExtensionMethod
{
    /// <summary>
    /// Enumeration happens at runtime through dynamic binding, so a source that cannot be
    /// enumerated fails only when the result is iterated.
    /// </summary>
    public static IEnumerable<object> Select(this object source, Func<object, object> map)
    {
        dynamic d = source;
        foreach (dynamic a in d)
        {
            dynamic b = map(a);
            yield return b;
        }
        yield break;
    }

    public static IEnumerable<object> Where(this object source, Func<object, object> predicate)
    {
        dynamic d = source;
        foreach (dynamic a in d)
        {
            // The predicate result is converted to bool at runtime; a non-bool result throws
            // during iteration.
            if (predicate(a))
                yield return a;
        }
        yield break;
    }
}
