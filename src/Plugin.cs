/*
 * Entry point of the mod, driven by Unity's Awake and Update. Awake binds the two general settings
 * and each whim's own settings, registers the network channel and the console command, then
 * applies the Harmony patches one class at a time. Update watches ZNet.instance: when it changes,
 * meaning a session was joined or left, the state and the day clock are reset. While a session
 * exists, the announcement is checked every frame. The clock and the state are advanced once per
 * second, clock first, so a new day's draw is applied before the active whim ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LokiCyriVan
{
    /// <summary>
    /// Loki, le petit facétieux. Chaque jour de jeu, il impose un caprice au monde entier :
    /// le serveur le tire au sort selon les poids configurés et le diffuse aux joueurs.
    /// Un admin peut l'imposer depuis la console.
    /// </summary>
    [BepInPlugin(ModGuid, ModNom, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "cyrivan.loki";
        public const string ModNom = "CyriVan Loki";
        public const string ModVersion = "1.1.0";

        internal static ConfigEntry<bool> SansRepetition;
        internal static ConfigEntry<float> PoidsJourCalme;

        /// <summary>
        /// Kept so that the static Journal can reach the instance Logger; Journal writes nothing
        /// until Awake has run.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Names of the patch classes whose patch applied, as queried by GreffePosee; a class that
        /// failed is never added.
        /// </summary>
        private static readonly HashSet<string> greffesPosees = new HashSet<string>();

        /// <summary>
        /// Last ZNet seen by Update; a change of reference marks a new or ended session.
        /// </summary>
        private ZNet partie;
        private float prochainTic;

        private void Awake()
        {
            instance = this;

            SansRepetition = Config.BindConfig("General", "SansRepetition", true,
                CyriVan.Langue.Reglage(
                    "true: the same whim never comes up two days in a row.",
                    "true : un même caprice ne sort jamais deux jours de suite."));
            // Capped at 0 to 100. At 0 the calm option still joins the draw, but Tirage drops
            // options whose weight is not positive, so a calm day can never come up.
            PoidsJourCalme = Config.BindConfig("General", "PoidsJourCalme", 0f,
                CyriVan.Langue.Reglage(
                    "Weight of the \"day without a whim\" in the draw. 0: there is a whim every day.",
                    "Poids du « jour sans caprice » dans le tirage. 0 : il y a un caprice chaque jour."),
                true, null, new AcceptableValueRange<float>(0f, 100f));

            foreach (Caprice caprice in Caprice.Tous)
                caprice.Configurer(Config);

            Reseau.Brancher();
            CommandManager.Instance.AddConsoleCommand(new CommandeLoki());
            PoserLesGreffes();
        }

        /// <summary>
        /// Pose les greffes classe par classe : une méthode cible manquante est signalée au
        /// démarrage sans empêcher les autres greffes.
        /// </summary>
        private void PoserLesGreffes()
        {
            Harmony harmony = new Harmony(ModGuid);
            int posees = 0, manquantes = 0;

            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Stays "?" if the failure happens before the attribute is read, so the error line
                // still has a target to print.
                string cible = "?";
                try
                {
                    HarmonyPatch attribut = type.GetCustomAttributes(typeof(HarmonyPatch), false)
                        .OfType<HarmonyPatch>().FirstOrDefault();
                    if (attribut == null)
                        continue;
                    cible = (attribut.info.declaringType != null ? attribut.info.declaringType.Name : "?")
                        + "." + attribut.info.methodName;

                    // An empty list of patched methods counts as a failure, so it is logged as
                    // missing like a thrown error.
                    List<System.Reflection.MethodInfo> patchees = harmony.CreateClassProcessor(type).Patch();
                    if (patchees == null || patchees.Count == 0)
                        throw new InvalidOperationException("la méthode n'a pas été trouvée");

                    posees++;
                    greffesPosees.Add(type.Name);
                    Logger.LogInfo("Greffe posée : " + type.Name + " sur " + cible + ".");
                }
                catch (Exception e)
                {
                    manquantes++;
                    // Harmony may wrap the real error, so the inner exception is logged when there
                    // is one.
                    Exception cause = e.InnerException ?? e;
                    Logger.LogError("Greffe MANQUANTE : " + type.Name + " sur " + cible + " (" + cause.GetType().Name
                        + " : " + cause.Message + "). L'effet correspondant ne fonctionnera pas sur cette machine.");
                }
            }

            Logger.LogInfo("Greffes : " + posees + " posée(s), " + manquantes + " manquante(s).");
        }

        private void Update()
        {
            // Unity's overloaded truth test turns a destroyed ZNet into a real null, which lets
            // ReferenceEquals notice that the session has ended.
            ZNet courante = ZNet.instance ? ZNet.instance : null;
            if (!ReferenceEquals(courante, partie))
            {
                partie = courante;
                Etat.Reinitialiser();
                // Resetting the last processed day makes the next Horloge.Tic redraw the current
                // day, even if it is the same day number as before.
                Horloge.Reinitialiser();
            }
            if (partie == null)
                return;

            // L'annonce est surveillée à chaque image.
            Annonce.Tic();

            // Unscaled time keeps the one-second rhythm independent of Time.timeScale. For
            // example, a tick at 10.3 s sets the next one for 11.3 s.
            if (Time.unscaledTime < prochainTic)
                return;
            prochainTic = Time.unscaledTime + 1f;

            // Le reste, une fois par seconde.
            Horloge.Tic();
            Etat.Tic();
        }

        /// <summary>Vrai si la classe de greffe nommée a été posée.</summary>
        internal static bool GreffePosee(string classe) => greffesPosees.Contains(classe);

        /// <summary>Écrit dans le journal du mod.</summary>
        internal static void Journal(string message)
        {
            if (instance != null)
                instance.Logger.LogInfo(message);
        }
    }
}
