/*
 * Shares one on/off flag between the mods through AppDomain data; Active is false until something
 * calls Set(true).
 */
using System;

namespace LanteFen;

internal static class Vanilla
{
    const string Key = "evrivik.vanilla";
    public static bool Active => AppDomain.CurrentDomain.GetData(Key) is bool b && b;
    public static void Set(bool active) => AppDomain.CurrentDomain.SetData(Key, active);
}
