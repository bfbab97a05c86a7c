using System.Collections;
using Jotunn;
using Jotunn.Extensions;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LokiCyriVan
{
    /// <summary>
    /// Le dialogue entre serveur et joueurs : le serveur décide du caprice et le diffuse,
    /// les joueurs le reçoivent ou demandent à l'imposer.
    /// </summary>
    internal static class Reseau
    {
        /// <summary>
        /// The first byte of each packet says its type; the receiver reads it before anything else.
        /// </summary>
        private const byte PaquetEtat = 1;
        private const byte PaquetDemande = 2;
        private const byte PaquetRefus = 3;

        private static CustomRPC rpc;

        public static void Brancher()
        {
            rpc = NetworkManager.Instance.AddRPC("Caprice", RecuParLeServeur, RecuParUnJoueur);
            // A player who joins late gets the current state straight away, without waiting for
            // the next day.
            SynchronizationManager.Instance.AddInitialSynchronization(rpc, EtatPourUnArrivant);
        }

        /// <summary>Envoie le caprice du jour à tout le monde. N'a d'effet que côté serveur.</summary>
        public static void Diffuser()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            rpc.SendPackage(ZNet.instance.GetPeers(), EtatDuJour());
        }

        /// <summary>Côté client : demande au serveur de changer le caprice. Il dira non aux non-admins.</summary>
        public static void Demander(string choix)
        {
            ZPackage paquet = new ZPackage();
            paquet.Write(PaquetDemande);
            paquet.Write(choix);
            // The peer list is the server on a client, so the request reaches the server.
            rpc.SendPackage(ZNet.instance.GetPeers(), paquet);
        }

        private static ZPackage EtatDuJour()
        {
            ZPackage paquet = new ZPackage();
            paquet.Write(PaquetEtat);
            paquet.Write(Etat.Jour);
            // A calm day is sent as an empty id, which Caprice.Par maps back to no whim.
            paquet.Write(Etat.Actif != null ? Etat.Actif.Id : Tirage.Calme);
            paquet.Write(Etat.Force);
            return paquet;
        }

        /// <summary>L'état envoyé à un joueur qui se connecte.</summary>
        private static ZPackage EtatPourUnArrivant()
        {
            try
            {
                return EtatDuJour();
            }
            catch (System.Exception e)
            {
                Plugin.Journal("État non envoyé au joueur qui arrive : " + e.Message);
                // Sending null here means the new player gets no initial state.
                return null;
            }
        }

        private static IEnumerator RecuParLeServeur(long expediteur, ZPackage paquet)
        {
            if (paquet.ReadByte() != PaquetDemande)
                yield break;

            string choix = paquet.ReadString();
            // Admin rights are checked against the sender's peer id on the server, not against
            // anything the client sends.
            string refus = ZNetExtension.IsAdmin(ZNet.instance, expediteur)
                ? Horloge.Forcer(choix)
                : Vocabulaire.Refus(Vocabulaire.RefusPasAdmin);

            // Le refus part sous forme de code : le joueur le traduit dans sa langue.
            if (refus == null)
                yield break;

            ZPackage reponse = new ZPackage();
            reponse.Write(PaquetRefus);
            reponse.Write(refus);
            rpc.SendPackage(expediteur, reponse);
        }

        private static IEnumerator RecuParUnJoueur(long expediteur, ZPackage paquet)
        {
            byte type = paquet.ReadByte();
            if (type == PaquetEtat)
            {
                // Fields are read in the order EtatDuJour writes them: day, id, force.
                int jour = paquet.ReadInt();
                string id = paquet.ReadString();
                bool force = paquet.ReadBool();
                Etat.Appliquer(id, jour, force);
            }
            else if (type == PaquetRefus)
            {
                // Le refus s'affiche dans le chat, dans la voix de Loki.
                bool fr = CyriVan.Langue.Francais;
                Annonce.Dire(Vocabulaire.TexteDuRefus(paquet.ReadString(), fr, Horloge.Choix));
            }
            yield break;
        }
    }
}
