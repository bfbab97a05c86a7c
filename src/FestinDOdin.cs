using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using CyriVan;

namespace LokiCyriVan
{
    /// <summary>
    /// Odin partage son festin : la nourriture tient deux fois plus longtemps.
    /// </summary>
    public class FestinDOdin : Caprice
    {
        private static FestinDOdin moi;
        private static ConfigEntry<float> duree;

        /// <summary>
        /// La vitesse de consommation du jeu sans le caprice, relevée au premier
        /// réglage puis après chaque calcul des taux du monde par le jeu.
        /// </summary>
        private static float vitesseDuJeu = 1f;
        /// <summary>
        /// -1 cannot be a real rate, so the first value set is always logged.
        /// </summary>
        private static float vitesseAnnoncee = -1f;
        private static bool vitesseConnue;

        public FestinDOdin() => moi = this;

        public override string Id => "festin";
        public override string Nom => "Festin d'Odin";
        public override string NomAnglais => "Odin's Feast";

        public override string Resume(bool francais) => francais
            ? "les nourritures durent ×" + Nombre(duree.Value)
            : "food lasts ×" + Vocabulaire.Nombre(duree.Value, false);

        public override Color Couleur => new Color(1f, 0.65f, 0.2f);

        protected override string[] AnnoncesDeLa104 => new[]
        {
            "Odin dresse sa table ! Aujourd'hui, chaque bouchée tient au ventre bien "
                + "plus longtemps.",
            "Festin d'Odin : le Père de tout bénit vos marmites. Mangez, la faim "
                + "attendra demain.",
            "Les Ases festoient et vous laissent les restes. Votre repas durera, "
                + "profitez-en."
        };

        protected override string[] AnnoncesParDefaut => new[]
        {
            "Odin dresse sa table ! Aujourd'hui, chaque bouchée tient au ventre bien "
                + "plus longtemps.",
            "Festin d'Odin : le Père de tout bénit vos marmites. Mangez, la faim "
                + "attendra demain.",
            "Les Ases festoient et vous laissent les restes. Votre repas durera, "
                + "profitez-en.",
            "Festin d'Odin ! Les Valkyries servent double ration, et la faim attend son "
                + "tour.",
            "Odin régale Midgard. Ce que vous mangez aujourd'hui vous tiendra bien "
                + "plus longtemps."
        };

        protected override string[] AnnoncesAnglaisesParDefaut => new[]
        {
            "Odin lays his table! Today, every bite stays with you much longer.",
            "Odin's Feast: the Allfather blesses your cauldrons. Eat up, hunger can wait until tomorrow.",
            "The Aesir are feasting and leave you the leftovers. Your meal will last, enjoy it.",
            "Odin's Feast! The Valkyries serve double portions, and hunger waits its turn.",
            "Odin treats Midgard. What you eat today will keep you going much longer."
        };

        protected override void Reglages(ConfigFile config)
        {
            duree = config.BindConfig(Section, "Duree", 2f,
                Langue.Reglage(
                    "Food duration multiplier: 2 = twice as long, 1 = no change.",
                    "Multiplicateur de durée des nourritures : 2 = deux fois plus longtemps, 1 = aucun changement."),
                acceptableValues: new AcceptableValueRange<float>(1f, 10f));
        }

        /// <summary>
        /// Start, stop and Tic all recompute from scratch, so stopping the caprice restores the
        /// game's rate.
        /// </summary>
        public override void Demarrer() => Regler();

        public override void Arreter() => Regler();

        public override void Tic() => Regler();

        /// <summary>
        /// Fixe la vitesse de consommation de la nourriture : celle du jeu divisée
        /// par la durée tant que le caprice luit, celle du jeu sinon.
        /// </summary>
        private static void Regler()
        {
            // If UpdateWorldRates has not run yet, the value read here could already be a modified
            // rate. Its patch later overwrites it with the game's own value.
            if (!vitesseConnue)
            {
                // La première valeur lue sert de vitesse du jeu.
                vitesseDuJeu = Game.m_foodRate;
                vitesseConnue = true;
            }

            // Max(1, …) prevents division by zero or a faster rate. Example: rate 1 with Duree 2
            // gives 0.5.
            var cible = moi.EnCours ? vitesseDuJeu / Mathf.Max(1f, duree.Value) : vitesseDuJeu;
            // Tic calls this often. When the rate is already at the target, nothing is written or
            // logged.
            if (Mathf.Approximately(Game.m_foodRate, cible))
            {
                return;
            }
            Game.m_foodRate = cible;
            if (!Mathf.Approximately(vitesseAnnoncee, cible))
            {
                vitesseAnnoncee = cible;
                Plugin.Journal("Festin : vitesse de consommation de la nourriture réglée à "
                    + Nombre(cible) + ".");
            }
        }

        /// <summary>
        /// Après chaque calcul des taux du monde par le jeu, on retient sa vitesse
        /// et on réapplique le caprice.
        /// </summary>
        [HarmonyPatch(typeof(Game), "UpdateWorldRates")]
        private static class ApresLeCalculDuJeu
        {
            private static void Postfix()
            {
                // The game has just recomputed the rate without the caprice, so that rate becomes
                // the reference before the caprice is applied again.
                vitesseDuJeu = Game.m_foodRate;
                vitesseConnue = true;
                Regler();
            }
        }
    }
}
