/*
 * Stand-in for the game's network: packages of ints, strings and bools, a pair of linked RPC ends
 * that deliver a call to the handler registered on the other side, peers and the ZNet of a server
 * or a client. The server answers a client's connection with its peer info, which names the world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

/// <summary>One end of a connection; Invoke runs the handler the other end registered under that name.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public ZRpc m_remote;

    public static void Link(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) where T : ZPackage =>
        m_functions[name] = (rpc, pkg) => handler(rpc, (T)pkg);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null || !m_remote.m_functions.TryGetValue(method, out var handler)) return;
        var pkg = parameters.Length > 0 && parameters[0] is ZPackage p ? new ZPackage(p.GetArray()) : new ZPackage();
        handler(m_remote, pkg);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZNetPeer(ZRpc rpc) { m_rpc = rpc; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private World m_world;
    private bool m_isServer;

    public static World World => instance?.m_world;

    /// <summary>A server that plays the given world, or a client (world null) waiting for the server's.</summary>
    public void Setup(bool server, World world)
    {
        instance = this;
        m_isServer = server;
        m_world = world;
    }

    public bool IsServer() => m_isServer;

    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    public void SendPeerInfo(ZRpc rpc, string password = "")
    {
        rpc.Invoke("PeerInfo", PeerInfo(password));
    }

    /// <summary>A server's peer info names its world; a client's carries only the password.</summary>
    public ZPackage PeerInfo(string password = "")
    {
        var pkg = new ZPackage();
        pkg.Write(m_isServer ? m_world.m_name : "");
        pkg.Write(m_isServer ? m_world.m_seedName : "");
        pkg.Write(m_isServer ? m_world.m_seed : 0);
        pkg.Write(password ?? "");
        return pkg;
    }

    /// <summary>A client learns the server's world from its peer info.</summary>
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        string name = pkg.ReadString(), seedName = pkg.ReadString();
        int seed = pkg.ReadInt();
        if (!m_isServer) m_world = new World(name, seedName) { m_seed = seed };
    }
}
