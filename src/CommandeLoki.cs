/*
 * Handles the loki console command. With no argument it answers with Etat.Phrase. With set and one
 * word, it normalises the word and checks it against Horloge.Choix. It then forces the whim on the
 * host, or sends the request through Reseau.Demander from an admin client. Every answer goes back
 * to the calling terminal in the player's language.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using CyriVan;

namespace LokiCyriVan
{
    /// <summary>
    /// La commande de console : donne le caprice du jour, ou l'impose (admin),
    /// dans les deux langues du jeu.
    /// </summary>
    internal class CommandeLoki : ConsoleCommand
    {
        public override string Name => "loki";

        public override string Help => Langue.Francais
            ? "le caprice du jour. « loki set " + Mots(true, "|") + " » le change (admin)."
            : "today's whim. \"loki set " + Mots(false, "|") + "\" changes it (admin).";

        private static string Mots(bool francais, string separateur)
        {
            return string.Join(separateur, Horloge.Choix.Select(c => Vocabulaire.MotAffiche(c, francais)));
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "set" };
        }

        public override void Run(string[] args, Terminal context)
        {
            var francais = Langue.Francais;

            // Outside a world there is no ZNet instance, and every branch below needs it.
            if (ZNet.instance == null)
            {
                Repondre(context, francais ? "Loki ne parle qu'en jeu." : "Loki only speaks in game.");
                return;
            }

            if (args.Length == 0)
            {
                Repondre(context, Etat.Phrase());
                return;
            }

            // Anything but exactly two arguments starting with set, in any letter case, gets the
            // usage line listing the accepted words.
            if (args.Length != 2 || args[0].ToLowerInvariant() != "set")
            {
                Repondre(context, (francais ? "Usage : /loki, ou /loki set " : "Usage: /loki, or /loki set ")
                    + Mots(francais, "|"));
                return;
            }

            // The normalised word is what gets checked and sent, while the refusal message quotes
            // args[1] as typed.
            var demande = Vocabulaire.Normaliser(args[1]);
            if (!Horloge.Choix.Contains(demande))
            {
                Repondre(context, Vocabulaire.TexteDuRefus(
                    Vocabulaire.Refus(Vocabulaire.RefusInconnu, args[1]), francais, Horloge.Choix));
                return;
            }

            // The host check comes before the admin check, so whoever runs the server forces the
            // whim without being an admin. Horloge.Forcer returns null on success, or a refusal to
            // show.
            if (ZNet.instance.IsServer())
            {
                var refus = Horloge.Forcer(demande); // sur l'hôte, le caprice s'impose sur place
                Repondre(context, refus != null
                    ? Vocabulaire.TexteDuRefus(refus, francais, Horloge.Choix)
                    : (francais ? "Caprice imposé. " : "Whim forced. ") + Etat.Phrase());
                return;
            }

            // On a client, admin status comes from Jotunn's SynchronizationManager.
            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                Repondre(context, Vocabulaire.TexteDuRefus(
                    Vocabulaire.Refus(Vocabulaire.RefusPasAdmin, null), francais, Horloge.Choix));
                return;
            }

            Reseau.Demander(demande);
            Repondre(context, francais
                ? "Demande envoyée au serveur."
                : "Request sent to the server.");
        }

        /// <summary>
        /// The terminal may be null; the reply is then dropped.
        /// </summary>
        private static void Repondre(Terminal contexte, string texte)
        {
            if (contexte != null)
            {
                contexte.AddString(texte);
            }
        }
    }
}
