using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;

namespace LokiCyriVan
{
    /// <summary>
    /// Le jour, le tirage et les admins. Côté serveur, à chaque nouveau jour de jeu, on tire
    /// le caprice et on le diffuse ; un admin peut aussi l'imposer.
    /// </summary>
    internal static class Horloge
    {
        private static readonly System.Random des = new System.Random();

        /// <summary>Dernier jour traité. <see cref="int.MinValue"/> : aucun encore.</summary>
        private static int dernierJour = int.MinValue;

        /// <summary>Les ids à afficher dans la commande, caprices puis valeurs spéciales.</summary>
        public static IEnumerable<string> Choix =>
            Caprice.Tous.Select(c => c.Id).Concat(new[] { Vocabulaire.Aucun, Vocabulaire.Hasard });

        public static void Reinitialiser() => dernierJour = int.MinValue;

        /// <summary>Chaque seconde : au changement de jour, le serveur tire le caprice et le diffuse.</summary>
        public static void Tic()
        {
            // Only the server draws; clients get the result through Reseau. EnvMan can be missing
            // while a world is loading.
            if (!ZNet.instance.IsServer() || EnvMan.instance == null)
                return;

            int jour = EnvMan.instance.GetDay();
            if (jour == dernierJour)
                return;
            // This is recorded before drawing, so a day is drawn only once even if the call below
            // throws.
            dernierJour = jour;

            List<Tirage.Option> options = Options();
            string choix = Tirage.DuJour(Monde(), jour, options, Plugin.SansRepetition.Value);

            // Si le caprice en cours a été imposé, le tirage ne doit pas le ressortir aussitôt.
            if (Plugin.SansRepetition.Value && Etat.Force && Etat.Actif != null)
                choix = Tirage.SansRedite(Monde(), jour, options, choix, Etat.Actif.Id);

            Etat.Appliquer(choix, jour, false);
            Reseau.Diffuser();
        }

        /// <summary>L'admin change le caprice en cours. Null en cas de succès, le refus sinon.</summary>
        public static string Forcer(string choix)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return Vocabulaire.Refus(Vocabulaire.RefusPasServeur);

            choix = Vocabulaire.Normaliser(choix);

            string id;
            if (choix == Vocabulaire.Aucun)
            {
                id = Tirage.Calme;
            }
            else if (choix == Vocabulaire.Hasard)
            {
                // A random redraw excludes the current whim and calm, so it always changes the
                // whim; an empty result means no other whim is enabled.
                id = Tirage.Parmi(des.NextDouble(), Options(Etat.Actif, false));
                if (id == "")
                    return Vocabulaire.Refus(Vocabulaire.RefusAucunAutre);
            }
            else if (Caprice.Par(choix) != null)
            {
                id = choix;
            }
            else
            {
                return Vocabulaire.Refus(Vocabulaire.RefusInconnu, choix);
            }

            // If there is no environment, the current day is kept (at least 0) so a force never
            // makes a negative day.
            int jour = EnvMan.instance != null ? EnvMan.instance.GetDay() : Math.Max(0, Etat.Jour);
            // Marking the day as handled stops Tic from redrawing on top of the admin's choice for
            // the rest of this day.
            dernierJour = jour;

            Etat.Appliquer(id, jour, true);
            Reseau.Diffuser();
            return null;
        }

        private static List<Tirage.Option> Options(Caprice sauf = null, bool avecCalme = true)
        {
            List<Tirage.Option> options = Caprice.Tous
                .Where(c => c.Actif.Value && c != sauf)
                .Select(c => new Tirage.Option(c.Id, c.Poids.Value))
                .ToList();
            if (avecCalme)
                options.Add(new Tirage.Option(Tirage.Calme, Plugin.PoidsJourCalme.Value));
            return options;
        }

        /// <summary>Graine propre à la partie : deux mondes ne changent pas de caprice le même jour.</summary>
        private static long Monde()
        {
            try
            {
                return ZNet.instance.GetWorldUID();
            }
            catch (Exception)
            {
                // A seed of 0 still gives a stable draw; only the difference between worlds is
                // lost.
                return 0;
            }
        }
    }
}
