using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LokiCyriVan
{
    /// <summary>
    /// Loki prend la parole quand le caprice change ou qu'un nouveau jour commence : dans le
    /// journal du chat et au centre de l'écran. Rien ne s'affiche sur un serveur sans écran.
    /// </summary>
    internal static class Annonce
    {
        private const string Loki = "<color=#F0A030>Loki</color>";
        private const string Silence = "Loki se tait. Aujourd'hui, Midgard suit ses propres lois.";
        private const string SilenceAnglais = "Loki is silent. Today, Midgard follows its own laws.";

        private static bool enAttente;
        private static bool dormait;
        private static float reveil = -1f;

        /// <summary>Dernier avant-jour affiché, en secondes de temps de jeu.</summary>
        private static float dernierMatin = -1000f;

        /// <summary>Met une annonce en attente (appelé quand le caprice ou le jour change).</summary>
        public static void Demander()
        {
            // On a headless server nobody can see it, so nothing is queued and Tic stays a no-op.
            if (GUIManager.IsHeadless())
                return;
            enAttente = true;
        }

        public static void Annuler()
        {
            enAttente = false;
            dormait = false;
            reveil = -1f;
        }

        /// <summary>L'avant-jour vient de tomber (EnvMan.OnMorning).</summary>
        public static void MatinAffiche() => dernierMatin = Time.time;

        /// <summary>
        /// Affiche l'annonce en attente dès que le joueur est là et éveillé. Après un sommeil,
        /// on laisse d'abord passer l'affichage de l'avant-jour.
        /// </summary>
        public static void Tic()
        {
            if (!enAttente)
                return;
            Player joueur = Player.m_localPlayer;
            if (joueur == null || Chat.instance == null || MessageHud.instance == null)
                return;

            // While the player sleeps the announcement stays pending; the flag records the sleep
            // so waking can be timed.
            if (joueur.IsSleeping())
            {
                dormait = true;
                return;
            }
            if (dormait)
            {
                dormait = false;
                reveil = Time.time;
            }

            // reveil is -1 unless the player has just woken, so without a sleep the announcement
            // shows at once.
            if (reveil >= 0f)
            {
                // Avant-jour tout proche du réveil : cinq secondes après lui. Sinon, trente
                // secondes après le réveil.
                float limite = dernierMatin >= reveil - 20f
                    ? Mathf.Max(dernierMatin, reveil) + 5f
                    : reveil + 30f;
                // Example: woke at t=100 and morning at t=95, so 95 >= 80 gives max(95,100)+5 =
                // 105. With no morning near the wake, the wait runs until 130.
                if (Time.time < limite)
                    return;
                reveil = -1f;
            }

            // The pending flag is cleared only once everything is ready, so a missing player or
            // HUD just delays the announcement.
            enAttente = false;

            Caprice caprice = Etat.Actif;
            bool fr = CyriVan.Langue.Francais;
            Plugin.Journal("Annonce affichée : " + (caprice != null ? caprice.Nom : "aucun caprice") + ".");

            // The variant depends only on the day, so every player sees the same line on the same
            // day.
            Dire(caprice != null ? Tirage.Variante(caprice.ListeAnnonces(fr), Etat.Jour)
                                 : (fr ? Silence : SilenceAnglais));
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                caprice != null ? caprice.NomPour(fr) : (fr ? "Loki se tait" : "Loki is silent"));
        }

        /// <summary>Loki parle dans le journal du chat.</summary>
        public static void Dire(string texte)
        {
            if (Chat.instance == null)
                return;
            Chat.instance.AddString(Loki + (CyriVan.Langue.Francais ? " : " : ": ") + texte);

            // Le chat se montre, pour que la ligne se lise.
            try
            {
                // The field is reached by reflection; if the lookup fails the line is still
                // logged, only not brought to view.
                AccessTools.FieldRefAccess<Chat, float>("m_hideTimer")(Chat.instance) = 0f;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Note le moment de l'avant-jour.</summary>
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.OnMorning))]
        private static class ApresJourN
        {
            private static void Postfix() => MatinAffiche();
        }
    }
}
