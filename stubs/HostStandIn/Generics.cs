// Stand-in for the host framework's generic collections (not the framework itself).
using System.Collections.Generic;

namespace VectorDraw.Generics
{
    public class vdArray<T> : List<T>
    {
        public vdArray() { }
        public vdArray(IEnumerable<T> items) : base(items) { }
        public void AddItem(T item) { Add(item); }
        public void RemoveAll() { Clear(); }
    }
}
