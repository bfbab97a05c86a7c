/*
 * Checks what loading the mod leaves behind, in one test: the console output captured while Jeu
 * loaded the plugin, a reply to the loki command, and the settings file that Jeu deleted before
 * loading, so the file holds only freshly written defaults. Each read goes through Jeu.Lire, which
 * empties the capture, so each read sees only what was printed since the previous one.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Tests
{
    public class ChargementTests
    {
        private readonly ITestOutputHelper sortie;

        public ChargementTests(ITestOutputHelper sortie) => this.sortie = sortie;

        [Fact]
        public void Le_plugin_pose_ses_dix_greffes_enregistre_loki_et_ecrit_ses_reglages()
        {
            string journal = Jeu.Chargement;
            sortie.WriteLine(journal);
            Assert.Contains("Greffes : 10 posée(s), 0 manquante(s).", journal);

            // Empties the capture so the next read holds only the command's reply.
            Jeu.Lire();
            new UnityEngine.GameObject("Console").AddComponent<Terminal>().TryRunCommand("loki");
            string reponse = Jeu.Lire();
            Assert.StartsWith("[console] ", reponse);
            Assert.DoesNotContain("Unknown command", reponse);

            string reglages = File.ReadAllText(Jeu.Fichier);
            var propres = new Dictionary<string, string[]>
            {
                { "General", new[] { "SansRepetition = true", "PoidsJourCalme = 0" } },
                { "Brume", new[] { "Visibilite = 3", "EtoilesEnPlus = 1", "EtoilesMax = 2", "Butin = 2", "EtoilesPendantLesRaids = false" } },
                { "Festin", new[] { "Duree = 2" } },
                { "Plume", new[] { "Gravite = 0.25" } },
            };
            foreach (KeyValuePair<string, string[]> section in propres)
            {
                int debut = reglages.IndexOf("[" + section.Key + "]");
                Assert.True(debut >= 0, section.Key);
                // A section ends where the next line starting with a bracket begins; the last
                // section runs to the end of the file.
                int fin = reglages.IndexOf("\n[", debut);
                string partie = fin < 0 ? reglages.Substring(debut) : reglages.Substring(debut, fin - debut);
                // Each whim section must also hold the shared keys, while General holds only its
                // own two.
                IEnumerable<string> cles = section.Key == "General" ? section.Value
                    : section.Value.Concat(new[] { "Actif = true", "Poids = 1", "Annonces = ", "Announcements = " });
                foreach (string cle in cles)
                    Assert.Contains(cle, partie);
            }
        }
    }
}
