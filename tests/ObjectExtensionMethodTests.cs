/*
 * Tests the Where and Select extensions on values typed only as object, which yield object items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using Xunit;

public class ObjectExtensionMethodTests
{
    [Fact]
    public void WhereThenSelectFiltersAndMapsItemsOfAPlainObject()
    {
        object source = new List<int> { 1, 2, 3, 4 };
        // Each lambda receives a boxed int as object, so the predicate must cast before using %.
        var result = source.Where(i => (int)i % 2 == 0).Select(i => "n" + i);
        Assert.Equal(new object[] { "n2", "n4" }, result.ToArray());
    }

    [Fact]
    public void NonEnumerableSourceOrNonBoolPredicateThrowsWhenIterated()
    {
        object notEnumerable = 42;
        // Failures are deferred: a non-enumerable source or a non-bool predicate throws
        // RuntimeBinderException only once the result is enumerated.
        var selected = notEnumerable.Select(i => i);
        Assert.Throws<RuntimeBinderException>(() => selected.ToList());
        Assert.Throws<RuntimeBinderException>(() => notEnumerable.Where(i => true).ToList());

        object source = new[] { 1, 2 };
        var filtered = source.Where(i => "yes");
        Assert.Throws<RuntimeBinderException>(() => filtered.ToList());
    }
}
