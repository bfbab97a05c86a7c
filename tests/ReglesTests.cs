/*
 * Tests the mod's pure rules without any world: the daily draw in Tirage, the star and loot rules
 * in Regles, the word and message tables in Vocabulaire, and how Caprice.Configurer reads a whim's
 * announcement setting. Only the last of these touches the shared plugin, so it binds the whim
 * back to Jeu.Plugin.Config in a finally block for the tests that follow.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using LokiCyriVan;
using Xunit;

namespace Tests
{
    public class TirageTests
    {
        private static readonly Tirage.Option[] troisCaprices =
            { new Tirage.Option("brume", 1f), new Tirage.Option("festin", 1f), new Tirage.Option("plume", 1f) };

        [Fact]
        public void Les_poids_decident_et_un_poids_nul_ne_sort_jamais()
        {
            var options = new[] { new Tirage.Option("a", 1f), new Tirage.Option("b", 3f), new Tirage.Option("c", 0f) };
            // The asserts fit a fraction scaled by the total weight 4: 0.2 gives 0.8, inside a's
            // share of 1; 0.3 gives 1.2 and 0.999 gives about 4, both within b's share from 1 to
            // 4; c, at weight 0, has no share.
            Assert.Equal("a", Tirage.Parmi(0.2, options));
            Assert.Equal("b", Tirage.Parmi(0.3, options));
            Assert.Equal("b", Tirage.Parmi(0.999, options));
            // Seul le calme pèse : Loki se tait ; rien ne pèse : Loki se tait aussi.
            var calme = new[] { new Tirage.Option("a", 0f), new Tirage.Option(Tirage.Calme, 1f) };
            Assert.Equal(Tirage.Calme, Tirage.DuJour(7, 3, calme, true));
            Assert.Equal(Tirage.Calme, Tirage.DuJour(7, 3, new[] { new Tirage.Option("a", 0f) }, false));
        }

        [Fact]
        public void Meme_monde_et_meme_jour_donnent_le_meme_caprice()
        {
            // Reversing the list must not change the result, so the draw depends on the world and
            // the day, not on the order of the options.
            for (int jour = 0; jour < 20; jour++)
                Assert.Equal(Tirage.DuJour(42, jour, troisCaprices, true), Tirage.DuJour(42, jour, troisCaprices.Reverse(), true));
        }

        [Fact]
        public void Sans_repetition_aucun_caprice_ne_revient_le_lendemain()
        {
            bool repete = false;
            for (int jour = 0; jour < 100; jour++)
            {
                Assert.NotEqual(Tirage.DuJour(42, jour, troisCaprices, true), Tirage.DuJour(42, jour + 1, troisCaprices, true));
                // With the rule off, at least one of the hundred day pairs must repeat, which
                // shows that the rule is what prevents repeats.
                repete |= Tirage.DuJour(42, jour, troisCaprices, false) == Tirage.DuJour(42, jour + 1, troisCaprices, false);
            }
            Assert.True(repete, "sans la règle, un caprice revient parfois le lendemain");
        }

        [Fact]
        public void SansRedite_retire_le_caprice_impose_en_evitant_celui_du_lendemain()
        {
            // Finds a day whose draw is brume, so that forcing brume on that day is the case to
            // handle.
            int jour = Enumerable.Range(0, 100).First(j => Tirage.DuJour(42, j, troisCaprices, true) == "brume");
            // With festin as the last argument the day keeps brume; with brume in both places a
            // replacement is drawn that is neither brume nor tomorrow's whim.
            Assert.Equal("brume", Tirage.SansRedite(42, jour, troisCaprices, "brume", "festin"));
            string demain = Tirage.DuJour(42, jour + 1, troisCaprices, true);
            string autre = Tirage.SansRedite(42, jour, troisCaprices, "brume", "brume");
            Assert.NotEqual("brume", autre);
            Assert.NotEqual(demain, autre);
            // Seul le caprice imposé est actif : le tirage prévu reste.
            Assert.Equal("brume", Tirage.SansRedite(42, jour, new[] { new Tirage.Option("brume", 1f) }, "brume", "brume"));
        }

        [Fact]
        public void Parmi_exclut_et_rend_vide_quand_il_ne_reste_rien()
        {
            // With brume excluded, fraction 0 lands on the first option left, festin.
            Assert.Equal("festin", Tirage.Parmi(0.0, troisCaprices, "brume"));
            // With brume excluded, only plume is left, and its weight is 0, so nothing remains to
            // draw and the asserted result is empty.
            Assert.Equal("", Tirage.Parmi(0.5, new[] { new Tirage.Option("brume", 1f), new Tirage.Option("plume", 0f) }, "brume"));
        }
    }

    public class ReglesTests
    {
        [Fact]
        public void Les_etoiles_plafonnent_et_ne_baissent_jamais()
        {
            // The asserts fit a cap on stars, with a level one above its stars: 2 plus 2 is held
            // at level 3 under a cap of 2; 3 plus 1 under a cap of 1 keeps 3, not lowered; a bonus
            // of -1 leaves 1.
            Assert.Equal(2, Regles.NiveauApresBrume(1, 1, 2));
            Assert.Equal(3, Regles.NiveauApresBrume(2, 2, 2));
            Assert.Equal(3, Regles.NiveauApresBrume(3, 1, 1));
            Assert.Equal(1, Regles.NiveauApresBrume(1, -1, 2));
        }

        [Fact]
        public void Le_butin_est_arrondi_plafonne_a_100_et_ne_baisse_jamais()
        {
            // 3 × 1.7 = 5.1 rounds to 5, and 80 × 2 = 160 is held at 100; 120, already above 100,
            // stays 120, and a factor of 0.5 leaves 10, because loot is never lowered.
            Assert.Equal(5, Regles.ButinApresBrume(3, 1.7f));
            Assert.Equal(100, Regles.ButinApresBrume(80, 2f));
            Assert.Equal(120, Regles.ButinApresBrume(120, 2f));
            Assert.Equal(10, Regles.ButinApresBrume(10, 0.5f));
        }
    }

    public class VocabulaireTests
    {
        private static readonly string[] choix = { "brume", "festin", "plume", Vocabulaire.Aucun, Vocabulaire.Hasard };

        [Fact]
        public void Les_mots_anglais_et_francais_donnent_le_meme_identifiant()
        {
            // Words are trimmed and matched regardless of case, and English and French words both
            // map to the French id.
            Assert.Equal("brume", Vocabulaire.Normaliser(" Mist "));
            Assert.Equal("plume", Vocabulaire.Normaliser("PLUME"));
            Assert.Equal(Vocabulaire.Aucun, Vocabulaire.Normaliser("none"));
            Assert.Equal(Vocabulaire.Hasard, Vocabulaire.Normaliser("random"));
            Assert.Equal("feast", Vocabulaire.MotAffiche("festin", false));
            Assert.Equal("festin", Vocabulaire.MotAffiche("festin", true));
        }

        [Fact]
        public void Chaque_refus_se_lit_dans_les_deux_langues_et_un_code_inconnu_reste_tel_quel()
        {
            Assert.Equal("Only the server can change the whim.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusPasServeur, false, choix));
            Assert.Equal("Seul le serveur peut changer le caprice.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusPasServeur, true, choix));
            Assert.Equal("No other enabled whim to draw.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusAucunAutre, false, choix));
            Assert.Equal("Aucun autre caprice activé à tirer.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusAucunAutre, true, choix));
            Assert.Equal("Only server admins can change the whim.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusPasAdmin, false, choix));
            Assert.Equal("Seuls les admins du serveur peuvent changer le caprice.", Vocabulaire.TexteDuRefus(Vocabulaire.RefusPasAdmin, true, choix));
            string inconnu = Vocabulaire.Refus(Vocabulaire.RefusInconnu, "a:b");
            Assert.Equal("Unknown whim: a:b. Possible choices: mist, feast, feather, none, random.", Vocabulaire.TexteDuRefus(inconnu, false, choix));
            Assert.Equal("Caprice inconnu : a:b. Choix possibles : brume, festin, plume, aucun, hasard.", Vocabulaire.TexteDuRefus(inconnu, true, choix));
            Assert.Equal("refus-futur:x", Vocabulaire.TexteDuRefus("refus-futur:x", true, choix));
        }

        [Fact]
        public void Les_nombres_prennent_une_virgule_en_francais()
        {
            Assert.Equal("0,25", Vocabulaire.Nombre(0.25f, true));
            Assert.Equal("0.25", Vocabulaire.Nombre(0.25f, false));
            Assert.Equal("3", Vocabulaire.Nombre(3f, true));
        }
    }

    public class ReglagesDesCapricesTests
    {
        /// <summary>
        /// Reads a non-public string-array property of the whim by reflection, which gives the test
        /// the mod's built-in texts.
        /// </summary>
        private static string[] Textes(Caprice caprice, string propriete)
            => (string[])typeof(Caprice).GetProperty(propriete, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caprice);

        private static ConfigFile Fichier(string annonces)
        {
            // Each call writes a new file in its own temporary folder, holding the given
            // announcements and a fixed English announcements line.
            string chemin = Path.Combine(Directory.CreateTempSubdirectory().FullName, "loki.cfg");
            File.WriteAllText(chemin, "[Brume]\nAnnonces = " + annonces + "\nAnnouncements =  | \n");
            return new ConfigFile(chemin, true);
        }

        [Fact]
        public void Les_anciens_textes_sont_remplaces_les_textes_retouches_gardes_et_le_vide_revient_aux_textes_du_mod()
        {
            Caprice brume = Caprice.Par("brume");
            string[] la104 = Textes(brume, "AnnoncesDeLa104");
            try
            {
                ConfigFile ancien = Fichier(string.Join(" | ", la104));
                // Announcements equal to the old built-in texts are replaced by the current
                // defaults, and the new value is written back to the file.
                brume.Configurer(ancien);
                Assert.Equal(string.Join(" | ", Textes(brume, "AnnoncesParDefaut")), brume.Annonces.Value);
                Assert.Contains(Textes(brume, "AnnoncesParDefaut")[4], File.ReadAllText(ancien.ConfigFilePath));

                // Once one text has been edited, the whole list is kept as written, while the
                // English line falls back to the mod's English defaults.
                brume.Configurer(Fichier("Mon texte | " + la104[1] + " | " + la104[2]));
                Assert.Equal(new[] { "Mon texte", la104[1], la104[2] }, brume.ListeAnnonces(true));
                Assert.Equal(Textes(brume, "AnnoncesAnglaisesParDefaut"), brume.ListeAnnonces(false));
            }
            finally
            {
                // Binds the whim back to the plugin's own settings so that later tests see them.
                brume.Configurer(Jeu.Plugin.Config);
            }
        }
    }
}
