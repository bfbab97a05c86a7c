using System;
using System.IO;
using LokiCyriVan;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Le mod chargé une fois pour toute la série, comme BepInEx le ferait, sur un fichier de réglages
    /// neuf ; ce qui s'affiche est lu depuis la sortie standard.
    /// </summary>
    public static class Jeu
    {
        public static readonly string Fichier = Path.Combine("BepInEx", "config", Plugin.ModGuid + ".cfg");
        private static readonly StringWriter ecran = new StringWriter();
        public static readonly Plugin Plugin;
        public static readonly string Chargement;

        static Jeu()
        {
            if (File.Exists(Fichier))
                File.Delete(Fichier);
            Console.SetOut(ecran);
            Plugin = (Plugin)new GameObject("BepInEx").AddComponent(typeof(Plugin));
            Chargement = Lire();
        }

        /// <summary>Ce qui s'est affiché depuis la dernière lecture.</summary>
        public static string Lire()
        {
            string texte = ecran.ToString();
            ecran.GetStringBuilder().Clear();
            return texte;
        }
    }
}
