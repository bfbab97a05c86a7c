/*
 * Drives whole hosted worlds through the start-up console, one fresh world per test through
 * Jeu.NouveauMonde, and checks each whim by the text the game and the mod print. Time passes only
 * through Jeu.Attendre, which runs frames at 50 per second of game time on a clock shared by every
 * test, so every wait is in game seconds. Jeu.Lire empties the captured output, so each assertion
 * sees only what was printed since the previous read or typed command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LokiCyriVan;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Les jobs du mod sur un monde d'hôte, démarré par le programme de démarrage et piloté par sa console.</summary>
    public class MondeTests
    {
        private static readonly string Fin = Environment.NewLine;

        [Fact]
        public void Le_serveur_applique_le_tirage_du_jour_et_ne_ressort_pas_demain_un_caprice_impose()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            // Every whim at weight 1 lets the test predict day 1 and day 2 from the world uid.
            List<Tirage.Option> options = Caprice.Tous.Select(c => new Tirage.Option(c.Id, 1f)).ToList();
            long monde = ZNet.instance.GetWorldUID();
            Assert.Contains("Day 1: " + Caprice.Par(Tirage.DuJour(monde, 1, options, true)).NomAnglais + " (", Jeu.Taper("loki"));

            // Forcing tomorrow's predicted whim today, then sleeping into day 2, checks that day 2
            // draws something else under the no-repeat rule.
            string demain = Tirage.DuJour(monde, 2, options, true);
            Jeu.Taper("loki set " + demain);
            Jeu.Taper("sleep");
            Jeu.Attendre(1.5f);
            string phrase = Jeu.Taper("loki");
            Assert.Contains("Day 2: ", phrase);
            Assert.DoesNotContain(Caprice.Par(demain).NomAnglais, phrase);
        }

        [Fact]
        public void L_annonce_attend_le_reveil_puis_cinq_secondes_apres_l_avant_jour_sinon_trente()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            string premier = Jeu.Lire();
            Assert.Contains("[chat] <color=#F0A030>Loki</color>: ", premier);
            Assert.Matches("\\[center\\] (Hel's Mist|Odin's Feast|Feather Day)", premier);

            // Le jour 2 se lève pendant le sommeil ; réveil deux secondes plus tard.
            Jeu.Taper("sleep");
            // The wake comes two seconds after day 2 begins and the announcement five seconds
            // after that, so nothing shows by 1.9 s or 6.8 s, and a chat line shows by 7.1 s.
            Jeu.Attendre(1.9f);
            Assert.DoesNotContain("[chat]", Jeu.Lire());
            Jeu.Attendre(4.9f);
            Assert.DoesNotContain("[chat]", Jeu.Lire());
            Jeu.Attendre(0.3f);
            Assert.Contains("[chat]", Jeu.Lire());

            // Un réveil loin de tout avant-jour : trente secondes après lui.
            Jeu.Attendre(25f);
            Player.m_localPlayer.m_sleeping = true;
            // A sleeping player with a wake time one second ahead gives a wake far from any dawn;
            // forcing none then gives an announcement to wait for.
            Player.m_localPlayer.m_wakeTime = Jeu.Maintenant + 1f;
            Jeu.Taper("loki set none");
            // The wake is at 1 s, so thirty seconds later is 31 s: silent at 30.9 s, announced by
            // 31.2 s.
            Jeu.Attendre(30.9f);
            Assert.DoesNotContain("[chat]", Jeu.Lire());
            Jeu.Attendre(0.3f);
            Assert.Contains("[chat] <color=#F0A030>Loki</color>: Loki is silent.", Jeu.Lire());
        }

        [Fact]
        public void Seule_la_pastille_du_caprice_actif_est_dans_le_HUD()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(0.1f);
            foreach (string mot in new[] { "mist", "feast" })
            {
                Jeu.Taper("loki set " + mot);
                Jeu.Attendre(1.1f);
                string info = Jeu.Taper("info");
                // Exactly one HUD line must show after each change, so the previous whim's badge
                // is gone.
                Assert.Single(Regex.Matches(info, "HUD: "));
                Assert.Contains("HUD: " + Caprice.Par(Vocabulaire.Normaliser(mot)).NomAnglais + ": ", info);
            }
            Jeu.Taper("loki set none");
            Jeu.Attendre(1.1f);
            Assert.DoesNotContain("HUD: ", Jeu.Taper("info"));
        }

        [Fact]
        public void Loki_dit_le_caprice_du_jour_et_loki_set_l_impose_sur_l_hote()
        {
            Jeu.NouveauMonde();
            // No frame has run yet, so no announcement exists for loki to repeat.
            Assert.Contains("[console] Loki has not announced anything yet.", Jeu.Taper("loki"));
            Jeu.Attendre(1f);
            string brume = "Day 1: Hel's Mist (clear view ×3, monsters +1 star (up to 2), loot ×2) [forced by an admin]";
            Assert.Contains("[console] Whim forced. " + brume, Jeu.Taper("loki set mist"));
            Assert.Contains("[console] " + brume, Jeu.Taper("loki"));
            Assert.Contains("Whim forced. Day 1: Odin's Feast (food lasts ×2) [forced by an admin]", Jeu.Taper("loki set festin"));
            Assert.Contains("Whim forced. Day 1: no whim, Loki is silent.", Jeu.Taper("loki set none"));
            Assert.Matches("Whim forced\\. Day 1: (Hel's Mist|Odin's Feast|Feather Day) ", Jeu.Taper("loki set random"));
            Assert.Contains("Unknown whim: nothing. Possible choices: mist, feast, feather, none, random.", Jeu.Taper("loki set nothing"));
            Assert.Contains("Usage: /loki, or /loki set mist|feast|feather|none|random", Jeu.Taper("loki set"));

            // The reply language follows the Localization built for the new world, and numbers
            // take a decimal comma, as in 0,25.
            Jeu.NouveauMonde("French");
            Jeu.Attendre(1f);
            Assert.Contains("Caprice imposé. Jour 1 : Jour de la Plume (gravité ×0,25 pour les joueurs, aucune chute ne blesse) [imposé par un admin]",
                Jeu.Taper("loki set feather"));
        }

        [Fact]
        public void La_brume_eclaircit_dehors_promeut_les_monstres_et_grossit_leur_butin()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            Jeu.Taper("loki set none");
            Assert.Contains("Troll spawns at level 1.", Jeu.Taper("spawn wild Troll"));

            Jeu.Taper("loki set mist");
            Jeu.Attendre(0.1f);
            // Under mist the outdoor fog density is 0.01 divided by Visibilite 3, about 0.0033;
            // indoors it stays 0.01, so the clearer view applies only outside.
            Assert.Contains("fog density 0.0033,", Jeu.Taper("info"));
            Player.m_localPlayer.m_inInterior = true;
            Jeu.Attendre(0.1f);
            Assert.Contains("fog density 0.01,", Jeu.Taper("info"));

            // Camp, nest and wild spawns each gain one star, while a raid spawn stays at level 1
            // until EtoilesPendantLesRaids is turned on.
            Assert.Contains("Troll spawns at level 2.", Jeu.Taper("spawn camp Troll TrollHide:3 Coins:20"));
            Assert.Contains("Neck spawns at level 2.", Jeu.Taper("spawn nest Neck"));
            Assert.Contains("Boar spawns at level 2.", Jeu.Taper("spawn wild Boar"));
            Assert.Contains("Draugr spawns at level 1.", Jeu.Taper("spawn raid Draugr"));
            // Binding a key already bound returns the live entry, so setting Value changes the
            // running mod; the finally block puts it back for later tests.
            BepInEx.Configuration.ConfigEntry<bool> raids = Jeu.Plugin.Config.Bind("Brume", "EtoilesPendantLesRaids", false, null);
            raids.Value = true;
            try
            {
                Assert.Contains("Draugr spawns at level 2.", Jeu.Taper("spawn raid Draugr"));
            }
            finally
            {
                raids.Value = false;
            }

            // The camp Troll was spawned with 3 TrollHide and 20 Coins, and loot ×2 makes 6 and
            // 40.
            string butin = Jeu.Taper("kill Troll");
            Assert.Contains("Troll drops 6 TrollHide.", butin);
            Assert.Contains("Troll drops 40 Coins.", butin);
            // A boss and a tamed creature each keep their 3 Wishbone under mist.
            foreach (Action<Character> sorte in new Action<Character>[] { c => c.m_boss = true, c => c.m_tamed = true })
            {
                SpawnSystem.SpawnData donnees = new SpawnSystem.SpawnData { m_name = "Bonemass" };
                donnees.m_drops.Add(new KeyValuePair<GameObject, int>(new GameObject("Wishbone"), 3));
                Character epargne = new CreatureSpawner { m_creature = donnees }.Spawn();
                sorte(epargne);
                Assert.Equal(3, epargne.GetComponent<CharacterDrop>().GenerateDropList()[0].Value);
            }
        }

        [Fact]
        public void Le_festin_divise_la_vitesse_de_la_nourriture_puis_rend_celle_du_jeu()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            Jeu.Taper("loki set feast");
            Assert.Contains("food rate 0.5" + Fin, Jeu.Taper("info"));
            // Le jeu recalcule ses taux : le festin s'y applique encore.
            Game.UpdateWorldRates();
            // After the game recomputes its rates the feast still holds; switching to mist gives
            // back 1.
            Assert.Equal(0.5f, Game.m_foodRate);
            Jeu.Taper("loki set mist");
            Assert.Contains("food rate 1" + Fin, Jeu.Taper("info"));
        }

        [Fact]
        public void La_plume_allonge_la_chute_du_joueur_local_sans_degats_jusqu_a_dix_secondes_apres()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            Jeu.Taper("loki set none");
            // With no whim, a 20 m fall takes 2.02 s and deals 100 damage; under feather, gravity
            // ×0.25 doubles the time in the air to 4.04 s, and the fall deals no damage.
            Assert.Contains("Ragnar fell 20 m: 2.02 s in the air, 100 damage.", Jeu.Taper("fall 20"));
            Jeu.Taper("loki set feather");
            Assert.Contains("Ragnar fell 20 m: 4.04 s in the air, 0 damage.", Jeu.Taper("fall 20"));

            // Un autre joueur que le joueur local tombe et se blesse comme d'habitude.
            Player autre = new GameObject("Bjorn").AddComponent<Player>();
            // Only the local player is affected: another Player falls as usual.
            Assert.Equal("Bjorn fell 20 m: 2.02 s in the air, 100 damage.", autre.Fall(20f));
            UnityEngine.Object.Destroy(autre.gameObject);

            Jeu.Taper("loki set none");
            // After feather ends, the air time is back to normal at once, but falls stay harmless
            // for ten seconds: at 9.5 s there is no damage, and at 10.5 s there are 100.
            Jeu.Attendre(9.5f);
            Assert.Contains("2.02 s in the air, 0 damage.", Jeu.Taper("fall 20"));
            Jeu.Attendre(1f);
            Assert.Contains("2.02 s in the air, 100 damage.", Jeu.Taper("fall 20"));
        }

        [Fact]
        public void Quitter_la_partie_efface_le_caprice_le_jour_et_l_annonce_en_attente()
        {
            Jeu.NouveauMonde();
            Jeu.Attendre(1f);
            Jeu.Taper("loki set mist");
            Player.m_localPlayer.m_sleeping = true;
            Player.m_localPlayer.m_wakeTime = Jeu.Maintenant + 1f;
            Jeu.Taper("loki set feast");
            // Destroying ZNet stands for leaving the game while an announcement waits for the wake
            // and the feast is active.
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
            // 40 s outlasts any announcement delay, so silence, a food rate back at 1 and the
            // out-of-game reply show that leaving cleared all three.
            Jeu.Attendre(40f);
            Assert.DoesNotContain("[chat]", Jeu.Lire());
            Assert.Equal(1f, Game.m_foodRate);
            Assert.Contains("Loki only speaks in game.", Jeu.Taper("loki"));

            // A new world starts with no announcement carried over from the last one.
            Jeu.NouveauMonde();
            Assert.Contains("Loki has not announced anything yet.", Jeu.Taper("loki"));
        }
    }
}
