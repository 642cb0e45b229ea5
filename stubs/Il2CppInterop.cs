// Stand-in for Il2CppInterop (the IL2CPP interop runtime): every wrapper is the object itself, with
// a pointer that is unique per object, and casts are managed casts.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;
        }

        protected Il2CppObjectBase() : this(IntPtr.Zero)
        {
        }

        public IntPtr Pointer { get; internal set; }

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 16));

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    // Only here so that `using Il2CppInterop.Runtime.InteropTypes.Arrays;` resolves; the stand-ins
    // hand out managed arrays.
    public abstract class Il2CppArrayBase<T>
    {
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        // A managed class from outside the stand-ins has to be registered before it can become a
        // component, as with the real injector.
        internal static void EnsureRegistered(Type type)
        {
            if (type.Assembly != typeof(ClassInjector).Assembly && !Registered.Contains(type))
            {
                throw new InvalidOperationException($"{type.FullName} was not registered with ClassInjector.");
            }
        }
    }
}
