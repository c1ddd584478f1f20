using System;
using System.IO;
using System.Threading;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using UnityEngine;

namespace LanteFen;

/// <summary>
/// Ability to run several copies of the game on the same PC.
///
/// Each copy takes the first free instance slot (a named mutex kept while
/// the process runs). The usual installation is slot 0; the test copies
/// get their own save folder, prepared from the account's save, and the
/// game's save paths are redirected there.
/// </summary>
internal static class GameInstance
{
    const string IndexKey = "evrivik.instance.index";
    const string MutexKey = "evrivik.instance.mutex";
    const string ErrorKey = "evrivik.instance.error";
    /// <summary>
    /// The slot number is appended: names end in 0 to 3. Named mutexes are visible to other
    /// processes.
    /// </summary>
    const string MutexName = "EVRIVIK_SpaceCatDigger_Instance_";

    public const int Max = 4;

    /// <summary>0 = the usual installation; 1, 2 and 3 = test copies.</summary>
    public static int Index
    {
        get
        {
            // Cached for the whole process, so the slot is taken and the saves prepared only once,
            // whichever mod asks first.
            if (AppDomain.CurrentDomain.GetData(IndexKey) is int cached)
            {
                return cached;
            }

            int index = 0;
            Mutex? mutex = null;
            // If all Max slots are held, the loop ends with index equal to Max and no mutex.
            for (; index < Max; index++)
            {
                // Not owned, only kept open. Its existence alone marks the slot as taken.
                Mutex candidate = new(false, MutexName + index, out bool created);
                if (created)
                {
                    mutex = candidate; // kept while the process runs
                    break;
                }
                candidate.Dispose(); // taken by a sibling copy → next index
            }

            // Holding the reference here keeps the handle open for the process's lifetime.
            AppDomain.CurrentDomain.SetData(MutexKey, mutex);
            AppDomain.CurrentDomain.SetData(IndexKey, index);

            if (index > 0)
            {
                PrepareTestSaves(index);
            }

            return index;
        }
    }

    public static bool IsTest => Index > 0;

    /// <summary>
    /// Displayed next to the version: the instance is visible on the
    /// main menu while testing.
    /// </summary>
    public static string Suffix => IsTest ? "_test" + (Index + 1) : "";

    /// <summary>
    /// Folder holding the save (mod registry included).
    /// </summary>
    public static string SaveDirectory => DirectoryOf(Index);

    static string DirectoryOf(int index)
    {
        // Example: index 1 gives the folder coop_test_2, matching the "_test2" suffix.
        return index <= 0
            ? Application.persistentDataPath
            : Path.Combine(Application.persistentDataPath, "coop_test_" + (index + 1));
    }

    /// <summary>Copies still running (for the quit confirmation).</summary>
    public static int OthersRunning()
    {
        int own = Index;
        int count = 0;
        for (int i = 0; i < Max; i++)
        {
            if (i == own)
            {
                continue;
            }

            // Only whether the name exists is counted. The handle is closed at once.
            if (Mutex.TryOpenExisting(MutexName + i, out Mutex? other))
            {
                other.Dispose();
                count++;
            }
        }

        return count;
    }

    public static string? Error => AppDomain.CurrentDomain.GetData(ErrorKey) as string;

    /// <summary>
    /// Empties the per-instance folder, copies the account's persistent
    /// save and the mod registries into it, then points the game's save
    /// paths there.
    /// </summary>
    static void PrepareTestSaves(int index)
    {
        ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("EVRIVIK Instance");
        try
        {
            string source = Application.persistentDataPath;
            string directory = DirectoryOf(index);
            Directory.CreateDirectory(directory);

            // Old test folder emptied first, so no stale state is kept.
            foreach (string stale in Directory.GetFiles(directory))
            {
                // Only top-level files are removed. Subfolders stay.
                File.Delete(stale);
            }

            foreach (string file in Directory.GetFiles(source))
            {
                string name = Path.GetFileName(file);
                // Only the persistent save and files starting with "evrivik_" are copied. game.save is
                // not.
                if (name == "persistent.save" || name.StartsWith(SaveSlotApi.Prefix, StringComparison.Ordinal))
                {
                    File.Copy(file, Path.Combine(directory, name), true);
                }
            }

            string gamePath = directory + "/game.save";
            string persistentPath = directory + "/persistent.save";
            SaveSystem.GameFileName = gamePath;
            SaveSystem.PersistentFileName = persistentPath;
            // Read back so a setter that ignored the value is caught.
            if (SaveSystem.GameFileName != gamePath || SaveSystem.PersistentFileName != persistentPath)
            {
                // The paths did not take: this copy would write in the
                // real save folder.
                throw new InvalidOperationException("chemins de sauvegarde du jeu non modifiables");
            }

            log.LogInfo($"Exemplaire n° {index + 1} du jeu sur ce PC : sauvegarde de test dans {directory}");
        }
        catch (Exception e)
        {
            // Kept for display. The copy keeps running with the game's own paths.
            AppDomain.CurrentDomain.SetData(ErrorKey, e.Message);
            log.LogError($"Exemplaire n° {index + 1} : sauvegarde de test impossible ({e.Message}). CET EXEMPLAIRE ÉCRIT DANS LA VRAIE SAUVEGARDE.");
        }
    }
}
