/*
 * These tests check the mod's RPC exchange over loopback TCP. A raw peer frames each message as an
 * Int32 length followed by the package bytes: type 0 is a greeting with a name, and type 2 is an
 * RPC named "Caprice" that carries the mod's own payload. In the mod's payload, type 1 is the
 * day's state, 2 is a request and 3 is a refusal. There are two setups: either the test plays the
 * server and the world joins it, or the world is the server and test peers join it. Each peer must
 * read its arrival state before it waits for a reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LokiCyriVan;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Le dialogue du mod (Reseau) entre machines : d'un côté le mod, de l'autre un pair brut qui parle le
    /// protocole du réseau de remplacement (longueur, puis paquet : 0 bonjour, 1 admin, 2 RPC).
    /// </summary>
    public class ReseauTests
    {
        /// <summary>
        /// Wraps one TCP connection and uses the same stream for length-prefixed reads and writes.
        /// Disposing it closes the connection.
        /// </summary>
        private sealed class Pair : IDisposable
        {
            private readonly TcpClient lien;
            private readonly BinaryReader lecteur;
            private readonly BinaryWriter ecrivain;

            public Pair(TcpClient lien)
            {
                this.lien = lien;
                // A read that gets no data fails after 5000 ms instead of hanging the test.
                lien.ReceiveTimeout = 5000;
                lecteur = new BinaryReader(lien.GetStream());
                ecrivain = new BinaryWriter(lien.GetStream());
            }

            /// <summary>Un joueur qui rejoint le monde de ce port sous ce nom.</summary>
            public static Pair Joueur(int port, string nom)
            {
                // The world must already be listening on this port, so Serveur has to run first.
                // The type 0 greeting is sent straight after connecting.
                Pair pair = new Pair(new TcpClient(IPAddress.Loopback.ToString(), port));
                ZPackage bonjour = new ZPackage();
                bonjour.Write((byte)0);
                bonjour.Write(nom);
                pair.Envoyer(bonjour);
                return pair;
            }

            public void Envoyer(ZPackage message)
            {
                byte[] octets = message.GetArray();
                // BinaryWriter writes the length as a 4-byte Int32, which RecevoirRpc reads back
                // with ReadInt32 to know how many bytes make up the frame.
                ecrivain.Write(octets.Length);
                ecrivain.Write(octets);
                ecrivain.Flush();
            }

            /// <summary>Envoie le paquet du mod par son RPC « Caprice ».</summary>
            public void Rpc(ZPackage paquet)
            {
                ZPackage message = new ZPackage();
                message.Write((byte)2);
                message.Write("Caprice");
                // The payload is nested as a byte array inside the RPC, so the receiver unwraps it
                // with ReadByteArray.
                message.Write(paquet.GetArray());
                Envoyer(message);
            }

            /// <summary>Le prochain paquet du mod reçu par RPC, les autres messages passés ; le monde tourne en attendant.</summary>
            public ZPackage RecevoirRpc()
            {
                while (true)
                {
                    // The test waits through Jeu until bytes arrive, so the world keeps running
                    // rather than blocking on the socket read.
                    Jeu.AttendreQue(() => lien.Available > 0);
                    ZPackage message = new ZPackage(lecteur.ReadBytes(lecteur.ReadInt32()));
                    // If the first byte is not 2, the name is never read. Any message that does
                    // not match is discarded, and the loop reads the next frame.
                    if (message.ReadByte() == 2 && message.ReadString() == "Caprice")
                        return new ZPackage(message.ReadByteArray());
                }
            }

            public void Dispose() => lien.Dispose();
        }

        /// <summary>
        /// Writes the type byte, then each field by its runtime type. For example, Paquet(1, 3,
        /// "plume", true) writes byte 1, int 3, the string and true. Any field that is not an int
        /// or a bool is cast to string.
        /// </summary>
        private static ZPackage Paquet(byte type, params object[] champs)
        {
            ZPackage paquet = new ZPackage();
            paquet.Write(type);
            foreach (object champ in champs)
            {
                if (champ is int nombre)
                    paquet.Write(nombre);
                else if (champ is bool vrai)
                    paquet.Write(vrai);
                else
                    paquet.Write((string)champ);
            }
            return paquet;
        }

        /// <summary>Un serveur sans écran, sur un port libre, dont Ragnar est l'admin, le caprice du jour tiré ; rend son port.</summary>
        private static int Serveur()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so that the world
            // can bind that port.
            TcpListener essai = new TcpListener(IPAddress.Loopback, 0);
            essai.Start();
            int port = ((IPEndPoint)essai.LocalEndpoint).Port;
            essai.Stop();
            Jeu.NouveauMonde("English", "server", port, "Ragnar");
            Jeu.Attendre(1f);
            return port;
        }

        /// <summary>Un joueur rejoint un serveur joué ici par le test ; rend son lien, une fois le bonjour lu.</summary>
        private static Pair Rejoindre(string langue)
        {
            TcpListener serveur = new TcpListener(IPAddress.Loopback, 0);
            serveur.Start();
            // The world joins the listener's port, and AcceptTcpClient blocks until it connects.
            // Stopping the listener afterwards leaves the accepted connection open.
            Jeu.NouveauMonde(langue, "join", ((IPEndPoint)serveur.LocalEndpoint).Port);
            Pair joueur = new Pair(serveur.AcceptTcpClient());
            serveur.Stop();
            return joueur;
        }

        [Fact]
        public void L_etat_envoye_par_le_serveur_s_applique_chez_le_joueur()
        {
            using (Pair joueur = Rejoindre("English"))
            {
                // State for day 3 with the caprice "plume", and true as the forced flag that the
                // console reports as "forced by an admin".
                joueur.Rpc(Paquet(1, 3, "plume", true));
                Jeu.AttendreDeVoir("[chat]");
                Assert.Contains("[center] Feather Day", Jeu.Lire());
                Assert.Contains("[console] Day 3: Feather Day (gravity ×0.25 for players, no fall hurts) [forced by an admin]", Jeu.Taper("loki"));
            }
        }

        [Fact]
        public void Un_refus_du_serveur_s_affiche_dans_le_chat_dans_la_langue_du_joueur()
        {
            using (Pair joueur = Rejoindre("French"))
            {
                // The refusal carries a vocabulary key, which the player turns into French chat
                // text.
                joueur.Rpc(Paquet(3, Vocabulaire.RefusAucunAutre));
                Jeu.AttendreDeVoir("[chat]");
                Assert.Contains("[chat] <color=#F0A030>Loki</color> : Aucun autre caprice activé à tirer.", Jeu.Lire());
            }
        }

        [Fact]
        public void Le_serveur_refuse_la_demande_d_un_joueur_qui_n_est_pas_admin()
        {
            int port = Serveur();
            using (Pair bjorn = Pair.Joueur(port, "Bjorn"))
            {
                // À son arrivée, le joueur reçoit l'état du jour.
                ZPackage arrivee = bjorn.RecevoirRpc();
                Assert.Equal(1, arrivee.ReadByte());
                Assert.Equal(1, arrivee.ReadInt());

                bjorn.Rpc(Paquet(2, "festin"));
                ZPackage refus = bjorn.RecevoirRpc();
                Assert.Equal(3, refus.ReadByte());
                Assert.Equal(Vocabulaire.RefusPasAdmin, refus.ReadString());
            }
        }

        [Fact]
        public void La_demande_d_un_admin_impose_le_caprice_et_l_envoie_a_chaque_joueur()
        {
            int port = Serveur();
            using (Pair ragnar = Pair.Joueur(port, "Ragnar"))
            using (Pair bjorn = Pair.Joueur(port, "Bjorn"))
            {
                // Each peer drains its arrival state, so the next RPC it receives is the broadcast
                // triggered by the admin's request.
                ragnar.RecevoirRpc();
                bjorn.RecevoirRpc();

                ragnar.Rpc(Paquet(2, "plume"));
                foreach (Pair joueur in new[] { ragnar, bjorn })
                {
                    ZPackage etat = joueur.RecevoirRpc();
                    Assert.Equal(1, etat.ReadByte());
                    Assert.Equal(1, etat.ReadInt());
                    Assert.Equal("plume", etat.ReadString());
                    Assert.True(etat.ReadBool());
                }
                Assert.Contains("Day 1: Feather Day (gravity ×0.25 for players, no fall hurts) [forced by an admin]", Jeu.Taper("loki"));
            }
        }
    }
}
