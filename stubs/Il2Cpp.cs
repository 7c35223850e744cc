// Stand-in for Il2CppInterop and the Il2CppSystem types that the mod names. Here the "IL2CPP" side is
// plain managed code, so the wrappers hold managed values and there is nothing to register.
using System;

namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type managed;
        internal Type(System.Type managed) { this.managed = managed; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// Empty in this stub; Il2CppInterop's method registers the managed class with the IL2CPP
        /// runtime so that the engine can create it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        internal readonly T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
