using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One player of the game as example/ builds it, on simulated time.</summary>
public sealed class Session : IDisposable
{
	public readonly Engine Engine;
	public readonly List<string> Log = new List<string>();

	public Session(string dir, string prefs = null)
	{
		Engine = new Engine
		{
			PrefsPath = Path.Combine(dir, prefs ?? "prefs-" + Guid.NewGuid()),
			MasterServerPath = Path.Combine(dir, "master"),
			Output = Log.Add,
		};
		Scenes.Setup(Engine);
		Engine.Start();
	}

	public static string NewDir()
	{
		var dir = Path.Combine(Path.GetTempPath(), "tankgame-" + Guid.NewGuid());
		Directory.CreateDirectory(dir);
		return dir;
	}

	public static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	/// <summary>Makes this player's engine the one the static API reads.</summary>
	public Session Use()
	{
		Engine.Current = Engine;
		return this;
	}

	public bool Shows(string text) { return Engine.Screen.Any(l => l.Contains(text)); }
	public GameObject Find(string name) { return Use() == null ? null : GameObject.Find(name); }
	public T Code<T>() where T : Component { return Find("code").GetComponent<T>(); }

	/// <summary>The tank owned by that player, the server being 0.</summary>
	public GameObject Tank(int owner)
	{
		Use();
		return Engine.Current.objects.FirstOrDefault(o => o.name == "tank" && !o.destroyed
			&& o.GetComponent<NetworkOwner>().ownerStr == owner.ToString());
	}

	public void Dispose() { Engine.Stop(); }

	/// <summary>Clicks Respawn and waits until this player's tank stands on the ground on every player given.</summary>
	public GameObject Respawn(int owner, params Session[] all)
	{
		Engine.Click("Respawn");
		all = all.Length == 0 ? new[] { this } : all;
		Until(() => all.All(p => p.Tank(owner) != null), 3, all);
		Run(1.5f, all);
		return Tank(owner);
	}

	/// <summary>A tank from the game's prefab, owned by no one, standing at x, z.</summary>
	public GameObject Target(float x, float z)
	{
		Use();
		var tank = (Transform)Network.Instantiate(Engine.Prefabs["tank"].transform, new Vector3(x, 1, z), Quaternion.identity, 0);
		Run(0.1f, this);
		return tank.gameObject;
	}

	public int Count(string name) { return In(() => Engine.objects.Count(o => o.name == name && !o.destroyed)); }

	/// <summary>A bullet from the game's prefab, fired as TankController.Fire does, by that player.</summary>
	public GameObject Shoot(Vector3 from, Vector3 velocity, int owner = 0)
	{
		Use();
		var b = (GameObject)UnityEngine.Object.Instantiate(Engine.Prefabs["bullet"], from, Quaternion.identity);
		b.rigidbody.velocity = velocity;
		b.GetComponent<bullet>().owner = new NetworkPlayer(owner);
		return b;
	}

	public T In<T>(Func<T> read)
	{
		Use();
		return read();
	}

	/// <summary>Starts a server on that port, its player named so; kills, when given, typed as the objective.</summary>
	public static Session Host(string dir, string name, int port, string kills = null)
	{
		var s = new Session(dir);
		s.Engine.Type("Name:", name);
		s.Engine.Type("Port:", "" + port);
		if (kills != null) s.Engine.Type("Kills to win", kills);
		s.Engine.Click("Start Server");
		Until(() => s.Find("Terrain") != null, 1, s);
		return s;
	}

	/// <summary>A new player that joins the host by Direct Connect and waits until it is on the scoreboard.</summary>
	public static Session Join(string dir, string name, int port, params Session[] others)
	{
		var c = new Session(dir);
		c.Engine.Type("Name:", name);
		c.Engine.Type("Port:", "" + port);
		c.Engine.Click("Direct Connect");
		var all = others.Append(c).ToArray();
		Until(() => c.Find("Terrain") != null && others[0].Code<spawnscript>().scoreboard.Contains(name + ":"), 5, all);
		return c;
	}

	/// <summary>Runs the players frame by frame for that many seconds of game time.</summary>
	public static void Run(float seconds, params Session[] players) { Steps(() => false, seconds, players); }

	/// <summary>Runs the players until the condition holds, failing when it does not within the time.</summary>
	public static void Until(Func<bool> condition, float seconds, params Session[] players)
	{
		Assert.True(Steps(condition, seconds, players), "timed out\n" + string.Join("\n--\n", players.Select(p => string.Join("\n", p.Log.Concat(p.Engine.Screen)))));
	}

	static bool Steps(Func<bool> condition, float seconds, Session[] players)
	{
		for (float t = 0; t < seconds; t += players[0].Engine.FixedStep)
		{
			foreach (var p in players) p.Engine.Step();
			Thread.Sleep(1);
			if (condition()) return true;
		}
		return false;
	}
}
