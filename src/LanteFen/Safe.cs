using System;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;

namespace LanteFen;

/// <summary>
/// A crash in a mod's patch must never take the game down with it.
///
/// Everything beyond the game's own code is wrapped here: the error is
/// reported once — never every frame — and the game carries on.
/// </summary>
internal static class Safe
{
    static readonly ManualLogSource Log = Logger.CreateLogSource("EVRIVIK Safe");
    /// <summary>
    /// One entry per distinct place, exception type and message. A repeated failure is logged once
    /// per process.
    /// </summary>
    static readonly HashSet<string> Reported = new();

    public static void Run(string where, Action action)
    {
        try
        {
            // Every exception is swallowed after reporting, so callers always continue.
            action();
        }
        catch (Exception e)
        {
            Report(where, e);
        }
    }

    /// <summary>
    /// PREFIXES only: returns whether the original method must run. An
    /// exception means "run the original method", as Harmony itself does,
    /// and is reported exactly like the other safety nets: never an empty
    /// catch that silently changes behaviour.
    /// </summary>
    public static bool Prefix(string where, Func<bool> prefix)
    {
        try
        {
            return prefix();
        }
        catch (Exception e)
        {
            Report(where, e);
            // True lets Harmony run the original method.
            return true;
        }
    }

    static void Report(string where, Exception e)
    {
        // Add returns false for a failure already logged. A different message is logged again.
        if (Reported.Add(where + e.GetType().Name + e.Message))
        {
            Log.LogError($"{where} : {e.GetType().Name} : {e.Message} (ignoré, le jeu continue)\n{e.StackTrace}");
        }
    }
}
