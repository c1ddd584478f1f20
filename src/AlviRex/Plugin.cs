/*
 * On load, the plugin stores its logger and config, and restores any player save left aside by an
 * interrupted tutorial. It then applies every Harmony patch in the assembly, attaches the tutorial
 * behaviour, and publishes a start action and a completion query through AppDomain data slots.
 * Isolation moves the player's save files into a backup folder while the tutorial runs and copies
 * them back at the end. A flag file is the only record that a tutorial is under way, which is what
 * lets the next launch find and undo an interrupted session. WriteTutorialSave shapes the
 * persistent save used for the tutorial run.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime.Injection;
using LanteFen;

namespace AlviRex
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BasePlugin
    {
        /// <summary>
        /// Also passed as the Harmony id when patching.
        /// </summary>
        public const string Guid = "evrivik.tutorial";
        public const string Name = "EVRIVIK Didacticiel";
        public const string Version = "1.1.0";
        /// <summary>
        /// Assigned first in Load, because RecoverAfterCrash and Isolation log through it.
        /// </summary>
        internal static ManualLogSource Logger;
        internal static ConfigEntry<Key> LayoutKey;
        internal static ConfigFile Settings;

        public override void Load()
        {
            Logger = Log;
            Settings = Config;
            // Touche du mode déplacement du panneau d'objectifs.
            LayoutKey = Config.Bind("Affichage", "MoveKey", Key.F11,
                "Mode déplacement du panneau d'objectifs : glisser à la souris, clic droit = position d'origine.");
            // Runs before patching and before the behaviour is added, so a save left aside by a
            // crashed session is back in place before the tutorial code starts.
            Isolation.RecoverAfterCrash();
            Milo.Bind(Config);

            // Applies every Harmony-annotated class in this assembly, including the rule patches.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            AddComponent<TutorialBehaviour>();

            // Point d'entrée pour le menu principal : un mod ne dépend pas d'un autre.
            AppDomain.CurrentDomain.SetData("evrivik.tutorial.start", new Action<MainMenuController>(TutorialBehaviour.Launch));
            // Indique aux autres mods si le didacticiel a déjà été terminé.
            AppDomain.CurrentDomain.SetData("evrivik.tutorial.done", new Func<bool>(() => Isolation.EverCompleted));

            Log.LogInfo($"{Name} {Version} chargé");
        }
    }

    // Mise de côté de la partie du joueur : le didacticiel joue avec ses propres
    // fichiers puis remet les originaux en place.
    internal static class Isolation
    {
        /// <summary>
        /// Folder under the persistent data path, with GameInstance.Suffix appended to its name.
        /// </summary>
        private static string Root => System.IO.Path.Combine(Application.persistentDataPath, "AlviRex" + GameInstance.Suffix);
        private static string Backup => System.IO.Path.Combine(Root, "partie-du-joueur");
        private static string ActiveFlag => System.IO.Path.Combine(Root, "en-cours.txt");
        private static string DoneFlag => System.IO.Path.Combine(Root, "termine.txt");
        /// <summary>
        /// The flag file alone marks a tutorial in progress, so the state survives a restart.
        /// </summary>
        public static bool Active => System.IO.File.Exists(ActiveFlag);
        public static bool EverCompleted => System.IO.File.Exists(DoneFlag);

        // Les fichiers du jeu et ceux des mods (préfixe evrivik_).
        private static System.Collections.Generic.IEnumerable<string> PartFiles(string dir)
        {
            if (!System.IO.Directory.Exists(dir)) yield break;
            foreach (var file in System.IO.Directory.GetFiles(dir))
            {
                string name = System.IO.Path.GetFileName(file);
                // Takes the two game saves by exact name, plus any file starting with the prefix.
                // Other files in the folder are neither backed up nor deleted.
                if (name == "game.save" || name == "persistent.save" || name.StartsWith(SaveSlotApi.Prefix, StringComparison.Ordinal))
                    yield return file;
            }
        }

        private static string Live => SaveSlotApi.Directory;

        /// <summary>
        /// The backup is cleared, filled and checked before the flag is written, and the originals
        /// are deleted only after the flag exists. An interruption before the flag leaves the
        /// originals in place. An interruption after it leaves a flagged, complete backup for
        /// RecoverAfterCrash to restore.
        /// </summary>
        public static void Begin()
        {
            System.IO.Directory.CreateDirectory(Backup);
            foreach (var file in PartFiles(Backup).ToList()) System.IO.File.Delete(file);  // une seule sauvegarde possible

            var originals = PartFiles(Live).ToList();
            foreach (var file in originals)
                System.IO.File.Copy(file, System.IO.Path.Combine(Backup, System.IO.Path.GetFileName(file)), true);

            // Vérification : s'il manque une copie, on n'efface rien du tout.
            foreach (var file in originals)
                if (!System.IO.File.Exists(System.IO.Path.Combine(Backup, System.IO.Path.GetFileName(file))))
                    throw new System.IO.IOException("copie de " + System.IO.Path.GetFileName(file) + " introuvable : didacticiel annulé");

            // Written before any deletion, so a session that dies past this point is restored from
            // the backup on the next launch.
            System.IO.File.WriteAllText(ActiveFlag, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            foreach (var file in originals) System.IO.File.Delete(file);
            SaveSlotApi.BumpVersion();
            Plugin.Logger.LogInfo($"Didacticiel : partie du joueur mise de côté ({originals.Count} fichier(s))");
        }

        /// <summary>
        /// Returns without doing anything unless the flag exists, so a repeated call, or one
        /// without Begin, has no effect.
        /// </summary>
        public static void End(bool completed)
        {
            if (!Active) return;
            // Tutorial files are removed first, so none are left beside the restored ones.
            foreach (var file in PartFiles(Live).ToList()) System.IO.File.Delete(file);
            var backups = PartFiles(Backup).ToList();
            foreach (var file in backups)
                System.IO.File.Copy(file, System.IO.Path.Combine(Live, System.IO.Path.GetFileName(file)), true);
            // Deleted only after every copy. If copying throws, the flag stays and the next launch
            // tries the restore again.
            System.IO.File.Delete(ActiveFlag);
            // Didacticiel terminé : on le note pour les lancements suivants.
            if (completed) System.IO.File.WriteAllText(DoneFlag, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            SaveSlotApi.BumpVersion();
            Plugin.Logger.LogInfo($"Didacticiel {(completed ? "terminé" : "quitté")} : partie du joueur remise en place ({backups.Count} fichier(s))");
        }

        // L'interruption brutale (crash, coupure) est détectée au lancement suivant.
        public static void RecoverAfterCrash()
        {
            try
            {
                if (!Active) return;
                Plugin.Logger.LogWarning("Didacticiel interrompu à la dernière session : remise en place de la partie du joueur");
                // Passing false means an interrupted tutorial never writes the done flag.
                End(false);
            }
            catch (Exception e)
            {
                // End never deletes the backup folder, so the files remain there and its path is
                // logged.
                Plugin.Logger.LogError($"Remise en place impossible : {e.Message}. Copie intacte dans {Backup}");
            }
        }

        // Partie neuve de didacticiel : Tier 2, première run, objectif 1 000.
        public static void WriteTutorialSave()
        {
            // Starts from the current persistent data and overwrites only the fields below; all
            // other fields keep their values.
            var data = SaveSystem.LoadPersistent();
            data.RunCount = 1;
            data.Tier = 1;                            // Tier 2
            data.IsComputerScene = false;
            data.HasPendingRunResults = false;
            data.HasCompletedDemo = false;
            data.ResumeAfterFirstCrash = false;
            // Seule la première rencontre compte comme déjà vue.
            data.HasSeenFirstEncounter = true;
            data.HasSeenSecondEncounter = false;
            data.HasCraftedFirstBuild = false;
            data.HasOpenedBuildMenu = false;
            data.DataPoints = 0;
            data.CurrentQuotaTarget = 1000;
            data.CurrentQuotaProgress = 0;
            data.CurrentQuotaAttemptCount = 0;
            // Fresh empty lists of the Il2Cpp collection types the save data holds, so the run
            // starts with no stored container output and no upgrade tiers.
            data.MainContainerOutputStorage = new Il2CppSystem.Collections.Generic.List<Build.ResourceTypeQuantity>();
            data.UpgradeTiers = new Il2CppSystem.Collections.Generic.List<UpgradeManager.UpgradeTier>();
            SaveSystem.DeleteGameFile();              // aucune run en cours
            SaveSystem.SavePersistent(data);
        }
    }
}
