using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace LanteFen;

/// <summary>
/// Layout of an UpgradeData element, computed once from the IL2CPP runtime, and the reads that
/// rest on it.
/// </summary>
internal static partial class Il2CppUpgradeList
{
    static void EnsureLayout()
    {
        if (_layoutReady)
        {
            return;
        }

        _layoutReady = true;
        try
        {
            IntPtr cls = Il2CppClassPointerStore<UpgradeManager.UpgradeData>.NativeClassPtr;
            uint align = 0;
            _elementSize = IL2CPP.il2cpp_class_value_size(cls, ref align);
            // A value type's field offsets count the boxed object's header (class and monitor),
            // which an array element does not have.
            int header = 2 * IntPtr.Size;
            _offType = FieldOffset(cls, "upgradeType") - header;
            _offValues = FieldOffset(cls, "values") - header;
            _offCosts = FieldOffset(cls, "costs") - header;
            _offTiers = FieldOffset(cls, "availableTiers") - header;
            _layoutValid = Fits(_offType, sizeof(int)) && Fits(_offValues, IntPtr.Size)
                && Fits(_offCosts, IntPtr.Size) && Fits(_offTiers, sizeof(int));
        }
        catch (MissingFieldException)
        {
            // A missing field leaves the layout invalid: nothing is read through it.
            _layoutValid = false;
        }
    }

    static bool Fits(int offset, int size) => offset >= 0 && offset + size <= _elementSize;

    /// <summary>
    /// Type of element `index`, read from the list's backing array. Refuses rather than read
    /// memory through an unchecked layout.
    /// </summary>
    static UpgradeType TypeAt(int index)
    {
        if (!LayoutValid)
        {
            throw new InvalidOperationException("disposition de UpgradeData non vérifiée : " + Layout);
        }

        IntPtr items = UpgradeManager.Upgrades._items.Pointer;
        return (UpgradeType)Marshal.ReadInt32(items, ArrayHeader + index * _elementSize + _offType);
    }
}
