using System.Collections;

namespace Talletix.Semantics.Execution;

/// <summary>Shapes shared by discovery's assisted routing checks.</summary>
public static class EnterpriseDiscoveryAiContract
{
    /// <summary>A query over exactly one candidate, read as a one-item list by checks that take several.</summary>
    public sealed class Query<T>(T item) : IReadOnlyList<T>
    {
        public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
        public int Count => 1;
        public IEnumerator<T> GetEnumerator() { yield return item; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
