// Stand-in for Il2CppInterop: interop object base, delegate conversion and the array wrappers.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Pointers here are counter values starting at 0x1000 in steps of 8 and point at no native
        /// object, unlike Il2CppInterop, where Pointer holds the address of a real Il2Cpp object.
        /// </summary>
        private static long nextPointer = 0x1000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new Dictionary<IntPtr, WeakReference<Il2CppObjectBase>>();

        public Il2CppObjectBase()
        {
            AssignPointer();
        }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        public IntPtr Pointer { get; private set; }

        // A copy made with MemberwiseClone gets a pointer of its own.
        protected void AssignPointer()
        {
            Pointer = new IntPtr(Interlocked.Add(ref nextPointer, 8));
            lock (Live)
            {
                Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
            }
        }

        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }

        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (Live)
            {
                return Live.TryGetValue(pointer, out WeakReference<Il2CppObjectBase> reference)
                    && reference.TryGetTarget(out Il2CppObjectBase target) ? target : null;
            }
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppArrayBase(T[] items)
        {
            this.items = items;
        }

        public int Count => items.Length;

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>, ICloneable where T : struct
    {
        public Il2CppStructArray(long length) : base(new T[length])
        {
        }

        public Il2CppStructArray(T[] items) : base(items)
        {
        }

        public object Clone()
        {
            T[] copy = new T[Length];
            for (int i = 0; i < Length; i++)
            {
                copy[i] = this[i];
            }
            return new Il2CppStructArray<T>(copy);
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        // Il2Cpp delegates here are plain wrappers that call the managed delegate.
        public static TDelegate ConvertDelegate<TDelegate>(Delegate managed) where TDelegate : class
        {
            return (TDelegate)Activator.CreateInstance(typeof(TDelegate), managed);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// This class has no members here, while Il2CppInterop's ClassInjector registers managed types
    /// with the Il2Cpp runtime.
    /// </summary>
    public static class ClassInjector
    {
    }
}

namespace Il2CppSystem
{
    public class Action<T>
    {
        private readonly System.Action<T> managed;

        public Action(Delegate managed)
        {
            this.managed = (System.Action<T>)managed;
        }

        public void Invoke(T arg)
        {
            managed(arg);
        }
    }

    public class Action<T1, T2>
    {
        private readonly System.Action<T1, T2> managed;

        public Action(Delegate managed)
        {
            this.managed = (System.Action<T1, T2>)managed;
        }

        public void Invoke(T1 arg1, T2 arg2)
        {
            managed(arg1, arg2);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This list is a plain managed List, not a wrapper over a native Il2Cpp list as
    /// Il2CppInterop's generated types are.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
