// Stand-in for the game's own classes, which no registry serves: not the game. It holds only what the mod
// calls, and does the game's part that the mod's patches act on: creatures born and dropping loot, a player
// who sleeps, falls and carries status effects, the day and its fog, the food rate, chat, the mid-screen
// message and the console. Its network is in ZNet.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every machine and in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
                hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class Localization
{
    public static Localization instance = new Localization("English");
    private readonly string m_language;

    public Localization(string language) => m_language = language;

    public string GetSelectedLanguage() => m_language;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class Game
{
    public static float m_foodRate = 1f;

    /// <summary>Sets the world's rates when the world starts; this world eats at the normal rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateWorldRates() => m_foodRate = 1f;
}

public class ZNetView : MonoBehaviour
{
    public bool IsValid() => this;

    /// <summary>Creatures are made and kept by the machine that spawned them.</summary>
    public bool IsOwner() => true;
}

public class Character : MonoBehaviour
{
    public bool m_boss;
    public bool m_tamed;
    public bool m_inInterior;
    protected Rigidbody m_body;
    private int m_level = 1;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public bool IsOnGround() => m_body.position.y <= 0f;
    public bool IsAttached() => false;
    public bool InInterior() => m_inInterior;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_body = new Rigidbody();

    /// <summary>The character's own movement: standing still here, so nothing moves it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
    }

    /// <summary>A physics step: the character's walking, then gravity.</summary>
    internal void PhysicsStep(float dt)
    {
        UpdateWalking(dt);
        m_body.Step(dt);
    }

    internal static Character Create(SpawnSystem.SpawnData data)
    {
        GameObject body = new GameObject(data.m_name);
        body.AddComponent<ZNetView>();
        Character character = body.AddComponent<Character>();
        body.AddComponent<CharacterDrop>().m_drops = data.m_drops;
        return character;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public bool m_sleeping;
    public float m_wakeTime;
    private SEMan m_seman;

    public override bool IsPlayer() => true;
    public bool IsSleeping() => m_sleeping;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));

    private void Update()
    {
        if (m_sleeping && Time.time >= m_wakeTime)
        {
            m_sleeping = false;
            Console.WriteLine("[world] " + name + " wakes up.");
        }
        PhysicsStep(0.02f);
    }

    /// <summary>Drops from that height: physics steps until landing, then the fall damage.</summary>
    public string Fall(float height)
    {
        m_body.position = new Vector3(0f, height, 0f);
        float air = 0f;
        do
        {
            PhysicsStep(0.02f);
            air += 0.02f;
        } while (!IsOnGround());

        float baseDamage = Math.Clamp((height - 4f) / 16f, 0f, 1f) * 100f;
        float damage = baseDamage;
        GetSEMan().ModifyFallDamage(baseDamage, ref damage);
        return name + " fell " + height + " m: " + air.ToString("0.00") + " s in the air, " + damage.ToString("0") + " damage.";
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public string m_tooltip;
    public Sprite m_icon;
}

