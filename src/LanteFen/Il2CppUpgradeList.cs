using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Runtime.VersionSpecific.FieldInfo;
using Object = Il2CppSystem.Object;

namespace LanteFen;

/// <summary>
/// Storage layout of Il2CppSystem.Collections.Generic.List&lt;UpgradeData&gt;,
/// read through the field offsets reported by the IL2CPP runtime and
/// checked before use.
/// </summary>
internal static partial class Il2CppUpgradeList
{
    /// <summary>
    /// Pointer-sized words before an IL2CPP array's elements: 32 bytes in a 64-bit process.
    /// </summary>
    static readonly int ArrayHeader = 4 * IntPtr.Size;
    static bool _layoutReady, _layoutValid;
    static int _elementSize, _offType, _offValues, _offCosts, _offTiers;

    /// <summary>
    /// Reading this or Layout computes the layout first.
    /// </summary>
    public static bool LayoutValid
    {
        get
        {
            EnsureLayout();
            return _layoutValid;
        }
    }

    /// <summary>
    /// Throws rather than returning a default offset when the runtime has no field of that name.
    /// </summary>
    static int FieldOffset(IntPtr cls, string name)
    {
        IntPtr info = IL2CPP.il2cpp_class_get_field_from_name(cls, name);
        if (info == IntPtr.Zero)
        {
            throw new MissingFieldException("UpgradeManager.UpgradeData", name);
        }

        return (int)IL2CPP.il2cpp_field_get_offset(info);
    }

    public static string Layout
    {
        get
        {
            EnsureLayout();
            return $"élément {_elementSize} octets, type +{_offType}, values +{_offValues}, costs +{_offCosts}, availableTiers +{_offTiers}, contrôle {(_layoutValid ? "OK" : "ÉCHEC")}";
        }
    }

    /// <summary>
    /// Elements in use (_size), not the capacity of the backing array.
    /// </summary>
    public static int Count => UpgradeManager.Upgrades._size;

    /// <summary>
    /// Index of the FIRST element of type `type`, or -1.
    /// </summary>
    public static int IndexOf(UpgradeType type)
    {
        // Linear scan. Only the first match is returned; later duplicates are never seen.
        int count = Count;
        for (int i = 0; i < count; i++)
        {
            if (TypeAt(i) == type)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Interop's own view of an element — human diagnostic only: any
    /// exception is reported as its type name instead of being thrown.
    /// </summary>
    public static string InteropView(int index)
    {
        try
        {
            // The Interop indexer can throw on a bad index or layout. That is caught below.
            UpgradeManager.UpgradeData item = UpgradeManager.Upgrades[index];
            return $"interop lit type={(int)item.upgradeType}, values={item.values?.Length}, costs={item.costs?.Length}";
        }
        catch (Exception e)
        {
            return "interop : " + e.GetType().Name;
        }
    }

}
