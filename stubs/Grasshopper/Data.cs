// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data, Grasshopper.DataTree): paths, and structures
// that hold items in branches, sorted by path.
using System.Collections;
using System.Globalization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}.</summary>
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        readonly int[] m_indices;
        public GH_Path() : this(0) { }
        public GH_Path(params int[] indices) { m_indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }
        public GH_Path(GH_Path other) : this(other.m_indices) { }
        public int[] Indices => (int[])m_indices.Clone();
        public int Length => m_indices.Length;
        public int this[int i] => m_indices[i];
        public GH_Path AppendElement(int i) => new GH_Path(m_indices.Concat(new[] { i }).ToArray());
        public GH_Path CullElement() => new GH_Path(m_indices.Take(Math.Max(1, m_indices.Length - 1)).ToArray());
        public override string ToString() => "{" + string.Join(";", m_indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";
        public bool Equals(GH_Path other) => other != null && m_indices.SequenceEqual(other.m_indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => m_indices.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (m_indices[i] != other.m_indices[i]) return m_indices[i].CompareTo(other.m_indices[i]);
            return Length.CompareTo(other.Length);
        }
        public static bool TryParse(string s, out GH_Path path)
        {
            path = null;
            var t = (s ?? "").Trim().Trim('{', '}');
            var parts = t.Split(';');
            var ints = new List<int>();
            foreach (var p in parts) { if (!int.TryParse(p.Trim(), out var i)) return false; ints.Add(i); }
            path = new GH_Path(ints.ToArray());
            return true;
        }
    }

    /// <summary>Any data tree, read without knowing its item type.</summary>
    public interface IGH_Structure
    {
        int DataCount { get; }
        int PathCount { get; }
        IList<GH_Path> Paths { get; }
        bool IsEmpty { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        GH_Path get_Path(int index);
        IList get_Branch(int index);
        IList get_Branch(GH_Path path);
        void Clear();
    }

    public interface IGH_DataTree
    {
        int BranchCount { get; }
        IList<GH_Path> Paths { get; }
    }

    /// <summary>Items of type T in branches keyed by path.</summary>
    public class GH_Structure<T> : IGH_Structure, IGH_DataTree, IEnumerable where T : IGH_Goo
    {
        readonly SortedList<GH_Path, List<T>> m_data = new();
        public GH_Structure() { }
        /// <summary>
        /// The shallow flag is ignored here. Each branch gets a new list, but the list holds the
        /// same item objects, so Duplicate below also shares its items with the source. Grasshopper
        /// copies the items themselves when shallow is false.
        /// </summary>
        public GH_Structure(GH_Structure<T> other, bool shallow)
        {
            foreach (var kv in other.m_data) m_data[kv.Key] = new List<T>(kv.Value);
        }
        public int DataCount => m_data.Values.Sum(b => b.Count);
        public int PathCount => m_data.Count;
        public int BranchCount => m_data.Count;
        public IList<GH_Path> Paths => m_data.Keys.ToList();
        public List<List<T>> Branches => m_data.Values.ToList();
        public bool IsEmpty => DataCount == 0;
        public GH_Path get_Path(int index) => m_data.Keys[index];
        public List<T> get_Branch(int index) => m_data.Values[index];
        public List<T> get_Branch(GH_Path path) => m_data.TryGetValue(path, out var b) ? b : null;
        IList IGH_Structure.get_Branch(int index) => get_Branch(index);
        IList IGH_Structure.get_Branch(GH_Path path) => get_Branch(path);
        public bool PathExists(GH_Path path) => m_data.ContainsKey(path);
        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var b)) m_data[path] = b = new List<T>();
            return b;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Append(T item) => Append(item, new GH_Path(0));
        public void Append(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AppendRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public void AppendRange(IEnumerable<T> items) => AppendRange(items, new GH_Path(0));
        public IEnumerable<T> AllData(bool skipNulls) => m_data.Values.SelectMany(b => b).Where(x => !skipNulls || x != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();
        public List<T> FlattenData() => AllData(false).ToList();
        public void Clear() => m_data.Clear();
        public void Flatten(GH_Path path = null)
        {
            var all = FlattenData();
            m_data.Clear();
            m_data[path ?? new GH_Path(0)] = all;
        }
        public void Graft(bool ignoreEmpty = false)
        {
            var old = m_data.ToList();
            m_data.Clear();
            foreach (var kv in old)
                for (int i = 0; i < kv.Value.Count; i++) m_data[kv.Key.AppendElement(i)] = new List<T> { kv.Value[i] };
        }
        public void Reverse() { foreach (var b in m_data.Values) b.Reverse(); }
        /// <summary>Drops the path elements every path shares, once there are several paths.</summary>
        public void Simplify()
        {
            if (m_data.Count < 2) return;
            var keys = m_data.Keys.ToList();
            int lead = 0;
            while (keys.All(k => k.Length > lead + 1) && keys.All(k => k[lead] == keys[0][lead])) lead++;
            if (lead == 0) return;
            var old = m_data.ToList();
            m_data.Clear();
            foreach (var kv in old) m_data[new GH_Path(kv.Key.Indices.Skip(lead).ToArray())] = kv.Value;
        }
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public IEnumerator GetEnumerator() => AllData(false).GetEnumerator();
        public override string ToString() => $"{PathCount} branches, {DataCount} items";
    }
}

namespace Grasshopper
{
    /// <summary>A data tree of plain values, as scripts build them.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        readonly SortedList<GH_Path, List<T>> m_data = new();
        public int BranchCount => m_data.Count;
        public int DataCount => m_data.Values.Sum(b => b.Count);
        public IList<GH_Path> Paths => m_data.Keys.ToList();
        public List<List<T>> Branches => m_data.Values.ToList();
        public GH_Path Path(int index) => m_data.Keys[index];
        public List<T> Branch(int index) => m_data.Values[index];
        public List<T> Branch(GH_Path path) => m_data.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        public bool PathExists(GH_Path path) => m_data.ContainsKey(path);
        public List<T> EnsurePath(GH_Path path)
        {
            if (!m_data.TryGetValue(path, out var b)) m_data[path] = b = new List<T>();
            return b;
        }
        public void Add(T item) => Add(item, new GH_Path(0));
        public void Add(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AddRange(IEnumerable<T> items) => AddRange(items, new GH_Path(0));
        public void AddRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public List<T> AllData() => m_data.Values.SelectMany(b => b).ToList();
        public void Clear() => m_data.Clear();
        public override string ToString() => $"Tree {{{BranchCount} branches, {DataCount} items}}";
    }
}
