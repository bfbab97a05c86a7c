using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using CyriVan;

namespace LokiCyriVan
{
    /// <summary>
    /// Un caprice de Loki : une règle du monde qui luit à sa manière pendant toute
    /// la journée. Chaque caprice porte ses propres réglages, dans sa propre
    /// section du fichier — on en ajoute un en ajoutant une classe dans ce dossier.
    /// </summary>
    public abstract class Caprice
    {
        /// <summary>Chaque caprice s'ajoute à mesure qu'il existe : on n'en oublie pas.</summary>
        public static readonly List<Caprice> Tous = typeof(Caprice).Assembly
            .GetTypes()
            .Where(type => type.IsSubclassOf(typeof(Caprice)) && !type.IsAbstract)
            .Select(type => (Caprice)Activator.CreateInstance(type))
            .OrderBy(caprice => caprice.Id, System.StringComparer.Ordinal)
            .ToList();

        /// <summary>Identifiant stable.</summary>
        public abstract string Id { get; }

        /// <summary>Son nom en français, affiché dans la sphère, ses messages et le journal.</summary>
        public abstract string Nom { get; }

        /// <summary>Son nom en anglais.</summary>
        public abstract string NomAnglais { get; }

        /// <summary>Le nom du caprice dans la langue choisie.</summary>
        public string NomPour(bool francais) => francais ? Nom : NomAnglais;

        /// <summary>Son effet chiffré, en une ligne, dans la langue choisie.</summary>
        public abstract string Resume(bool francais);

        /// <summary>Sa couleur sur la sphère.</summary>
        public abstract Color Couleur { get; }

        /// <summary>Ses annonces dans le journal de Loki, en français — une seule, au hasard, chaque jour.</summary>
        protected abstract string[] AnnoncesParDefaut { get; }

        /// <summary>Ses annonces dans le journal de Loki, en anglais.</summary>
        protected abstract string[] AnnoncesAnglaisesParDefaut { get; }

        /// <summary>Les trois annonces originelles de La 104 — remplacées tant que le fichier les garde telles quelles.</summary>
        protected abstract string[] AnnoncesDeLa104 { get; }

        /// <summary>Vrai si ce caprice luit en ce moment.</summary>
        public bool EnCours => Etat.Actif == this;

        /// <summary>Sa section dans le fichier de réglages.</summary>
        protected string Section => char.ToUpperInvariant(Id[0]) + Id.Substring(1);

        /// <summary>Ses réglages : s'il luit, son poids dans le tirage, et ses phrases — sa langue, et la nôtre.</summary>
        public ConfigEntry<bool> Actif;
        public ConfigEntry<float> Poids;
        public ConfigEntry<string> Annonces;
        public ConfigEntry<string> AnnoncesAnglaises;

        /// <summary>
        /// Binds the shared settings, then the caprice's own settings, all under the section
        /// derived from Id: "brume" becomes "Brume".
        /// </summary>
        public void Configurer(ConfigFile config)
        {
            Actif = config.BindConfig(Section, "Actif", true,
                Langue.Reglage(
                    "false: \"" + NomAnglais + "\" is no longer drawn.",
                    "false : « " + Nom + " » ne sort plus au tirage."));

            Poids = config.BindConfig(Section, "Poids", 1f,
                Langue.Reglage(
                    "Weight in the draw: 2 comes up twice as often as 1.",
                    "Poids dans le tirage : 2 sort deux fois plus souvent que 1."),
                acceptableValues: new AcceptableValueRange<float>(0f, 100f));

            Annonces = config.BindConfig(Section, "Annonces", string.Join(" | ", AnnoncesParDefaut),
                Langue.Reglage(
                    "French announcement texts, separated by a vertical bar, for players whose game is in French. One is shown each day.",
                    "Textes d'annonce en français, séparés par une barre verticale, pour les joueurs dont le jeu est en français. Un seul est affiché chaque jour."));

            // Les trois annonces originelles, textuelles, de La 104 — un fichier
            // qui n'a pas été touché à la main ne doit pas y rester figé.
            if (Annonces.Value == string.Join(" | ", AnnoncesDeLa104))
            {
                // This runs only when the saved value equals the three old texts joined exactly. A
                // file edited by hand, even slightly, keeps its own text.
                Annonces.Value = string.Join(" | ", AnnoncesParDefaut);
            }

            AnnoncesAnglaises = config.BindConfig(Section, "Announcements",
                string.Join(" | ", AnnoncesAnglaisesParDefaut),
                Langue.Reglage(
                    "Announcement texts, separated by a vertical bar, for players whose game is in any language but French. One is shown each day.",
                    "Textes d'annonce, séparés par une barre verticale, pour les joueurs dont le jeu n'est pas en français. Un seul est affiché chaque jour."));

            // Subclasses bind their own entries here, so those entries are null until Configurer
            // has run. Resume and the patches read them without a null check.
            Reglages(config);
        }

        /// <summary>Les réglages propres au caprice.</summary>
        protected virtual void Reglages(ConfigFile config)
        {
        }

        /// <summary>Le caprice commence de luire.</summary>
        public virtual void Demarrer()
        {
        }

        /// <summary>Le caprice cesse de luire.</summary>
        public virtual void Arreter()
        {
        }

        /// <summary>Appelé à intervalles réguliers.</summary>
        public virtual void Tic()
        {
        }

        /// <summary>Ses annonces lisibles, dans la langue du joueur.</summary>
        public List<string> ListeAnnonces(bool francais)
        {
            // Non-French players read the "Announcements" entry and French players read
            // "Annonces". Both are split on "|".
            var texte = francais ? Annonces : AnnoncesAnglaises;
            var phrases = texte.Value.Split('|')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToList();
            // A value that is empty or made only of bars and spaces falls back to the built-in
            // texts, so the list is never empty.
            return phrases.Count > 0
                ? phrases
                : (francais ? AnnoncesParDefaut : AnnoncesAnglaisesParDefaut).ToList();
        }

        /// <summary>Le caprice portant cet identifiant, ou null.</summary>
        public static Caprice Par(string id) => Tous.FirstOrDefault(caprice => caprice.Id == id);

        /// <summary>
        /// Always formats in French. English text calls Vocabulaire.Nombre with false directly.
        /// </summary>
        protected static string Nombre(float valeur) => Vocabulaire.Nombre(valeur, true);
    }
}
