using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LokiCyriVan
{
    /// <summary>
    /// La langue de la console et du réseau : les mots s'y tapent en anglais ou en français,
    /// et les refus voyagent sous forme de codes que le joueur traduit dans sa langue.
    /// Pur, pour être testé.
    /// </summary>
    public static class Vocabulaire
    {
        public const string Aucun = "aucun";
        public const string Hasard = "hasard";

        /// <summary>Codes de refus envoyés par le serveur ; un détail peut suivre, après deux-points.</summary>
        public const string RefusPasServeur = "refus-pas-serveur";
        public const string RefusAucunAutre = "refus-aucun-autre";
        public const string RefusInconnu = "refus-inconnu";
        public const string RefusPasAdmin = "refus-pas-admin";

        private static readonly Dictionary<string, string> Anglais = new Dictionary<string, string>
        {
            { "feather", "plume" },
            { "feast", "festin" },
            { "mist", "brume" },
            { "none", Aucun },
            { "random", Hasard },
        };

        /// <summary>Convertit un mot tapé en français ou en anglais en son identifiant interne.</summary>
        public static string Normaliser(string mot)
        {
            string normal = (mot ?? "").Trim().ToLowerInvariant();
            // Words with no English alias go through unchanged, so a French or unknown id survives
            // to be checked later.
            return Anglais.TryGetValue(normal, out string francais) ? francais : normal;
        }

        /// <summary>Le mot à afficher dans la langue demandée.</summary>
        public static string MotAffiche(string choix, bool francais)
        {
            if (francais)
                return choix;
            foreach (KeyValuePair<string, string> paire in Anglais)
                if (paire.Value == choix)
                    return paire.Key;
            return choix;
        }

        /// <summary>Un code de refus, suivi de son détail éventuel.</summary>
        public static string Refus(string sorte, string detail = null)
            => detail == null ? sorte : sorte + ":" + detail;

        /// <summary>La phrase d'un refus, dans la langue demandée.</summary>
        public static string TexteDuRefus(string refus, bool francais, IEnumerable<string> choix)
        {
            if (refus == null)
                return "";
            // Only the first colon splits the code, so a detail that contains colons stays whole.
            int p = refus.IndexOf(':');
            string genre = p < 0 ? refus : refus.Substring(0, p);
            string detail = p < 0 ? "" : refus.Substring(p + 1);

            switch (genre)
            {
                case RefusPasServeur:
                    return francais ? "Seul le serveur peut changer le caprice." : "Only the server can change the whim.";
                case RefusAucunAutre:
                    return francais ? "Aucun autre caprice activé à tirer." : "No other enabled whim to draw.";
                case RefusPasAdmin:
                    return francais ? "Seuls les admins du serveur peuvent changer le caprice."
                                    : "Only server admins can change the whim.";
                case RefusInconnu:
                    string liste = string.Join(", ", (choix ?? Enumerable.Empty<string>()).Select(c => MotAffiche(c, francais)));
                    return francais
                        ? "Caprice inconnu : " + detail + ". Choix possibles : " + liste + "."
                        : "Unknown whim: " + detail + ". Possible choices: " + liste + ".";
                default:
                    // A code this version does not know is shown raw rather than hidden.
                    return refus; // code inconnu : affiché tel quel
            }
        }

        /// <summary>Un nombre à la française (virgule) quand c'est dans cette langue.</summary>
        public static string Nombre(float valeur, bool francais)
        {
            // The invariant culture fixes the dot first; the French form then swaps it for a
            // comma. Example: 1.5 becomes "1,5".
            string texte = valeur.ToString("0.##", CultureInfo.InvariantCulture);
            return francais ? texte.Replace('.', ',') : texte;
        }
    }
}