public class SEMan
{
    private readonly Character m_character;
    internal readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.name.GetStableHashCode() == nameHash);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        if (HaveStatusEffect(statusEffect.name.GetStableHashCode()))
            return null;
        m_statusEffects.Add(statusEffect);
        Console.WriteLine("[hud] icon shown: " + statusEffect.m_name);
        return statusEffect;
    }

    public void RemoveStatusEffect(int nameHash, bool quiet)
    {
        foreach (StatusEffect se in m_statusEffects.FindAll(se => se.name.GetStableHashCode() == nameHash))
        {
            m_statusEffects.Remove(se);
            Console.WriteLine("[hud] icon removed: " + se.m_name);
        }
    }

    /// <summary>The character's status effects would lower the damage; none of this world's does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    /// <summary>The weather's own fog.</summary>
    public float m_fogDensity = 0.01f;
    private int m_day = 1;

    private void Awake() => instance = this;

    private void Update() => SetEnv();

    public int GetDay() => m_day;

    /// <summary>The world moves to that day's morning.</summary>
    internal void SetDay(int day)
    {
        m_day = day;
        OnMorning();
        if (ZNet.instance && ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                ZNet.instance.SendDay(peer, day);
    }

    /// <summary>Dawn: the day's number on the screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMorning()
    {
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Day " + m_day);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv() => RenderSettings.fogDensity = m_fogDensity;
}

public class SpawnSystem
{
    public class SpawnData
    {
        public string m_name;
        public List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) => Character.Create(critter);
}

public class CreatureSpawner
{
    public SpawnSystem.SpawnData m_creature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character Spawn() => Character.Create(m_creature);
}

public class SpawnArea
{
    public SpawnSystem.SpawnData m_creature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character SpawnOne() => Character.Create(m_creature);
}

public class CharacterDrop : MonoBehaviour
{
    private Character m_character;
    public List<KeyValuePair<GameObject, int>> m_drops = new List<KeyValuePair<GameObject, int>>();

    private void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => new List<KeyValuePair<GameObject, int>>(m_drops);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Console.WriteLine("[center] " + text);
}

public class Terminal : MonoBehaviour
{
    public void AddString(string text) => Console.WriteLine((this is Chat ? "[chat] " : "[console] ") + text);

    private static readonly List<Character> creatures = new List<Character>();

    /// <summary>A line typed in the console: one of the world's own, else a command registered through CommandManager.</summary>
    public void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || RunWorldCommand(words))
            return;
        ConsoleCommand command = CommandManager.Instance.commands.Find(c => c.Name == words[0]);
        if (command == null)
            AddString("Unknown command: " + words[0]);
        else
            command.Run(words.Skip(1).ToArray(), this);
    }

    /// <summary>The world's own lines, each doing the game's part; false for any other line.</summary>
    private bool RunWorldCommand(string[] words)
    {
        Player player = Player.m_localPlayer;
        switch (words[0])
        {
            case "sleep":
                if (!ZNet.instance || !ZNet.instance.IsServer())
                {
                    AddString("Only the world's server sleeps through the night.");
                    return true;
                }
                if (player)
                {
                    player.m_sleeping = true;
                    player.m_wakeTime = Time.time + 2f;
                    AddString(player.name + " goes to bed.");
                }
                EnvMan.instance.SetDay(EnvMan.instance.GetDay() + 1);
                return true;
            case "spawn":
                SpawnSystem.SpawnData data = new SpawnSystem.SpawnData { m_name = words.Length > 2 ? words[2] : null };
                foreach (string[] item in words.Skip(3).Select(w => w.Split(':')))
                    data.m_drops.Add(new KeyValuePair<GameObject, int>(new GameObject(item[0]), item.Length > 1 && int.TryParse(item[1], out int count) ? count : 1));
                Character creature = data.m_name == null ? null : words[1] switch
                {
                    "wild" => new SpawnSystem().Spawn(data, Vector3.zero, false),
                    "raid" => new SpawnSystem().Spawn(data, Vector3.zero, true),
                    "camp" => new CreatureSpawner { m_creature = data }.Spawn(),
                    "nest" => new SpawnArea { m_creature = data }.SpawnOne(),
                    _ => null
                };
                if (creature)
                    creatures.Add(creature);
                AddString(creature ? creature.name + " spawns at level " + creature.GetLevel() + "." : "Usage: spawn wild|raid|camp|nest NAME [ITEM:COUNT]...");
                return true;
            case "kill":
                Character victim = creatures.FindLast(c => c && c.name == words.ElementAtOrDefault(1));
                if (!victim)
                {
                    AddString("No creature here by that name.");
                    return true;
                }
                foreach (KeyValuePair<GameObject, int> drop in victim.GetComponent<CharacterDrop>().GenerateDropList())
                    AddString(victim.name + " drops " + drop.Value + " " + drop.Key.name + ".");
                Destroy(victim.gameObject);
                return true;
            case "fall":
                if (player && words.Length > 1 && float.TryParse(words[1], out float height))
                    AddString(player.Fall(height));
                else
                    AddString("Usage: fall METRES (the local player drops from that height)");
                return true;
            case "info":
                AddString("Day " + EnvMan.instance.GetDay() + ", fog density " + RenderSettings.fogDensity.ToString("0.####")
                    + ", food rate " + Game.m_foodRate);
                if (player)
                    foreach (StatusEffect se in player.GetSEMan().m_statusEffects)
                        AddString("HUD: " + se.m_name + ": " + se.m_tooltip);
                return true;
        }
        return false;
    }
}

public class Chat : Terminal
{
    public static Chat instance;
    public float m_hideTimer = 10f;

    private void Awake() => instance = this;
}
