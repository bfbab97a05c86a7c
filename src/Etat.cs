using BepInEx;

namespace LokiCyriVan
{
    /// <summary>
    /// Le caprice en cours, tel que le serveur l'a tiré ou imposé, avec ce qui en découle
    /// pour le joueur : l'annonce, les pastilles dans le HUD et la phrase de Loki.
    /// </summary>
    internal static class Etat
    {
        /// <summary>Jour du caprice en cours. -1 tant qu'il n'a pas été tiré.</summary>
        public static int Jour { get; private set; } = -1;

        /// <summary>Le caprice du jour. Null le jour tombé sur « jour calme », et tant qu'il n'a pas été tiré.</summary>
        public static Caprice Actif { get; private set; }

        /// <summary>Vrai si le caprice a été imposé par un admin plutôt que tiré au sort.</summary>
        public static bool Force { get; private set; }

        /// <param name="id">Identifiant d'un caprice, ou la chaîne vide pour un jour calme.</param>
        public static void Appliquer(string id, int jour, bool force)
        {
            Caprice precedent = Actif;
            Caprice nouveau = Caprice.Par(id);
            // A different day alone is enough to announce again, even when the same whim comes
            // back, since the day number is part of the announcement.
            bool autreJour = jour != Jour;

            Actif = nouveau;
            Jour = jour;
            Force = force;

            // Stop and start only on a real change, so a repeated broadcast of the same state does
            // not restart the whim's effect. The old whim is stopped before the new one starts.
            if (nouveau != precedent)
            {
                precedent?.Arreter();
                nouveau?.Demarrer();
            }
            if (nouveau != precedent || autreJour)
            {
                Annonce.Demander();
                Plugin.Journal("Jour " + jour + " : " + (nouveau != null ? nouveau.Nom : "aucun caprice")
                               + (force ? " (imposé)" : ""));
            }
        }

        /// <summary>Retour à zéro, à la fermeture de la partie.</summary>
        public static void Reinitialiser()
        {
            Caprice precedent = Actif;
            Actif = null;
            Jour = -1;
            Force = false;
            // The previous whim is stopped after the fields are cleared, so anything it reads
            // during Arreter already sees no active whim.
            precedent?.Arreter();
            Annonce.Annuler();
        }

        /// <summary>Une seconde de jeu : le caprice, puis les pastilles du HUD.</summary>
        public static void Tic()
        {
            // The whim ticks before the HUD icons, so the icons follow the state left by this
            // second's tick.
            Actif?.Tic();
            Icone.Tic();
        }

        /// <summary>La phrase de Loki, dans la langue du joueur.</summary>
        public static string Phrase()
        {
            bool francais = CyriVan.Langue.Francais;

            // A negative day means nothing has been applied since the last reset; checked before
            // Actif, which is also null on a calm day.
            if (Jour < 0)
                return francais ? "Loki n'a encore rien annoncé." : "Loki has not announced anything yet.";
            if (Actif == null)
                return francais ? "Jour " + Jour + " : aucun caprice, Loki se tait."
                                : "Day " + Jour + ": no whim, Loki is silent.";

            return (francais ? "Jour " + Jour + " : " : "Day " + Jour + ": ")
                + Actif.NomPour(francais) + " (" + Actif.Resume(francais) + ")"
                + (Force ? (francais ? " [imposé par un admin]" : " [forced by an admin]") : "");
        }
    }
}
