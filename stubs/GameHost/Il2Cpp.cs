// Stand-in for Il2CppInterop's runtime types and Il2CppSystem, as the mod calls them: managed
// arrays behind the interop array types, casts, type handles and the game's delegate type.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public Span<T> AsSpan() => Items;
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Holds nothing: the mod imports this namespace without using a type from it.</summary>
    public static class ClassInjector { }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public Type(System.Type type) => Managed = type;
        public System.Type Managed { get; }
    }

    /// <summary>The game's delegate type; += and -= combine and remove like a managed delegate.</summary>
    public sealed class Action<T>
    {
        private readonly System.Action<T> _action;
        private Action(System.Action<T> action) => _action = action;
        public void Invoke(T value) => _action(value);
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new(action);
        public static Action<T> operator +(Action<T> left, Action<T> right) =>
            (System.Action<T>)System.Delegate.Combine(left?._action, right?._action);
        public static Action<T> operator -(Action<T> left, Action<T> right) =>
            (System.Action<T>)System.Delegate.Remove(left?._action, right?._action);
    }
}
