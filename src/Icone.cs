using System.Collections.Generic;
using UnityEngine;

namespace LokiCyriVan
{
    /// <summary>
    /// Les pastilles du caprice dans le HUD : un effet de statut par caprice, porté par le
    /// joueur tant que ce caprice est actif. Un effet de statut est un ScriptableObject : il
    /// est créé paresseusement, un par caprice.
    /// </summary>
    internal static class Icone
    {
        private static readonly Dictionary<Caprice, StatusEffect> effets = new Dictionary<Caprice, StatusEffect>();

        /// <summary>Pose la pastille du caprice actif et retire les autres.</summary>
        public static void Tic()
        {
            Player joueur = Player.m_localPlayer;
            if (joueur == null)
                return;

            SEMan statuts = joueur.GetSEMan();
            foreach (Caprice caprice in Caprice.Tous)
            {
                // The hash comes from the effect's name, so an icon is found again even after the
                // effect object is rebuilt.
                int hash = NomDe(caprice).GetStableHashCode();
                bool porte = statuts.HaveStatusEffect(hash);

                if (caprice == Etat.Actif && !porte)
                {
                    if (statuts.AddStatusEffect(Pour(caprice)) != null)
                        Plugin.Journal("Pastille posée : " + caprice.Nom + ".");
                }
                else if (caprice != Etat.Actif && porte)
                {
                    // Any icon whose whim is no longer active is removed, so at most one whim icon
                    // is ever shown.
                    statuts.RemoveStatusEffect(hash, true);
                }
            }
        }

        private static string NomDe(Caprice caprice) => "SE_Loki_" + caprice.Id;

        private static StatusEffect Pour(Caprice caprice)
        {
            // A Unity object that has been destroyed compares equal to null, so it is created
            // again instead of being reused.
            if (!effets.TryGetValue(caprice, out StatusEffect effet) || effet == null)
            {
                effet = ScriptableObject.CreateInstance<StatusEffect>();
                effet.name = NomDe(caprice);
                effet.m_icon = Pastille(caprice.Couleur);
                effets[caprice] = effet;
            }

            // The name and tooltip are refreshed on each add, so they follow the current language.
            bool francais = CyriVan.Langue.Francais;
            effet.m_name = caprice.NomPour(francais);
            effet.m_tooltip = caprice.Resume(francais);
            return effet;
        }

        /// <summary>Une pastille unie cerclée de foncé, à la couleur du caprice.</summary>
        private static Sprite Pastille(Color couleur)
        {
            Color cercle = new Color(couleur.r * 0.4f, couleur.g * 0.4f, couleur.b * 0.4f);
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Vector2 centre = new Vector2(32f, 32f);

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
                    // Pixels beyond radius 30 are transparent and those between 24 and 30 form the
                    // dark ring. Pixel centres are at +0.5 so the disc is symmetric.
                    Color pixel = distance > 30f ? Color.clear
                        : distance > 24f ? cercle
                        : couleur;
                    texture.SetPixel(x, y, pixel);
                }
            }

            // Apply sends the pixels to the GPU; without it the sprite would stay blank.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }
    }
}
