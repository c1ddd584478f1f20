using System;
using System.IO;

namespace LanteFen
{
    // Sauvegardes des mods, placées dans le dossier de sauvegarde du jeu
    // sous un préfixe commun.
    internal static class SaveSlotApi
    {
        private const string VersionKey = "evrivik.saveslot.version";
        public const string Prefix = "evrivik_";

        public static string Directory => GameInstance.SaveDirectory;

        // Un nom par mod, sous le préfixe commun.
        public static string PathOf(string name) =>
            System.IO.Path.Combine(Directory, Prefix + name);

        public static int Version
        {
            // The counter is shared by every mod in the process. It starts at 0 and lives only in
            // memory.
            get => AppDomain.CurrentDomain.GetData(VersionKey) is int v ? v : 0;
        }

        public static void BumpVersion()
        {
            AppDomain.CurrentDomain.SetData(VersionKey, Version + 1);
        }

        // Reprend l'ancien fichier sous le nouveau nom s'il n'en existe pas
        // encore.
        public static void Migrate(string oldPath, string name)
        {
            // An existing file under the new name is never overwritten. Any IO error is swallowed,
            // which leaves the old file in place.
            try
            {
                string path = PathOf(name);
                if (File.Exists(oldPath) && !File.Exists(path))
                {
                    File.Move(oldPath, path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
