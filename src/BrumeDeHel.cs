/*
 * While the whim is active, thins the outdoor fog, raises the level of monsters born during the
 * game's spawn calls, and multiplies their loot. Three spawn patches open a window in their prefix
 * through Ouvrir, which bumps the shared counter apparitions. The Character.Awake postfix collects
 * every character created while that counter is above zero. Each finalizer calls Fermer, and the
 * last one to close promotes the collected characters and empties the list. The fog and loot
 * patches act on their own, gated by EnCours and their settings. All state is static, so moi and
 * the entries bound in Reglages must exist before any patch runs.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using CyriVan;

namespace LokiCyriVan
{
    /// <summary>
    /// La brume se lève sur Midgard : on voit jusqu'au bout du monde, et les
    /// monstres sortent au grand jour — plus forts, et plus riches.
    /// </summary>
    public class BrumeDeHel : Caprice
    {
        /// <summary>
        /// The one instance, stored by the constructor when Caprice.Tous creates it through
        /// Activator; every patch reads moi.EnCours, so it must be set before any of them runs.
        /// </summary>
        private static BrumeDeHel moi;
        /// <summary>
        /// Bound in Reglages, which Configurer calls; until then each entry is null, yet Resume and
        /// every patch read its Value.
        /// </summary>
        private static ConfigEntry<float> visibilite;
        private static ConfigEntry<int> etoilesEnPlus;
        private static ConfigEntry<int> etoilesMax;
        private static ConfigEntry<float> butin;
        private static ConfigEntry<bool> raids;

        /// <summary>Des naissances sont en cours d'ouverture (plusieurs peuvent l'être en même temps).</summary>
        private static int apparitions;

        /// <summary>Les monstres nés pendant l'ouverture, promus une fois toutes les portes refermées.</summary>
        private static readonly List<Character> nes = new List<Character>();

        /// <summary>
        /// If several instances were built, moi would point to the last one.
        /// </summary>
        public BrumeDeHel() => moi = this;

        /// <summary>
        /// Besides identifying the whim, it names the settings section: Section uppercases the
        /// first letter, giving Brume. Tous also sorts the whims by it with ordinal comparison.
        /// </summary>
        public override string Id => "brume";
        public override string Nom => "Brume de Hel";
        public override string NomAnglais => "Hel's Mist";

        /// <summary>
        /// French pluralises only above 1, while English is singular only at exactly 1. With
        /// EtoilesEnPlus at 0, the text reads +0 étoile in French but +0 stars in English. French
        /// numbers go through Nombre, English ones through Vocabulaire.Nombre with false.
        /// </summary>
        public override string Resume(bool francais) => francais
            ? "vue dégagée ×" + Nombre(visibilite.Value)
              + ", monstres +" + etoilesEnPlus.Value + (etoilesEnPlus.Value > 1 ? " étoiles" : " étoile")
              + " (jusqu'à " + etoilesMax.Value + "), butin ×" + Nombre(butin.Value)
            : "clear view ×" + Vocabulaire.Nombre(visibilite.Value, false)
              + ", monsters +" + etoilesEnPlus.Value + (etoilesEnPlus.Value == 1 ? " star" : " stars")
              + " (up to " + etoilesMax.Value + "), loot ×" + Vocabulaire.Nombre(butin.Value, false);

        public override Color Couleur => new Color(0.7f, 0.5f, 0.95f);

        /// <summary>
        /// Configurer compares the stored Annonces value to these three joined with " | ", so they
        /// must stay word for word the same; they are also the first three of AnnoncesParDefaut.
        /// </summary>
        protected override string[] AnnoncesDeLa104 => new[]
        {
            "Hel retient son souffle : la brume se lève et l'on voit jusqu'au bout du monde. "
                + "Ce qui y rôde est plus fort… et plus riche.",
            "Brume de Hel dissipée ! Les morts sortent au grand jour, une étoile de plus au "
                + "front et les poches pleines.",
            "Hel a ouvert ses portes. Rien ne se cache aujourd'hui : ni les monstres, plus "
                + "coriaces, ni leur butin, plus gras."
        };

        /// <summary>
        /// Joined with " | " as the default for Annonces, and ListeAnnonces splits on the vertical
        /// bar, so no line here may contain one or it would be cut in two.
        /// </summary>
        protected override string[] AnnoncesParDefaut => new[]
        {
            "Hel retient son souffle : la brume se lève et l'on voit jusqu'au bout du monde. "
                + "Ce qui y rôde est plus fort… et plus riche.",
            "Brume de Hel dissipée ! Les morts sortent au grand jour, une étoile de plus au "
                + "front et les poches pleines.",
            "Hel a ouvert ses portes. Rien ne se cache aujourd'hui : ni les monstres, plus "
                + "coriaces, ni leur butin, plus gras.",
            "Brume de Hel ! Le brouillard se retire, les monstres se montrent, plus forts "
                + "et plus généreux.",
            "Hel a soufflé la brume. Vous verrez venir le danger de loin, et il aura de "
                + "quoi payer."
        };

        /// <summary>
        /// Used for every game language other than French; the same vertical-bar rule applies.
        /// </summary>
        protected override string[] AnnoncesAnglaisesParDefaut => new[]
        {
            "Hel holds her breath: the mist lifts and you can see to the end of the world. "
                + "What prowls there is stronger… and richer.",
            "Hel's Mist has cleared! The dead walk in broad daylight, an extra star on their "
                + "brow and their pockets full.",
            "Hel has opened her gates. Nothing hides today: not the monsters, tougher, nor "
                + "their loot, fatter.",
            "Hel's Mist! The fog retreats, the monsters show themselves, stronger and more "
                + "generous.",
            "Hel blew the mist away. You will see danger coming from afar, and it will be "
                + "worth the trouble."
        };

        /// <summary>
        /// Called at the end of Configurer, after the shared entries; AcceptableValueRange keeps
        /// each value inside its bounds.
        /// </summary>
        protected override void Reglages(ConfigFile config)
        {
            // A divisor for RenderSettings.fogDensity: with 3, a density of 0.03 becomes 0.01. At
            // 1 the fog patch returns at once.
            visibilite = config.BindConfig(Section, "Visibilite", 3f,
                Langue.Reglage(
                    "The game's fog is divided by this number, outdoors only: 3 = three times thinner, 1 = no change.",
                    "Le brouillard du jeu est divisé par ce nombre, dehors seulement : 3 = trois fois moins dense, 1 = aucun changement."),
                acceptableValues: new AcceptableValueRange<float>(1f, 10f));

            // At 0, Ouvrir refuses every spawn, so nothing is ever collected or promoted.
            etoilesEnPlus = config.BindConfig(Section, "EtoilesEnPlus", 1,
                Langue.Reglage(
                    "Stars added to monsters that spawn (wild, camps, dungeons, nests). 0 = none.",
                    "Étoiles ajoutées aux monstres qui apparaissent (nature, camps, donjons, nids). 0 = aucune."),
                acceptableValues: new AcceptableValueRange<int>(0, 2));

            // Passed, with EtoilesEnPlus and the current level, to Regles.NiveauApresBrume in
            // Promouvoir.
            etoilesMax = config.BindConfig(Section, "EtoilesMax", 2,
                Langue.Reglage(
                    "Star ceiling: the game shows nothing beyond 2.",
                    "Plafond d'étoiles : le jeu n'affiche rien au-delà de 2."),
                acceptableValues: new AcceptableValueRange<int>(0, 2));

            // At 1, ButinMultiplie returns before touching the drop list.
            butin = config.BindConfig(Section, "Butin", 2f,
                Langue.Reglage(
                    "Loot multiplier for monsters killed (bosses and tamed animals excluded). It adds to the bonus the game already gives per star.",
                    "Multiplicateur du butin des monstres tués (boss et animaux apprivoisés exclus). Il s'ajoute au bonus que le jeu donne déjà par étoile."),
                acceptableValues: new AcceptableValueRange<float>(1f, 10f));

            // Read only for SpawnSystem spawns flagged as event spawns; camp and nest spawns open
            // regardless of it.
            raids = config.BindConfig(Section, "EtoilesPendantLesRaids", false,
                Langue.Reglage(
                    "true: raid monsters also get their star.",
                    "true : les monstres des raids gagnent aussi leur étoile."));
        }

        /// <summary>Ouvre la naissance que l'on va promouvoir : aucune tant que le caprice ne luit pas.</summary>
        private static bool Ouvrir(bool concerne)
        {
            // The result goes into Harmony's __state, so the matching Fermer decrements only for
            // openings that incremented; a refused opening leaves apparitions untouched.
            if (!concerne || !moi.EnCours || etoilesEnPlus.Value <= 0)
            {
                return false;
            }
            // A counter rather than a flag, so overlapping openings close cleanly. Two openings
            // take it from 0 to 1 to 2; the first Fermer brings it to 1 and returns, and the
            // second brings it to 0 and promotes.
            apparitions++;
            return true;
        }

        /// <summary>
        /// Quand la dernière porte se referme, les nouveau-nés reçoivent leurs
        /// étoiles, une fois entièrement construits.
        /// </summary>
        private static void Fermer(bool ouverte)
        {
            if (!ouverte)
            {
                return;
            }
            apparitions--;
            if (apparitions > 0)
            {
                return;
            }
            // If the count has gone below zero, this brings it back to 0 so the next opening
            // starts from a clean count.
            apparitions = 0;
            // The finally empties nes even if a promotion throws, so those characters are not
            // promoted again at the next close.
            try
            {
                foreach (var monstre in nes)
                {
                    Promouvoir(monstre);
                }
            }
            finally
            {
                nes.Clear();
            }
        }

        /// <summary>
        /// Raises one collected character. It runs only after the outermost spawn call has
        /// returned, so whatever that call did to the character after Awake is already in place.
        /// </summary>
        private static void Promouvoir(Character monstre)
        {
            // Unity's == treats destroyed objects as null, so characters destroyed since Awake are
            // skipped, along with players, bosses and tamed ones.
            if (monstre == null || monstre.IsPlayer() || monstre.IsBoss() || monstre.IsTamed())
            {
                return;
            }

            var vue = monstre.GetComponent<ZNetView>();
            if (vue == null || !vue.IsValid() || !vue.IsOwner())
            {
                return; // c'est au seul détenteur du monstre d'en changer les valeurs
            }

            var niveau = monstre.GetLevel();
            var renforce = Regles.NiveauApresBrume(niveau, etoilesEnPlus.Value, etoilesMax.Value);
            // The level only ever goes up: if the rule returns the same or a lower level, the
            // character is left as spawned.
            if (renforce <= niveau)
            {
                return;
            }

            monstre.SetLevel(renforce);
            Plugin.Journal("Brume : " + monstre.name + " apparaît au niveau " + renforce
                + " au lieu de " + niveau + ".");
        }

        /// <summary>
        /// Après chaque changement d'ambiance, le brouillard est éclairci dehors
        /// tant que le caprice luit.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        private static class VueDegagee
        {
            /// <summary>
            /// Divides whatever density RenderSettings holds right after SetEnv, so the thinning is
            /// reapplied at every environment change while the whim is active.
            /// </summary>
            private static void Postfix()
            {
                if (!moi.EnCours || visibilite.Value <= 1f)
                {
                    return;
                }
                if (Utils.GetMainCamera() == null)
                {
                    return; // serveur sans écran : rien à éclaircir
                }
                var joueur = Player.m_localPlayer;
                if (joueur == null || joueur.InInterior())
                {
                    return; // à l'intérieur, le brouillard reste tel quel
                }
                RenderSettings.fogDensity /= visibilite.Value;
            }
        }

        /// <summary>
        /// Toute naissance passe par Character.Awake : on note les nouveau-nés
        /// pendant une ouverture, et on les promeut une fois la dernière porte refermée.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class NoterLesNaissances
        {
            /// <summary>
            /// Every character woken during an opening is collected, whatever created it;
            /// Promouvoir's checks then weed out players, bosses and tamed ones.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (apparitions > 0)
                {
                    nes.Add(__instance);
                }
            }
        }

        /// <summary>
        /// The type list picks the overload taking SpawnData, a position and a bool, and Harmony
        /// binds the Prefix's eventSpawner by that parameter name. The Finalizer runs even if Spawn
        /// throws, which keeps apparitions balanced.
        /// </summary>
        [HarmonyPatch(typeof(SpawnSystem), "Spawn",
            new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
        private static class ApparitionDansLaNature
        {
            private static void Prefix(bool eventSpawner, out bool __state)
            {
                // A raid spawn with EtoilesPendantLesRaids false gives Ouvrir(false): nothing
                // opens, and its monsters keep their level.
                __state = Ouvrir(!eventSpawner || raids.Value);
            }

            private static void Finalizer(bool __state) => Fermer(__state);
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
        private static class ApparitionDansUnCamp
        {
            /// <summary>
            /// Camp spawns always ask to open; Ouvrir still refuses when the whim is off or
            /// EtoilesEnPlus is 0.
            /// </summary>
            private static void Prefix(out bool __state) => __state = Ouvrir(true);
            private static void Finalizer(bool __state) => Fermer(__state);
        }

        [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
        private static class ApparitionDansUnNid
        {
            /// <summary>
            /// Nest spawns follow the same open-and-close pairing as camps.
            /// </summary>
            private static void Prefix(out bool __state) => __state = Ouvrir(true);
            private static void Finalizer(bool __state) => Fermer(__state);
        }

        /// <summary>
        /// Le butin des monstres tués pendant le caprice est multiplié, objet par objet.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static class ButinMultiplie
        {
            /// <summary>
            /// Harmony injects the private m_character field and the returned list. The list is
            /// changed in place, so the caller sees the new quantities.
            /// </summary>
            private static void Postfix(Character ___m_character,
                List<KeyValuePair<GameObject, int>> __result)
            {
                if (!moi.EnCours || butin.Value <= 1f || __result == null)
                {
                    return;
                }
                // Ni les boss, ni les animaux apprivoisés.
                if (___m_character == null || ___m_character.IsBoss() || ___m_character.IsTamed())
                {
                    return;
                }

                var avant = 0;
                var apres = 0;
                // KeyValuePair is immutable, so each entry is rebuilt with the same object and the
                // quantity from Regles.ButinApresBrume; the totals before and after feed only the
                // log.
                for (var i = 0; i < __result.Count; i++)
                {
                    var quantite = __result[i].Value;
                    var renforcee = Regles.ButinApresBrume(quantite, butin.Value);
                    __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, renforcee);
                    avant += quantite;
                    apres += renforcee;
                }
                // Logs only when the rule changed at least one quantity.
                if (apres != avant)
                {
                    Plugin.Journal("Brume : butin de " + ___m_character.name
                        + " porté de " + avant + " à " + apres + " objets.");
                }
            }
        }
    }
}
