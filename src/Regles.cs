using System;

namespace LokiCyriVan
{
    /// <summary>
    /// Les calculs purs du mod, sans référence au jeu : ils se testent tout seuls.
    /// </summary>
    public static class Regles
    {
        /// <summary>
        /// Le niveau d'un ennemi après la brume : les étoiles en plus s'ajoutent, le niveau
        /// plafonne à « 1 + etoilesMax » et ne baisse jamais.
        /// </summary>
        public static int NiveauApresBrume(int niveau, int etoilesEnPlus, int etoilesMax)
        {
            // Negative extra stars are clamped to 0. Example: level 2, +3 stars, max 2 stars gives
            // min(5, 3) = 3.
            int apres = Math.Min(niveau + Math.Max(0, etoilesEnPlus), 1 + etoilesMax);
            // A level already above the cap is kept as it is.
            return Math.Max(niveau, apres);
        }

        /// <summary>
        /// Un butin multiplié, arrondi à l'entier le plus proche et plafonné à 100. Jamais en
        /// dessous de la valeur de départ (un multiplicateur plus petit que 1 n'appauvrit pas un butin).
        /// </summary>
        public static int ButinApresBrume(int avant, float facteur)
        {
            // Example: 3 × 1.5 = 4.5, which rounds to even and gives 4. With 80 × 2 = 160 the
            // result is capped at 100.
            int apres = (int)Math.Round(avant * facteur);
            // The cap never lowers a starting value that is already above 100, because avant wins
            // in that case.
            return Math.Max(avant, Math.Min(100, apres));
        }
    }
}
