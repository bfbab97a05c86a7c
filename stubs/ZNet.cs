// Stand-in for the game's network (ZNet, ZNetPeer, ZPackage), which no registry serves: not the game's. A
// package is a stream of written values read back in the same order; the world belongs to a server, and the
// players linked to it are its peers.
using System.Collections.Generic;
using System.IO;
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
        lock (this)
        {
            try
            {
                BinaryWriter writer = new BinaryWriter(m_stream);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }
            catch (IOException)
            {
                // A closed link: the reading side drops the peer.
            }
        }
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>What a message between machines carries, in its first byte.</summary>
    internal const byte Rpc = 2;

    private bool m_isServer;
    private long m_worldUid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public long GetWorldUID() => m_worldUid;

    /// <summary>This machine holds the world named so, with these players as its admins.</summary>
    public void StartServer(string world, IEnumerable<string> admins)
    {
        m_isServer = true;
        m_worldUid = world.GetStableHashCode();
        m_adminList.UnionWith(admins);
    }

    internal bool IsAdminPeer(long uid) => m_peers.Exists(p => p.m_uid == uid && m_adminList.Contains(p.m_playerName));

    internal void SendRPC(ZNetPeer peer, string rpc, ZPackage package)
    {
        ZPackage message = new ZPackage();
        message.Write(Rpc);
        message.Write(rpc);
        message.Write(package.GetArray());
        peer.Send(message);
    }
}
