// Stand-in for the game's network (ZNet, ZNetPeer, ZPackage), which no registry serves: not the game's. A
// package is a stream of written values read back in the same order. The world belongs to a server that
// players join over TCP on 127.0.0.1 at a port of their choosing; each message is its length, then a package
// whose first byte says what it carries. What arrives is handled on the main thread, at the next frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream stream = new MemoryStream();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public void Write(byte value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public bool ReadBool() => reader.ReadBoolean();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());

    public byte[] GetArray() => stream.ToArray();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    internal Stream m_stream;

    /// <summary>Sends one message over the link: its length, then its bytes.</summary>
    internal void Send(ZPackage message)
    {
        byte[] data = message.GetArray();
        try
        {
            BinaryWriter writer = new BinaryWriter(m_stream);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            // A closed link: the reading side drops the peer.
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>What a message between machines carries, in its first byte.</summary>
    internal const byte Hello = 0, Admin = 1, Rpc = 2, Day = 3;

    private bool m_isServer;
    private long m_worldUid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private TcpListener m_listener;
    private long m_nextUid = 1;
    private readonly ConcurrentQueue<KeyValuePair<ZNetPeer, ZPackage>> m_inbox = new ConcurrentQueue<KeyValuePair<ZNetPeer, ZPackage>>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public long GetWorldUID() => m_worldUid;

    /// <summary>This machine holds the world named so, with these players as its admins, open to players who join at that port.</summary>
    public void StartServer(string world, IEnumerable<string> admins, int port)
    {
        m_isServer = true;
        m_worldUid = world.GetStableHashCode();
        m_adminList.UnionWith(admins);
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                    Listen(new ZNetPeer { m_stream = m_listener.AcceptTcpClient().GetStream() });
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The world is closed.
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>This machine's player joins the world of the server at that port.</summary>
    public void Connect(int port, string playerName)
    {
        ZNetPeer server = new ZNetPeer { m_playerName = "server", m_stream = new TcpClient(IPAddress.Loopback.ToString(), port).GetStream() };
        m_peers.Add(server);
        Listen(server);
        ZPackage hello = new ZPackage();
        hello.Write(Hello);
        hello.Write(playerName);
        server.Send(hello);
    }

    /// <summary>Reads the peer's messages as they come; a closed link is queued as a null message.</summary>
    private void Listen(ZNetPeer peer) => new Thread(() =>
    {
        BinaryReader reader = new BinaryReader(peer.m_stream);
        try
        {
            while (true)
                m_inbox.Enqueue(new KeyValuePair<ZNetPeer, ZPackage>(peer, new ZPackage(reader.ReadBytes(reader.ReadInt32()))));
        }
        catch (Exception)
        {
            m_inbox.Enqueue(new KeyValuePair<ZNetPeer, ZPackage>(peer, null));
        }
    }) { IsBackground = true }.Start();

    private void Update()
    {
        while (this && m_inbox.TryDequeue(out KeyValuePair<ZNetPeer, ZPackage> item))
        {
            ZNetPeer peer = item.Key;
            ZPackage message = item.Value;
            if (message == null)
            {
                Disconnected(peer);
                continue;
            }
            switch (message.ReadByte())
            {
                case Hello when m_isServer:
                    peer.m_uid = m_nextUid++;
                    peer.m_playerName = message.ReadString();
                    m_peers.Add(peer);
                    Console.WriteLine("[world] " + peer.m_playerName + " joins the world.");
                    ZPackage admin = new ZPackage();
                    admin.Write(Admin);
                    admin.Write(m_adminList.Contains(peer.m_playerName));
                    peer.Send(admin);
                    SendDay(peer, EnvMan.instance.GetDay());
                    SynchronizationManager.Instance.SendInitial(peer.m_uid);
                    break;
                case Admin:
                    SynchronizationManager.Instance.PlayerIsAdmin = message.ReadBool();
                    break;
                case Rpc:
                    string rpc = message.ReadString();
                    ZPackage package = new ZPackage(message.ReadByteArray());
                    NetworkManager.Instance.rpcs.Find(r => r.Name == rpc)?.Receive(peer.m_uid, package);
                    break;
                case Day:
                    int day = message.ReadInt();
                    if (day != EnvMan.instance.GetDay())
                        EnvMan.instance.SetDay(day);
                    break;
            }
        }
    }

    private void Disconnected(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        if (m_isServer)
        {
            Console.WriteLine("[world] " + peer.m_playerName + " leaves the world.");
            return;
        }
        Console.WriteLine("[world] The server is gone: leaving the world.");
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers)
            peer.m_stream.Close();
    }

    internal bool IsAdminPeer(long uid) => m_peers.Exists(p => p.m_uid == uid && m_adminList.Contains(p.m_playerName));

    /// <summary>The server's day, for a player's world to follow.</summary>
    internal void SendDay(ZNetPeer peer, int day)
    {
        ZPackage message = new ZPackage();
        message.Write(Day);
        message.Write(day);
        peer.Send(message);
    }

    internal void SendRPC(ZNetPeer peer, string rpc, ZPackage package)
    {
        ZPackage message = new ZPackage();
        message.Write(Rpc);
        message.Write(rpc);
        message.Write(package.GetArray());
        peer.Send(message);
    }
}
