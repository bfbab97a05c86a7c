using System;
using System.Collections.Generic;
using System.Linq;

namespace LokiCyriVan
{
    /// <summary>
    /// Le tirage du jour, le seul qui décide si un jour porte un caprice.
    /// Il est pur (pas d'horloge, pas de fichier, pas d'aléa local) : pour un même monde et
    /// un même jour, il donne toujours le même résultat.
    /// </summary>
    public static class Tirage
    {
        /// <summary>Le caprice nul : ce jour-là, Loki se tait.</summary>
        public const string Calme = "";

        /// <summary>Une option du tirage : un caprice, ou le calme (id vide), avec son poids.</summary>
        public struct Option
        {
            public string Id;
            public float Poids;

            public Option(string id, float poids)
            {
                Id = id;
                Poids = poids;
            }
        }

        /// <summary>
        /// Le caprice d'un jour. Avec <paramref name="sansRepetition"/>, un caprice qui ressort
        /// le lendemain est retiré parmi les autres ; le calcul repart du jour 0 pour donner
        /// le même résultat partout.
        /// </summary>
        public static string DuJour(long monde, int jour, IEnumerable<Option> options, bool sansRepetition)
        {
            List<Option> valides = Valides(options);
            if (valides.Count == 0)
                return Calme;
            // Negative days are treated as day 0, so the replay loop below always runs.
            jour = Math.Max(0, jour);

            if (!sansRepetition)
                return Choisir(Hasard(monde, jour, 0), valides);

            string veille = null;
            // The whole history is replayed from day 0 because today's choice depends on
            // yesterday's final result. The cost grows with the day number.
            for (int j = 0; j <= jour; j++)
            {
                string choix = Choisir(Hasard(monde, j, 0), valides);
                // Calm may repeat; only a whim is kept from coming back two days running.
                if (choix == veille && choix != Calme)
                {
                    // Même caprice que la veille : on en tire un autre, s'il en reste.
                    List<Option> autres = Valides(valides, exclu: veille);
                    if (autres.Count > 0)
                        choix = Choisir(Hasard(monde, j, 1), autres);
                }
                veille = choix;
            }
            return veille;
        }

        /// <summary>
        /// Quand le tirage ressort le caprice imposé, on en tire un autre, en évitant si
        /// possible celui prévu pour le lendemain. Sinon, le tirage prévu reste.
        /// </summary>
        public static string SansRedite(long monde, int jour, IEnumerable<Option> options,
                                        string prevu, string impose)
        {
            if (prevu == Calme || prevu != impose)
                return prevu;

            jour = Math.Max(0, jour);
            List<Option> valides = Valides(options, exclu: impose);
            if (valides.Count == 0)
                return prevu;

            // Tomorrow's draw is computed without the forced whim taken into account, so the
            // redraw avoids it.
            string demain = DuJour(monde, jour + 1, options, true);
            // Calm always stays allowed. If every other whim is tomorrow's, the full list is used
            // again.
            List<Option> autres = valides.Where(o => o.Id == Calme || o.Id != demain).ToList();
            // Try 2 keeps this redraw separate from tries 0 and 1.
            return Choisir(Hasard(monde, jour, 2), autres.Count > 0 ? autres : valides);
        }

        /// <summary>
        /// Une option de <paramref name="options"/>, sans <paramref name="exclu"/>. Retourne la
        /// chaîne vide s'il ne reste aucune option.
        /// </summary>
        public static string Parmi(double hasard, IEnumerable<Option> options, string exclu = null)
        {
            List<Option> valides = Valides(options, exclu);
            return valides.Count == 0 ? "" : Choisir(hasard, valides);
        }

        /// <summary>
        /// Un hasard stable dans [0, 1) : les mêmes (monde, jour, essai) donnent le même nombre partout.
        /// </summary>
        public static double Hasard(long monde, int jour, int essai)
        {
            unchecked
            {
                // Wrap-around overflow is intended here: the multiplications only mix the bits.
                long graine = monde * (long)0x9E3779B97F4A7C15UL + jour * (long)0xBF58476D1CE4E5B9UL
                              + essai * (long)0x94D049BB133111EBUL + (long)0x9E3779B97F4A7C15UL;
                ulong h = (ulong)graine;
                h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
                h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
                h = h ^ (h >> 31);
                // The top 53 bits fill a double's mantissa, which gives a value in [0, 1) with an
                // even spread.
                return (h >> 11) * (1.0 / (1UL << 53));
            }
        }

        /// <summary>Un élément de la liste, choisi selon le jour.</summary>
        public static T Variante<T>(IList<T> liste, int jour)
        {
            if (liste == null || liste.Count == 0)
                return default(T);
            // The fixed seed 4289 and try 7 keep announcement variants apart from the whim draws.
            // The index is always below Count.
            return liste[(int)(Hasard(4289, jour, 7) * liste.Count)];
        }

        private static List<Option> Valides(IEnumerable<Option> options, string exclu = null)
            => (options ?? Enumerable.Empty<Option>())
                .Where(o => o.Poids > 0f && o.Id != exclu)
                // Ordre ordinal : le même sur toutes les machines, quelle que soit la culture.
                .OrderBy(o => o.Id, StringComparer.Ordinal)
                .ToList();

        private static string Choisir(double hasard, List<Option> valides)
        {
            // Example: weights 1 and 3 with a random value of 0.5 give 2. Subtracting 1 leaves 1,
            // subtracting 3 leaves -2, so the second option wins.
            double tirage = hasard * valides.Sum(o => (double)o.Poids);
            foreach (Option option in valides)
            {
                tirage -= option.Poids;
                if (tirage < 0)
                    return option.Id;
            }
            // This fallback covers rounding that leaves the total at exactly 0 or just above it.
            return valides[valides.Count - 1].Id;
        }
    }
}
