using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Le mod chargé une fois pour toute la série par le programme de démarrage, comme BepInEx le ferait,
    /// sur un fichier de réglages neuf ; ce qui s'affiche est lu depuis la sortie standard.
    /// </summary>
    public static class Jeu
    {
        public static readonly string Fichier = Path.Combine("BepInEx", "config", "cyrivan.loki.cfg");
        private static readonly StringWriter ecran = new StringWriter();
        public static readonly BaseUnityPlugin Plugin;
        public static readonly string Chargement;
        private static double horloge;
        private static Terminal console;

        static Jeu()
        {
            if (File.Exists(Fichier))
                File.Delete(Fichier);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Console.SetOut(ecran);
            Plugin = Program.LoadPlugin();
            Chargement = Lire();
        }

        /// <summary>Ce qui s'est affiché depuis la dernière lecture.</summary>
        public static string Lire()
        {
            string texte = ecran.ToString();
            ecran.GetStringBuilder().Clear();
            return texte;
        }

        /// <summary>Quitte la partie en cours, puis en démarre une neuve, comme le programme de démarrage, sans encore faire tourner d'image.</summary>
        public static void NouveauMonde(string langue = "English", string mode = "host", int port = 0, params string[] admins)
        {
            foreach (Component objet in new Component[] { ZNet.instance, EnvMan.instance, Player.m_localPlayer, Chat.instance, MessageHud.instance })
                if (objet)
                    UnityEngine.Object.Destroy(objet.gameObject);
            Attendre(0.1f);
            Localization.instance = new Localization(langue);
            console = Program.StartWorld(mode, "Midgard", "Ragnar", port, admins);
            Lire();
        }

        /// <summary>Fait tourner les images, 50 par seconde, pendant ce temps de jeu.</summary>
        public static void Attendre(float secondes)
        {
            for (double fin = horloge + secondes; horloge < fin; horloge += 0.02)
                MonoBehaviour.RunFrame((float)horloge);
        }

        /// <summary>Fait tourner les images, en laissant au réseau le temps de livrer, jusqu'à ce que la condition tienne.</summary>
        public static void AttendreQue(Func<bool> fait)
        {
            for (int i = 0; i < 500 && !fait(); i++)
            {
                Attendre(0.02f);
                System.Threading.Thread.Sleep(5);
            }
        }

        public static void AttendreDeVoir(string texte) => AttendreQue(() => ecran.ToString().Contains(texte));

        public static float Maintenant => (float)horloge;

        /// <summary>Une ligne tapée dans la console ; rend ce qui s'affiche.</summary>
        public static string Taper(string ligne)
        {
            console.TryRunCommand(ligne);
            return Lire();
        }
    }
}
