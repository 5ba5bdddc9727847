// Stand-in for the Unity engine (UnityEngine), which is not on these machines: its legacy networking
// over real TCP sockets (player 0 is the server, clients 1, 2, ... in joining order; clients talk
// through the server), the master server as a host list in a file, and PlayerPrefs in a file.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	public enum RPCMode { Server, Others, OthersBuffered, All, AllBuffered }
	public enum NetworkPeerType { Disconnected, Server, Client, Connecting }
	public enum NetworkConnectionError { NoError, CreateSocketOrThreadFailure, ConnectionFailed }
	public enum NetworkDisconnection { LostConnection, Disconnected }

	public struct NetworkPlayer
	{
		internal int index;
		public NetworkPlayer(int index) { this.index = index; }
		public static bool operator ==(NetworkPlayer a, NetworkPlayer b) { return a.index == b.index; }
		public static bool operator !=(NetworkPlayer a, NetworkPlayer b) { return a.index != b.index; }
		public override bool Equals(object o) { return o is NetworkPlayer p && p.index == index; }
		public override int GetHashCode() { return index; }
		public override string ToString() { return index.ToString(); }
	}

	public struct NetworkViewID
	{
		internal int id;
	}

	public struct NetworkMessageInfo
	{
		public double timestamp;
	}

	public class BitStream
	{
		readonly BinaryWriter writer;
		readonly BinaryReader reader;
		internal BitStream(BinaryWriter writer, BinaryReader reader) { this.writer = writer; this.reader = reader; }

		public bool isWriting { get { return writer != null; } }

		public void Serialize(ref int value)
		{
			if (writer != null) writer.Write(value);
			else value = reader.ReadInt32();
		}

		public void Serialize(ref Vector3 value)
		{
			for (int i = 0; i < 3; i++)
				if (writer != null) writer.Write(value[i]);
				else value[i] = reader.ReadSingle();
		}

		public void Serialize(ref Quaternion value)
		{
			var v = new Vector3(value.x, value.y, value.z);
			Serialize(ref v);
			float w = value.w;
			if (writer != null) writer.Write(w);
			else w = reader.ReadSingle();
			value = new Quaternion(v.x, v.y, v.z, w);
		}
	}

	public class NetworkView : Component
	{
		public Component observed;
		internal int id;

		public NetworkViewID viewID { get { return new NetworkViewID { id = id }; } }

		public void RPC(string name, RPCMode mode, params object[] args)
		{
			Engine.Current.net.Rpc(this, name, (int)mode, -1, args);
		}

		public void RPC(string name, NetworkPlayer target, params object[] args)
		{
			Engine.Current.net.Rpc(this, name, ToPlayer, target.index, args);
		}

		internal const int ToPlayer = 5;
	}

	public static class Network
	{
		static Net net { get { return Engine.Current.net; } }

		public static bool useNat;
		public static bool isServer { get { return net.peerType == NetworkPeerType.Server; } }
		public static bool isClient { get { return net.peerType == NetworkPeerType.Client; } }
		public static NetworkPeerType peerType { get { return net.peerType; } }
		public static NetworkPlayer player { get { return new NetworkPlayer(net.me); } }
		public static double time { get { return Engine.Current.time + net.timeOffset; } }
		public static NetworkPlayer[] connections { get { return net.peers.Select(p => new NetworkPlayer(p.id)).ToArray(); } }

		public static NetworkConnectionError InitializeServer(int connections, int listenPort) { return net.Listen(connections, listenPort); }
		public static NetworkConnectionError Connect(string IP, int remotePort) { return net.Connect(IP, remotePort); }
		/// <summary>
		/// The timeout is ignored in this stub, and the sockets close at once, while Unity uses it
		/// as the time to wait for the disconnect.
		/// </summary>
		public static void Disconnect(int timeout) { net.Disconnect(); }
		public static void RemoveRPCs(NetworkPlayer player) { net.buffer.RemoveAll(b => b.sender == player.index); }
		public static int GetAveragePing(NetworkPlayer player) { return net.peers.FirstOrDefault(p => p.id == player.index)?.ping ?? -1; }

		public static Object Instantiate(Object prefab, Vector3 position, Quaternion rotation, int group)
		{
			// The group argument is dropped here, while Unity uses it to group the instantiate
			// message.
			return net.Instantiate(prefab, position, rotation);
		}

		public static void Destroy(NetworkViewID viewID) { net.Destroy(viewID.id); }

		/// <summary>Whether this machine has an address outside the private and loopback ranges.</summary>
		public static bool HavePublicAddress()
		{
			return NetworkInterface.GetAllNetworkInterfaces().SelectMany(i => i.GetIPProperties().UnicastAddresses)
				.Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
				.Select(a => a.GetAddressBytes())
				.Any(b => !(b[0] == 10 || b[0] == 172 && b[1] >= 16 && b[1] < 32 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254));
		}
	}

	internal class Peer
	{
		public int id, ping = -1;
		public TcpClient tcp;
		public NetworkStream stream;

		public void Send(byte[] message)
		{
			try
			{
				var length = BitConverter.GetBytes(message.Length);
				stream.Write(length, 0, 4);
				stream.Write(message, 0, message.Length);
			}
			catch (Exception) { }
		}
	}

	/// <summary>One player's side of the network. Messages are read on threads and handled in the frame.</summary>
	internal class Net
	{
		const byte Welcome = 1, Call = 2, Make = 3, Remove = 4, State = 5, Ping = 6, Pong = 7;

		readonly Engine engine;
		public NetworkPeerType peerType;
		public int me = -1;
		public double timeOffset;
		public readonly List<Peer> peers = new List<Peer>();
		public readonly List<(int sender, byte[] message)> buffer = new List<(int, byte[])>();
		readonly Dictionary<int, NetworkView> views = new Dictionary<int, NetworkView>();
		readonly ConcurrentQueue<(Peer peer, byte[] message)> inbox = new ConcurrentQueue<(Peer, byte[])>();
		readonly Stopwatch clock = Stopwatch.StartNew();
		TcpListener listener;
		Task<TcpClient> connecting;
		int maxConnections, port, nextPlayer = 1, nextView = 1000;
		float nextState, nextPing;
		(string type, string name, string comment)? registered;

		public Net(Engine engine) { this.engine = engine; }

		public NetworkConnectionError Listen(int connections, int listenPort)
		{
			try
			{
				listener = new TcpListener(IPAddress.Any, listenPort);
				listener.Start();
			}
			catch (SocketException e)
			{
				listener = null;
				Debug.LogError("Failed to initialize network interface. " + e.Message);
				return NetworkConnectionError.CreateSocketOrThreadFailure;
			}
			maxConnections = connections;
			port = listenPort;
			peerType = NetworkPeerType.Server;
			me = 0;
			timeOffset = 0;
			return NetworkConnectionError.NoError;
		}

		public NetworkConnectionError Connect(string ip, int remotePort)
		{
			peerType = NetworkPeerType.Connecting;
			connecting = Task.Factory.StartNew(() =>
			{
				var tcp = new TcpClient();
				tcp.Connect(ip, remotePort);
				return tcp;
			}, TaskCreationOptions.LongRunning);
			return NetworkConnectionError.NoError;
		}

		public void Disconnect()
		{
			if (peerType == NetworkPeerType.Disconnected) return;
			foreach (var p in peers) p.tcp.Close();
			peers.Clear();
			listener?.Stop();
			listener = null;
			connecting = null;
			buffer.Clear();
			Unregister();
			peerType = NetworkPeerType.Disconnected;
			me = -1;
			engine.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.Disconnected);
		}

		Peer Open(TcpClient tcp, int id)
		{
			var peer = new Peer { id = id, tcp = tcp, stream = tcp.GetStream() };
			peers.Add(peer);
			new Thread(() =>
			{
				try
				{
					var reader = new BinaryReader(peer.stream);
					while (true) inbox.Enqueue((peer, reader.ReadBytes(reader.ReadInt32())));
				}
				catch (Exception) { }
				inbox.Enqueue((peer, null));
			}) { IsBackground = true }.Start();
			return peer;
		}

		public void Receive()
		{
			if (connecting != null && connecting.IsCompleted)
			{
				if (connecting.IsFaulted)
				{
					peerType = NetworkPeerType.Disconnected;
					engine.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
				}
				else Open(connecting.Result, 0);
				connecting = null;
			}
			while (listener != null && listener.Pending())
			{
				var tcp = listener.AcceptTcpClient();
				if (peers.Count >= maxConnections) { tcp.Close(); continue; }
				var peer = Open(tcp, nextPlayer++);
				peer.Send(Message(Welcome, w => { w.Write(peer.id); w.Write(Network.time); }));
				foreach (var b in buffer) peer.Send(b.message);
				Register();
				engine.Broadcast("OnPlayerConnected", new NetworkPlayer(peer.id));
			}
			if (peerType == NetworkPeerType.Server && engine.time >= nextPing)
			{
				nextPing = engine.time + 1;
				foreach (var p in peers) p.Send(Message(Ping, w => w.Write(clock.ElapsedTicks)));
			}
			while (inbox.TryDequeue(out var item))
			{
				if (!peers.Contains(item.peer)) continue;
				try
				{
					if (item.message == null) Lost(item.peer);
					else Handle(item.peer, item.message);
				}
				catch (Exception e) { Debug.LogError(e.GetType().Name + " in a network message: " + e.Message); }
			}
		}

		void Lost(Peer peer)
		{
			peers.Remove(peer);
			if (peerType == NetworkPeerType.Server)
			{
				Register();
				engine.Broadcast("OnPlayerDisconnected", new NetworkPlayer(peer.id));
				return;
			}
			peerType = NetworkPeerType.Disconnected;
			me = -1;
			engine.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.LostConnection);
		}

		void Handle(Peer from, byte[] message)
		{
			var r = new BinaryReader(new MemoryStream(message));
			switch (r.ReadByte())
			{
				case Welcome:
					me = r.ReadInt32();
					timeOffset = r.ReadDouble() - engine.time;
					peerType = NetworkPeerType.Client;
					engine.Broadcast("OnConnectedToServer");
					break;
				case Call:
					int view = r.ReadInt32(), mode = r.ReadByte(), target = r.ReadInt32();
					string name = r.ReadString();
					var args = new object[r.ReadByte()];
					for (int i = 0; i < args.Length; i++) args[i] = ReadArg(r);
					if (peerType == NetworkPeerType.Client || mode == (int)RPCMode.Server || mode == NetworkView.ToPlayer && target == 0)
						Execute(view, name, args);
					else if (mode == NetworkView.ToPlayer)
						peers.FirstOrDefault(p => p.id == target)?.Send(message);
					else
					{
						Execute(view, name, args);
						foreach (var p in peers.Where(p => p != from)) p.Send(message);
						if (mode == (int)RPCMode.OthersBuffered || mode == (int)RPCMode.AllBuffered) buffer.Add((from.id, message));
					}
					break;
				case Make:
					string prefab = r.ReadString();
					var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
					var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
					int first = r.ReadInt32();
					engine.Clone(engine.Prefabs[prefab], position, rotation, made => Name(made, first));
					break;
				case Remove:
					if (views.TryGetValue(r.ReadInt32(), out var gone)) Object.Destroy(gone.gameObject);
					break;
				case State:
					int id = r.ReadInt32();
					var info = new NetworkMessageInfo { timestamp = r.ReadDouble() };
					if (views.TryGetValue(id, out var synced) && synced.observed != null)
						engine.CallWith(synced.observed, Serializer(synced.observed), new object[] { new BitStream(null, r), info });
					break;
				case Ping:
					from.Send(Message(Pong, w => w.Write(r.ReadInt64())));
					break;
				case Pong:
					int ms = (int)((clock.ElapsedTicks - r.ReadInt64()) * 1000 / Stopwatch.Frequency);
					from.ping = from.ping < 0 ? ms : (from.ping * 3 + ms) / 4;
					break;
			}
		}

		public void Rpc(NetworkView view, string name, int mode, int target, object[] args)
		{
			if (peerType != NetworkPeerType.Server && peerType != NetworkPeerType.Client)
			{
				Debug.LogError("Can't send RPC function since no connection was started.");
				return;
			}
			var message = Message(Call, w =>
			{
				w.Write(view.id);
				w.Write((byte)mode);
				w.Write(target);
				w.Write(name);
				w.Write((byte)args.Length);
				foreach (var a in args) WriteArg(w, a);
			});
			bool here = mode == (int)RPCMode.All || mode == (int)RPCMode.AllBuffered || mode == NetworkView.ToPlayer && target == me
				|| mode == (int)RPCMode.Server && peerType == NetworkPeerType.Server;
			if (here) Execute(view.id, name, (object[])args.Clone());
			if (peerType == NetworkPeerType.Client)
			{
				if (!here || mode != NetworkView.ToPlayer) peers.FirstOrDefault()?.Send(message);
			}
			else if (mode == NetworkView.ToPlayer)
				peers.FirstOrDefault(p => p.id == target)?.Send(message);
			else if (mode != (int)RPCMode.Server)
			{
				foreach (var p in peers) p.Send(message);
				if (mode == (int)RPCMode.OthersBuffered || mode == (int)RPCMode.AllBuffered) buffer.Add((0, message));
			}
		}

		void Execute(int viewId, string name, object[] args)
		{
			if (!views.TryGetValue(viewId, out var view))
			{
				Debug.LogError("Could not find target object with view ID " + viewId + " for RPC " + name);
				return;
			}
			bool found = false;
			foreach (var c in view.gameObject.components.ToArray())
				foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.Where(m => m.Name == name && m.IsDefined(typeof(RPC), true) && m.GetParameters().Length == args.Length))
				{
					found = true;
					engine.CallWith(c, m, (object[])args.Clone());
				}
			if (!found) Debug.LogError("RPC call failed because the function '" + name + "' does not exist in any script attached to " + view.name);
		}

		public Object Instantiate(Object prefab, Vector3 position, Quaternion rotation)
		{
			var source = prefab as GameObject ?? ((Component)prefab).gameObject;
			return engine.Clone(prefab, position, rotation, made =>
			{
				int first = nextView;
				nextView += Name(made, first);
				var message = Message(Make, w =>
				{
					w.Write(source.name);
					for (int i = 0; i < 3; i++) w.Write(position[i]);
					w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
					w.Write(first);
				});
				foreach (var p in peers) p.Send(message);
				buffer.Add((0, message));
			});
		}

		public void Destroy(int viewId)
		{
			if (views.TryGetValue(viewId, out var view)) Object.Destroy(view.gameObject);
			var message = Message(Remove, w => w.Write(viewId));
			foreach (var p in peers) p.Send(message);
			buffer.Add((0, message));
		}

		/// <summary>Gives a new object's views consecutive ids; returns how many.</summary>
		int Name(List<Component> made, int first)
		{
			var list = made.OfType<NetworkView>().ToList();
			for (int i = 0; i < list.Count; i++) views[list[i].id = first + i] = list[i];
			return list.Count;
		}

		/// <summary>A level's views are numbered by level and order, the same on every player.</summary>
		public void NameSceneViews(IEnumerable<NetworkView> made, int level) { Name(made.ToList<Component>(), level * 100 + 1); }

		public void Forget(GameObject go)
		{
			foreach (var v in go.components.OfType<NetworkView>())
				if (views.TryGetValue(v.id, out var known) && known == v) views.Remove(v.id);
		}

		/// <summary>About 15 times a second the server writes each observed component's state to the clients.</summary>
		public void SendStates()
		{
			if (peerType != NetworkPeerType.Server || peers.Count == 0 || engine.time < nextState) return;
			nextState = engine.time + 1f / 15;
			foreach (var view in views.Values.ToList())
			{
				if (view.observed == null || !view.gameObject.active) continue;
				var method = Serializer(view.observed);
				var message = Message(State, w =>
				{
					w.Write(view.id);
					w.Write(Network.time);
					engine.CallWith(view.observed, method, new object[] { new BitStream(w, null), new NetworkMessageInfo { timestamp = Network.time } });
				});
				foreach (var p in peers) p.Send(message);
			}
		}

		static MethodInfo Serializer(Component c) { return c.GetType().GetMethod("OnSerializeNetworkView"); }

		static byte[] Message(byte kind, Action<BinaryWriter> body)
		{
			var stream = new MemoryStream();
			var w = new BinaryWriter(stream);
			w.Write(kind);
			body(w);
			return stream.ToArray();
		}

		static void WriteArg(BinaryWriter w, object a)
		{
			switch (a)
			{
				case int i: w.Write('i'); w.Write(i); break;
				case float f: w.Write('f'); w.Write(f); break;
				case bool b: w.Write('b'); w.Write(b); break;
				case string s: w.Write('s'); w.Write(s); break;
				case NetworkPlayer p: w.Write('p'); w.Write(p.index); break;
				// Only int, float, bool, string and NetworkPlayer arguments pass in this stub,
				// while Unity's RPCs also carry Vector3, Quaternion and NetworkViewID.
				default: throw new ArgumentException("An RPC cannot send " + a);
			}
		}

		static object ReadArg(BinaryReader r)
		{
			switch (r.ReadChar())
			{
				case 'i': return r.ReadInt32();
				case 'f': return r.ReadSingle();
				case 'b': return r.ReadBoolean();
				case 's': return r.ReadString();
				default: return new NetworkPlayer(r.ReadInt32());
			}
		}

		// The master server's host list: a line a host in the file at Engine.MasterServerPath.
		internal void Register((string, string, string) host)
		{
			registered = host;
			Register();
		}

		void Register()
		{
			if (registered == null) return;
			var (type, name, comment) = registered.Value;
			WriteHosts(ReadHosts().Where(h => h[3] != engine.Address || h[4] != "" + port)
				.Append(new[] { type, name, comment, engine.Address, "" + port, "" + (peers.Count + 1), "" + Network.useNat }));
		}

		void Unregister()
		{
			if (registered == null) return;
			registered = null;
			WriteHosts(ReadHosts().Where(h => h[3] != engine.Address || h[4] != "" + port));
		}

		internal List<string[]> ReadHosts()
		{
			return File.Exists(engine.MasterServerPath)
				? File.ReadAllLines(engine.MasterServerPath).Select(l => l.Split('\t')).Where(h => h.Length == 7).ToList()
				: new List<string[]>();
		}

		void WriteHosts(IEnumerable<string[]> hosts)
		{
			File.WriteAllLines(engine.MasterServerPath, hosts.Select(h => string.Join("\t", h)).ToList());
		}
	}

	public class HostData
	{
		public string gameName;
		public int connectedPlayers;
		public string[] ip;
		public int port;
		public bool useNat;
	}

	public static class MasterServer
	{
		public static void RegisterHost(string gameTypeName, string gameName, string comment)
		{
			Engine.Current.net.Register((gameTypeName, gameName, comment));
		}

		public static void RequestHostList(string gameTypeName)
		{
			// The list is read from the file at once in this stub, while Unity fills it later,
			// when the master server answers.
			Engine.Current.hostList = Engine.Current.net.ReadHosts().Where(h => h[0] == gameTypeName)
				.Select(h => new HostData { gameName = h[1], ip = new[] { h[3] }, port = int.Parse(h[4]), connectedPlayers = int.Parse(h[5]), useNat = h[6] == "True" })
				.ToList();
		}

		public static HostData[] PollHostList() { return Engine.Current.hostList.ToArray(); }
		public static void ClearHostList() { Engine.Current.hostList.Clear(); }
	}

	public static class PlayerPrefs
	{
		static Dictionary<string, string> Load()
		{
			var e = Engine.Current;
			if (e.prefs.Count == 0 && File.Exists(e.PrefsPath))
				foreach (var line in File.ReadAllLines(e.PrefsPath))
				{
					int tab = line.IndexOf('\t');
					if (tab > 0) e.prefs[line.Substring(0, tab)] = line.Substring(tab + 1);
				}
			return e.prefs;
		}

		static void Set(string key, string value)
		{
			var prefs = Load();
			prefs[key] = value;
			// Each set rewrites the whole file at once in this stub, while Unity writes its
			// preferences to disk on quit or on PlayerPrefs.Save.
			File.WriteAllLines(Engine.Current.PrefsPath, prefs.Select(p => p.Key + "\t" + p.Value));
		}

		public static string GetString(string key, string defaultValue) { return Load().TryGetValue(key, out var v) ? v : defaultValue; }
		public static int GetInt(string key, int defaultValue) { return Load().TryGetValue(key, out var v) ? int.Parse(v) : defaultValue; }
		public static void SetString(string key, string value) { Set(key, value); }
		public static void SetInt(string key, int value) { Set(key, "" + value); }
	}
}
