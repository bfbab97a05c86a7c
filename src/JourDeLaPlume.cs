/*
 * While the whim is active, lightens gravity for the local player when airborne and cancels that
 * player's fall damage. The cancellation lasts for ten more seconds after the whim stops. The
 * gravity push is gated on ChuteProtegee, so it never applies on a machine where the fall-damage
 * patch is not in place; Demarrer only reports that case to the log. Both patches read moi.EnCours
 * on every call, so starting and stopping need nothing beyond the grace time set in Arreter.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using CyriVan;

namespace LokiCyriVan
{
    /// <summary>
    /// Loki allège les hommes : la gravité est bien moindre pour les joueurs, et
    /// plus aucune chute ne blesse.
    /// </summary>
    public class JourDeLaPlume : Caprice
    {
        /// <summary>
        /// Set by the constructor; both patches read moi.EnCours, so it must exist before they run.
        /// </summary>
        private static JourDeLaPlume moi;
        private static ConfigEntry<float> gravite;

        /// <summary>
        /// Après l'arrêt du caprice, les chutes restent sans dégâts jusqu'à ce moment.
        /// </summary>
        private static float immuniteJusqua;

        public JourDeLaPlume() => moi = this;

        /// <summary>
        /// Section turns this into the settings section Plume.
        /// </summary>
        public override string Id => "plume";
        public override string Nom => "Jour de la Plume";
        public override string NomAnglais => "Feather Day";

        public override string Resume(bool francais) => francais
            ? "gravité ×" + Nombre(gravite.Value) + " pour les joueurs, aucune chute ne blesse"
            : "gravity ×" + Vocabulaire.Nombre(gravite.Value, false) + " for players, no fall hurts";

        public override Color Couleur => new Color(0.55f, 0.85f, 1f);

        protected override string[] AnnoncesDeLa104 => new[]
        {
            "Loki a volé leur poids aux mortels. Aujourd'hui, même un troll danserait sur "
                + "un brin d'herbe.",
            "Jour de la Plume ! Les corbeaux d'Odin ricanent : sautez, guerriers, le sol ne "
                + "veut plus de vous.",
            "Loki souffle sur Midgard. Vos bottes ne pèsent plus rien, et aucune chute ne "
                + "vous brisera aujourd'hui."
        };

        protected override string[] AnnoncesParDefaut => new[]
        {
            "Loki a volé leur poids aux mortels. Aujourd'hui, même un troll danserait sur "
                + "un brin d'herbe.",
            "Jour de la Plume ! Les corbeaux d'Odin ricanent : sautez, guerriers, le sol ne "
                + "veut plus de vous.",
            "Loki souffle sur Midgard. Vos bottes ne pèsent plus rien, et aucune chute ne "
                + "vous brisera aujourd'hui.",
            "Jour de la Plume : la gravité prend sa journée. Sautez haut, retombez sans "
                + "mal.",
            "Loki a glissé une plume dans chaque botte. Les falaises n'ont plus rien "
                + "d'effrayant aujourd'hui."
        };

        protected override string[] AnnoncesAnglaisesParDefaut => new[]
        {
            "Loki stole the mortals' weight. Today, even a troll could dance on a blade of grass.",
            "Feather Day! Odin's ravens snicker: jump, warriors, the ground wants nothing to do with you.",
            "Loki breathes over Midgard. Your boots weigh nothing, and no fall will break you today.",
            "Feather Day: gravity takes the day off. Jump high, land softly.",
            "Loki slipped a feather into every boot. Cliffs hold no fear today."
        };

        protected override void Reglages(ConfigFile config)
        {
            // At 0.25 the upward push is 0.75 of gravity, so an airborne player feels a quarter of
            // it; the floor of 0.05 always leaves a little gravity.
            gravite = config.BindConfig(Section, "Gravite", 0.25f,
                Langue.Reglage(
                    "Share of normal gravity felt by players: 0.25 = a quarter, 1 = no change.",
                    "Part de la gravité normale subie par les joueurs : 0.25 = un quart, 1 = aucun changement."),
                acceptableValues: new AcceptableValueRange<float>(0.05f, 1f));
        }

        /// <summary>Le levier n'existe que si la greffe anti-chute est en place.</summary>
        private static bool ChuteProtegee => Plugin.GreffePosee(nameof(AucuneChuteNeBlesse));

        /// <summary>
        /// Nothing to switch on here, since the patches check EnCours themselves; the warning is
        /// skipped on a headless machine.
        /// </summary>
        public override void Demarrer()
        {
            if (!ChuteProtegee && !Jotunn.Managers.GUIManager.IsHeadless())
            {
                Plugin.Journal("Plume : la protection contre les chutes manque sur cette machine, la gravité reste donc normale.");
            }
        }

        /// <summary>
        /// Time.time plus 10 seconds. Until the first stop immuniteJusqua is 0, so outside the whim
        /// there is no grace.
        /// </summary>
        public override void Arreter()
        {
            // Quelques secondes de grâce pour qui tombe encore.
            immuniteJusqua = Time.time + 10f;
        }

        /// <summary>
        /// En l'air, le joueur local reçoit une poussée qui compense une part de la gravité.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class GraviteReduite
        {
            /// <summary>
            /// Only the local player is pushed; Harmony injects the private m_body Rigidbody.
            /// </summary>
            private static void Postfix(Character __instance, Rigidbody ___m_body)
            {
                if (!moi.EnCours || __instance != Player.m_localPlayer || !ChuteProtegee)
                {
                    return;
                }
                // Ni au sol, ni attaché.
                if (__instance.IsOnGround() || __instance.IsAttached())
                {
                    return;
                }
                // Acceleration mode ignores mass. With Physics.gravity pointing down and Gravite
                // at 0.25, each UpdateWalking call adds 0.75 of gravity upward, leaving a quarter.
                ___m_body.AddForce(-Physics.gravity * (1f - gravite.Value), ForceMode.Acceleration);
            }
        }

        /// <summary>
        /// Aucune chute du joueur local ne blesse pendant le caprice, ni juste après.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
        private static class AucuneChuteNeBlesse
        {
            /// <summary>
            /// A postfix, so it overrides whatever ModifyFallDamage computed, and only for the
            /// local player.
            /// </summary>
            private static void Postfix(Character ___m_character, ref float damage)
            {
                if (___m_character != Player.m_localPlayer)
                {
                    return;
                }
                // Damage goes through unchanged only when the whim is off and the grace window has
                // passed.
                if (!moi.EnCours && Time.time >= immuniteJusqua)
                {
                    return;
                }
                // Trace dans le journal : on voit au fichier quelle chute a été annulée.
                if (damage > 0f)
                {
                    Plugin.Journal("Plume : chute sans dégâts (" + Nombre(damage) + " annulés).");
                }
                // Zero cancels the whole fall, however high.
                damage = 0f;
            }
        }
    }
}
