// Stand-in for Jötunn, the modding library, which no registry serves: not the real Jötunn. It holds only what
// the mod calls: binding settings, console commands kept for the game's console, RPCs carried by the game's
// network stand-in (ZNet), the packages sent to a player who joins, and whether this machine has a screen.
// Settings marked synced are not sent from the server to the players here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
            => config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }

    public static class ZNetExtension
    {
        /// <summary>True if the peer with this id is one of the server's admins.</summary>
        public static bool IsAdmin(this ZNet znet, long sender) => znet.IsAdminPeer(sender);
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual List<string> CommandOptionList() => new List<string>();
        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomRPC
    {
        public string Name { get; }
        private readonly Func<long, ZPackage, IEnumerator> onServer;
        private readonly Func<long, ZPackage, IEnumerator> onClient;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> onServer, Func<long, ZPackage, IEnumerator> onClient)
        {
            Name = name;
            this.onServer = onServer;
            this.onClient = onClient;
        }

        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            foreach (ZNetPeer peer in peers)
                ZNet.instance.SendRPC(peer, Name, package);
        }

        public void SendPackage(long target, ZPackage package)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == target);
            if (peer != null)
                ZNet.instance.SendRPC(peer, Name, package);
        }

        /// <summary>A package arrived: the server's handler on the server, the player's elsewhere, run to its end.</summary>
        internal void Receive(long sender, ZPackage package)
        {
            IEnumerator run = (ZNet.instance.IsServer() ? onServer : onClient)(sender, package);
            while (run != null && run.MoveNext())
            {
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        internal readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand command) => commands.Add(command);
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        internal readonly List<CustomRPC> rpcs = new List<CustomRPC>();

        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            CustomRPC rpc = new CustomRPC(name, serverReceive, clientReceive);
            rpcs.Add(rpc);
            return rpc;
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        private readonly List<KeyValuePair<CustomRPC, Func<ZPackage>>> initial = new List<KeyValuePair<CustomRPC, Func<ZPackage>>>();

        /// <summary>On a player's machine: whether the server counts this player among its admins.</summary>
        public bool PlayerIsAdmin { get; internal set; }

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZPackage> package)
            => initial.Add(new KeyValuePair<CustomRPC, Func<ZPackage>>(rpc, package));

        /// <summary>A player has joined the server: each registered package is sent to it; a null one is not.</summary>
        internal void SendInitial(long peer)
        {
            foreach (KeyValuePair<CustomRPC, Func<ZPackage>> sync in initial)
            {
                ZPackage package = sync.Value();
                if (package != null)
                    sync.Key.SendPackage(peer, package);
            }
        }
    }

    public class GUIManager
    {
        public static bool IsHeadless() => global::Utils.GetMainCamera() == null;
    }
}
