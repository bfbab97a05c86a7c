using BepInEx.Configuration;
using Jotunn.Extensions;

namespace CyriVan
{
    /// <summary>
    /// Deux langues seulement : le français pour ceux dont le jeu est en français,
    /// l'anglais pour tous les autres.
    /// </summary>
    internal static class Langue
    {
        /// <summary>
        /// Read on every access, so a language change in the game takes effect at the next message
        /// without restarting.
        /// </summary>
        internal static bool Francais
        {
            get
            {
                try
                {
                    return Localization.instance.GetSelectedLanguage() == "French";
                }
                catch (System.Exception)
                {
                    // Any failure here, such as the localization not being ready yet, falls back
                    // to English.
                    return false;
                }
            }
        }

        internal static string T(string francais, string anglais)
        {
            return Francais ? francais : anglais;
        }

        /// <summary>Le réglage en anglais, puis sa traduction française.</summary>
        internal static string Reglage(string anglais, string francais)
        {
            // Example: Reglage("Weight", "Poids") gives "Weight\nFR : Poids", so the English line
            // comes first in the settings file.
            return anglais + "\nFR : " + francais;
        }
    }
}
