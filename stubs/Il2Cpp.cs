// Stand-in for Il2CppInterop and the game's Il2Cpp base library: plain .NET types that let the toolkit run without the game.
using System.Collections;
using System.Collections.Concurrent;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;
        /// <summary>
        /// The pointer is a made-up address taken from a shared counter, 16 apart per object,
        /// instead of a native object address as in Il2CppInterop; here it only tells objects
        /// apart.
        /// </summary>
        [NonSerialized] readonly IntPtr pointer = new(0x10000 + Interlocked.Increment(ref next) * 16);
        public IntPtr Pointer => pointer;
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace StandIn
{
    // Lets Instantiate copy a collection with its elements remapped to clones.
    internal interface IRemap { object Remap(Func<object?, object?> map); }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, StandIn.IRemap
    {
        internal T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal abstract Il2CppArrayBase<T> Make(T[] values);
        object StandIn.IRemap.Remap(Func<object?, object?> map) => Make(Array.ConvertAll(items, x => (T)map(x)!));
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] values) : base((T[])values.Clone()) { }
        internal override Il2CppArrayBase<T> Make(T[] values) => new Il2CppReferenceArray<T>(values);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] values) : base((string[])values.Clone()) { }
        internal override Il2CppArrayBase<string> Make(string[] values) => new Il2CppStringArray(values);
        public static implicit operator Il2CppStringArray(string[] values) => values == null ? null! : new(values);
    }

}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        static readonly ConcurrentDictionary<Type, Il2CppSystem.Type> types = new();
        public static Il2CppSystem.Type Of<T>() => From(typeof(T));
        /// <summary>
        /// Returns one cached wrapper per managed System.Type and never checks that a matching
        /// IL2CPP class exists, unlike Il2CppInterop, which looks up the native class.
        /// </summary>
        public static Il2CppSystem.Type From(Type type) => types.GetOrAdd(type, t => new Il2CppSystem.Type(t));
    }

    /// <summary>
    /// Unlike Il2CppInterop, which builds a native delegate that calls back into managed code,
    /// ConvertDelegate here returns a plain managed delegate bound to the given delegate's Invoke.
    /// </summary>
    public static class DelegateSupport
    {
        // Binds a delegate of type T to the given delegate's Invoke, so any compatible signature converts.
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate, @delegate.GetType().GetMethod("Invoke")!);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));
        /// <summary>
        /// This only records the type in a set, while Il2CppInterop builds a native IL2CPP class
        /// for it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type type) { lock (registered) registered.Add(type); }
        // The stand-in's own types play the game's native classes; others must be registered first.
        internal static bool Known(Type type) => type.Assembly == typeof(ClassInjector).Assembly || Registered(type);
        internal static bool Registered(Type type) { lock (registered) return registered.Contains(type); }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => Il2CppInterop.Runtime.Il2CppType.From(GetType());
    }

    public class Type : Object
    {
        internal readonly System.Type Net;
        internal Type(System.Type type) { Net = type; }
        public string Name => Net.Name;
        public string? FullName => Net.FullName;
        public override string ToString() => Net.ToString();
    }

    public class Tuple<T1, T2> : Object
    {
        public Tuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using SC = System.Collections.Generic;

    public class List<T> : Object, SC.IEnumerable<T>, StandIn.IRemap
    {
        readonly SC.List<T> items;
        public List() { items = new(); }
        public List(SC.IEnumerable<T> values) { items = new(values); }
        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public bool Contains(T item) => items.Contains(item);
        public void Clear() => items.Clear();
        public T[] ToArray() => items.ToArray();
        public SC.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        SC.IEnumerator<T> SC.IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        object StandIn.IRemap.Remap(Func<object?, object?> map) => new List<T>(items.Select(x => (T)map(x)!));
    }

    public class KeyValuePair<TKey, TValue> : Object
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object, SC.IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
    {
        readonly SC.Dictionary<TKey, TValue> items = new();
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public void Add(TKey key, TValue value) => items.Add(key, value);
        public bool Remove(TKey key) => items.Remove(key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value!);
        /// <summary>
        /// The enumerator walks a snapshot taken by ToArray, so adding or removing keys while
        /// enumerating does not throw here, unlike the game's Dictionary, which throws
        /// InvalidOperationException.
        /// </summary>
        public Enumerator GetEnumerator() => new(items.ToArray());
        SC.IEnumerator<KeyValuePair<TKey, TValue>> SC.IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public sealed class Enumerator : SC.IEnumerator<KeyValuePair<TKey, TValue>>
        {
            readonly SC.KeyValuePair<TKey, TValue>[] entries;
            int index = -1;
            internal Enumerator(SC.KeyValuePair<TKey, TValue>[] entries) { this.entries = entries; }
            public KeyValuePair<TKey, TValue> Current => new(entries[index].Key, entries[index].Value);
            object IEnumerator.Current => Current;
            public bool MoveNext() => ++index < entries.Length;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }

    public class LinkedListNode<T> : Object
    {
        public LinkedListNode(T value) { Value = value; }
        public T Value { get; set; }
        public LinkedListNode<T>? Next { get; internal set; }
    }

    public class LinkedList<T> : Object, SC.IEnumerable<T>
    {
        public LinkedListNode<T>? First { get; private set; }
        public LinkedListNode<T>? Last { get; private set; }
        public int Count { get; private set; }
        public LinkedListNode<T> AddLast(T value)
        {
            var node = new LinkedListNode<T>(value);
            if (Last != null) Last.Next = node; else First = node;
            Last = node; Count++;
            return node;
        }
        public SC.IEnumerator<T> GetEnumerator() { for (var n = First; n != null; n = n.Next) yield return n.Value; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
