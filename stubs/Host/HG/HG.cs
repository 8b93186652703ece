// Stand-in for the host (the game's helper library HG): not the real library. Written from the mod's calls.

using System.Collections;
using System.Collections.Generic;

namespace HG
{
    // A read-only view of a list; the default value wraps no list and is false.
    public readonly partial struct ReadOnlyList<T> : IReadOnlyList<T>
    {
        private readonly List<T> src;

        public ReadOnlyList(List<T> src) { this.src = src; }

        public int Count => src?.Count ?? 0;
        public T this[int index] => src != null ? src[index] : throw new System.ArgumentOutOfRangeException(nameof(index));
        public bool isValid => src != null;

        public static implicit operator bool(ReadOnlyList<T> list) => list.src != null;

        public IEnumerator<T> GetEnumerator() => (src ?? new List<T>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
