/*
 * Keeps one registry of refund bonus providers and activity checks per AppDomain, stored under
 * fixed string keys with AppDomain.SetData. Separate mod assemblies that each compile their own
 * copy of this class therefore see the same dictionaries. Registration locks on the AppDomain
 * object, which all copies share, while the readers sum bonuses and test activity without locking.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanteFen
{
    // Remboursement bonus partagé entre mods : chaque mod enregistre sa part
    // et son état dans les données de l'AppDomain.
    internal static class RefundBonus
    {
        private const string ProvidersKey = "evrivik.refund.providers";
        private const string ActiveKey = "evrivik.refund.active";

        /// <summary>
        /// Registering an id again replaces both its bonus and its active check. If the stored data
        /// is missing or of another type, a new dictionary takes its place.
        /// </summary>
        public static void Register(string id, Func<float> bonus, Func<bool> active)
        {
            lock (AppDomain.CurrentDomain)
            {
                var providers = AppDomain.CurrentDomain.GetData(ProvidersKey)
                    as Dictionary<string, Func<float>> ?? new Dictionary<string, Func<float>>();
                providers[id] = bonus;
                AppDomain.CurrentDomain.SetData(ProvidersKey, providers);
                var activeChecks = AppDomain.CurrentDomain.GetData(ActiveKey)
                    as Dictionary<string, Func<bool>> ?? new Dictionary<string, Func<bool>>();
                activeChecks[id] = active;
                AppDomain.CurrentDomain.SetData(ActiveKey, activeChecks);
            }
        }

        // Vrai si au moins un mod enregistré est actif.
        public static bool SalvageActive
        {
            get
            {
                if (!(AppDomain.CurrentDomain.GetData(ActiveKey) is Dictionary<string, Func<bool>> active))
                {
                    return false;
                }

                foreach (Func<bool> provider in active.Values)
                {
                    try
                    {
                        // The first provider returning true ends the scan; a provider that throws
                        // counts as inactive.
                        if (provider())
                        {
                            return true;
                        }
                    }
                    catch (System.Exception)
                    {
                        // fournisseur défaillant
                    }
                }

                return false;
            }
        }

        public static float Total
        {
            get
            {
                float total = 0f;
                if (AppDomain.CurrentDomain.GetData(ProvidersKey) is Dictionary<string, Func<float>> providers)
                {
                    foreach (Func<float> provider in providers.Values)
                    {
                        // Negative bonuses are clamped to zero and throwing providers add nothing:
                        // providers returning 0.1, -0.2 and 0.05 total 0.15.
                        try { total += Mathf.Max(0f, provider()); }
                        catch (System.Exception) { /* fournisseur défaillant */ }
                    }
                }

                return total;
            }
        }
    }
}
