// Stand-in for the game's network: ZNet's peers over TCP on the loopback address (127.0.0.1 only), the
// routed RPC (handlers by name, one string argument, to one peer or everybody) and network views whose
// data names the owning peer. `--host PORT` opens this world to joiners, `--join PORT` joins one as a
// client; the host keeps a character for each joined player, owned by that player's peer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

public partial class ZNetPeer { public string m_playerName; public Player m_character; internal TcpClient m_socket; internal StreamReader m_in; internal StreamWriter m_out; }

public partial class ZNet {
  /// <summary>"host PORT NAME" or "join PORT NAME", taken by the next world's ZNet; port 0 hosts on a free port.</summary>
  public static string s_link;
  /// <summary>Held while a command runs. A server's incoming messages run in its frames or, between commands, at once.</summary>
  public static readonly object Sync = new();
  readonly long uid = System.Random.Shared.NextInt64(1, long.MaxValue);
  readonly ConcurrentQueue<Action> inbox = new();
  bool client; TcpListener listener;
  public int m_port;
  public bool IsServer() => !client;
  public long GetUID() => uid;
  public Player GetPlayerCharacter(string name) => m_peers.FirstOrDefault(p => p.m_playerName == name)?.m_character;

  protected override void Awake() {
    base.Awake(); ZRoutedRpc.instance = new ZRoutedRpc(this);
    var link = s_link?.Split(' ', 3); s_link = null;
    if (link == null) return;
    m_port = int.Parse(link[1]);
    if (link[0] == "host") {
      listener = new TcpListener(IPAddress.Loopback, m_port); listener.Start(); m_port = ((IPEndPoint)listener.LocalEndpoint).Port; m_openServer = true;
      new Thread(Accept) { IsBackground = true }.Start();
      Game.Say("Hosting on 127.0.0.1:" + m_port);
    } else {
      client = true; var server = Peer(new TcpClient(IPAddress.Loopback.ToString(), m_port));
      Write(server, uid + " " + link[2]); server.m_uid = long.Parse(server.m_in.ReadLine() ?? throw new IOException("The server closed"));
      m_peers.Add(server); new Thread(() => Read(server)) { IsBackground = true }.Start();
      Game.Say("Joined 127.0.0.1:" + m_port);
    }
  }
  protected override void OnDestroy() {
    base.OnDestroy(); if (ZRoutedRpc.instance?.net == this) ZRoutedRpc.instance = null;
    listener?.Stop(); foreach (var p in m_peers) p.m_socket.Close();
  }
  /// <summary>A linked start gives the other start a moment each frame, so answers come within simulated seconds.</summary>
  void Update() { if (m_peers.Count > 0) Thread.Sleep(1); Pump(); }

  static ZNetPeer Peer(TcpClient tcp) { tcp.NoDelay = true; return new ZNetPeer { m_socket = tcp, m_in = new StreamReader(tcp.GetStream()), m_out = new StreamWriter(tcp.GetStream()) }; }
  static void Write(ZNetPeer p, string line) { try { p.m_out.WriteLine(line); p.m_out.Flush(); } catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { } }
  /// <summary>A joiner says "UID NAME" and hears the server's UID back.</summary>
  void Accept() {
    try {
      while (true) {
        var peer = Peer(listener.AcceptTcpClient()); var hello = peer.m_in.ReadLine()?.Split(' ', 2);
        if (hello == null || hello.Length < 2) { peer.m_socket.Close(); continue; }
        peer.m_uid = long.Parse(hello[0]); peer.m_playerName = hello[1]; Write(peer, uid.ToString());
        Post(() => Joined(peer)); new Thread(() => Read(peer)) { IsBackground = true }.Start();
      }
    } catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or InvalidOperationException) { }
  }
  void Read(ZNetPeer peer) {
    try { for (string line; (line = peer.m_in.ReadLine()) != null;) { string got = line; Post(() => Receive(got)); } }
    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    Post(() => Left(peer));
  }
  void Post(Action a) { inbox.Enqueue(a); if (!client) lock (Sync) if (instance == this) Pump(); }
  void Pump() { while (inbox.TryDequeue(out var a)) try { a(); } catch (Exception e) { Console.Error.WriteLine("Exception in the network: " + e); } }
  void Joined(ZNetPeer peer) {
    var body = new GameObject("Player(Clone)"); peer.m_character = body.AddComponent<Player>(); body.AddComponent<ZNetView>().GetZDO().SetOwner(peer.m_uid);
    m_peers.Add(peer); Game.Say(peer.m_playerName + " joined");
  }
  void Left(ZNetPeer peer) {
    if (!m_peers.Remove(peer)) return;
    if (peer.m_character != null) Destroy(peer.m_character.gameObject);
    Game.Say(client ? "Lost the server" : peer.m_playerName + " left");
  }
  /// <summary>A line is "SENDER TARGET NAME ARGUMENT", the argument as a JSON string.</summary>
  void Receive(string line) {
    var f = line.Split(' ', 4); long sender = long.Parse(f[0]), target = long.Parse(f[1]); string arg = JsonConvert.DeserializeObject<string>(f[3]);
    if (client) ZRoutedRpc.instance?.Handle(sender, f[2], arg); else Route(sender, target, f[2], arg);
  }
  /// <summary>Runs here when addressed here or to everybody; a client sends the rest to the server, which passes it on.</summary>
  internal void Route(long sender, long target, string name, string arg) {
    bool all = target == ZRoutedRpc.Everybody;
    if (all || target == uid) ZRoutedRpc.instance?.Handle(sender, name, arg);
    if (target == uid) return;
    string line = sender + " " + target + " " + name + " " + JsonConvert.SerializeObject(arg);
    foreach (var p in m_peers.ToArray()) if (client || p.m_uid != sender && (all || p.m_uid == target)) Write(p, line);
  }
}

/// <summary>The game's routed RPC: a handler per name; a call reaches one peer, or everybody (this one too).</summary>
public class ZRoutedRpc {
  public const long Everybody = 0;
  public static ZRoutedRpc instance;
  internal readonly ZNet net;
  readonly Dictionary<string, Action<long, string>> handlers = new();
  public ZRoutedRpc(ZNet net) { this.net = net; }
  public void Register(string name, Action<long, string> f) => handlers[name] = f;
  public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => net.Route(net.GetUID(), targetPeerID, methodName, (string)parameters[0]);
  internal void Handle(long sender, string name, string arg) { if (handlers.TryGetValue(name, out var f)) f(sender, arg); }
}

/// <summary>An object's network data; its owner is the peer that simulates it.</summary>
public class ZDO { long owner; public long GetOwner() => owner; public void SetOwner(long uid) => owner = uid; }
/// <summary>Ties an object to its network data: what a start spawns is owned by that start.</summary>
public class ZNetView : MonoBehaviour {
  readonly ZDO zdo = new();
  void Awake() => zdo.SetOwner(ZNet.instance == null ? 0 : ZNet.instance.GetUID());
  public ZDO GetZDO() => zdo;
}
