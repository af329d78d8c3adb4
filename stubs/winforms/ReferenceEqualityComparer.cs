// Stand-in for System.Collections.Generic.ReferenceEqualityComparer (.NET 5), which net48 lacks
// and no served package provides: compares by reference, hashes by object identity.
namespace System.Collections.Generic;

using System.Runtime.CompilerServices;

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    private ReferenceEqualityComparer()
    {
    }

    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
}
