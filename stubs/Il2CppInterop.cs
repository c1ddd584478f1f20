// Stand-in for Il2CppInterop (the IL2CPP runtime as BepInEx's interop layer shows it) and the
// Il2CppSystem collections, which can't be had here. Objects get a unique pointer; the IL2CPP
// class and field look-ups are answered from the managed type's own fields, laid out in native
// memory as IL2CPP lays out a struct (each field at its natural alignment, after an object header
// when boxed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : NewPointer();

        internal static IntPtr NewPointer() => new(Interlocked.Increment(ref _next) * 16);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        IntPtr _native;

        public int _size => Count;

        /// <summary>
        /// The backing array as IL2CPP holds it: a native block, header then elements. Laid out
        /// anew at each read; the block of the previous read is freed.
        /// </summary>
        public Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _items
        {
            get
            {
                if (_native != IntPtr.Zero) Marshal.FreeHGlobal(_native);
                _native = Il2CppInterop.Runtime.NativeLayout.Array(this);
                return new(_native);
            }
        }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => NativeLayout.Handle(typeof(T));
    }

    public static class IL2CPP
    {
        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name)
        {
            var type = (Type)NativeLayout.Of(klass);
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? IntPtr.Zero : NativeLayout.Handle(field);
        }

        /// <summary>As IL2CPP: the offset in the boxed object, header included.</summary>
        public static uint il2cpp_field_get_offset(IntPtr field)
        {
            var info = (FieldInfo)NativeLayout.Of(field);
            return (uint)(NativeLayout.Header + NativeLayout.Fields(info.DeclaringType).First(f => f.Field == info).Offset);
        }

        public static int il2cpp_class_value_size(IntPtr klass, ref uint align)
        {
            var type = (Type)NativeLayout.Of(klass);
            align = (uint)NativeLayout.Align(type);
            return NativeLayout.Size(type);
        }
    }

    internal static class NativeLayout
    {
        static readonly System.Collections.Generic.List<object> Handles = new();

        /// <summary>Object header of a boxed value: class pointer and monitor.</summary>
        internal static int Header => 2 * IntPtr.Size;

        internal static IntPtr Handle(object key)
        {
            lock (Handles)
            {
                int i = Handles.IndexOf(key);
                if (i < 0) { Handles.Add(key); i = Handles.Count - 1; }
                return new IntPtr(i + 1);
            }
        }

        internal static object Of(IntPtr handle)
        {
            lock (Handles) return Handles[(int)handle - 1];
        }

        static bool Inline(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum;

        /// <summary>Size of a field or array slot: references are pointers.</summary>
        static int SlotSize(Type t) =>
            t.IsEnum ? SlotSize(Enum.GetUnderlyingType(t))
            : !t.IsValueType ? IntPtr.Size
            : t == typeof(bool) ? 1 : t == typeof(char) ? 2
            : t.IsPrimitive ? Marshal.SizeOf(t) : Size(t);

        internal static int Align(Type t) =>
            Inline(t) ? Fields(t).Select(f => Align(f.Field.FieldType)).DefaultIfEmpty(1).Max() : SlotSize(t);

        internal static (FieldInfo Field, int Offset)[] Fields(Type t)
        {
            var result = new System.Collections.Generic.List<(FieldInfo, int)>();
            int at = 0;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).OrderBy(f => f.MetadataToken))
            {
                int align = Align(f.FieldType);
                at = (at + align - 1) / align * align;
                result.Add((f, at));
                at += SlotSize(f.FieldType);
            }
            return result.ToArray();
        }

        internal static int Size(Type t)
        {
            var fields = Fields(t);
            int end = fields.Length == 0 ? 1 : fields[^1].Offset + SlotSize(fields[^1].Field.FieldType);
            int align = Align(t);
            return (end + align - 1) / align * align;
        }

        /// <summary>IL2CPP array: class, monitor, bounds, length, then the elements.</summary>
        internal static IntPtr Array<T>(System.Collections.Generic.List<T> list)
        {
            int size = SlotSize(typeof(T)), header = 4 * IntPtr.Size;
            IntPtr block = Marshal.AllocHGlobal(header + Math.Max(1, list.Count * size));
            for (int i = 0; i < header + list.Count * size; i++) Marshal.WriteByte(block, i, 0);
            Marshal.WriteIntPtr(block, Handle(typeof(T)));
            Marshal.WriteIntPtr(block, 3 * IntPtr.Size, new IntPtr(list.Count));
            for (int i = 0; i < list.Count; i++) Write(block + header + i * size, typeof(T), list[i]);
            return block;
        }

        static void Write(IntPtr at, Type t, object value)
        {
            if (Inline(t))
            {
                foreach (var (field, offset) in Fields(t)) Write(at + offset, field.FieldType, field.GetValue(value));
                return;
            }
            // A reference field holds the object's pointer (its handle for a plain managed object).
            long bits = value switch
            {
                null => 0,
                float f => BitConverter.SingleToInt32Bits(f),
                double d => BitConverter.DoubleToInt64Bits(d),
                bool b => b ? 1 : 0,
                Enum or IConvertible when t.IsValueType => Convert.ToInt64(value),
                InteropTypes.Il2CppObjectBase o => (long)o.Pointer,
                _ => (long)Handle(value),
            };
            for (int k = 0; k < SlotSize(t); k++) Marshal.WriteByte(at, k, (byte)(bits >> (8 * k)));
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> Registered = new();

        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

// Imported by the shared helpers, nothing called from them.
namespace Il2CppInterop.Runtime.Runtime { internal static class NamespaceMarker { } }
namespace Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo { internal static class NamespaceMarker { } }
