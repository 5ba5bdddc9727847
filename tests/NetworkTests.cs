/*
 * Runs a host and one or more clients as separate sessions on one port and steps them together.
 * The tests check joining, a failed connect, the browser, client respawns, input forwarding, chat,
 * leaving and remote tank motion. Host returns once the level is loaded, and Join returns once the
 * new name is also on the first session's scoreboard. Run and Until advance only the sessions
 * passed to them, so each peer whose traffic matters is listed in every call.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Session;

public class NetworkTests
{
	readonly string dir = NewDir();
	/// <summary>
	/// FreePort binds port 0 to get a port and then releases it; the tests then use that port for
	/// the host or client.
	/// </summary>
	readonly int port = FreePort();

	[Fact]
	public void J4_a_client_joins_by_direct_connect_and_both_see_both_players_on_balanced_teams()
	{
		using var host = Host(dir, "Alice", port);
		var c = new Session(dir);
		c.Engine.Type("Name:", "Bob");
		c.Engine.Type("Port:", "" + port);
		c.Engine.Click("Direct Connect");
		// After this short run the client is still connecting, so the menu message shows the
		// default IP and the typed port.
		Run(0.04f, c);
		Assert.Equal("Connecting to 127.0.0.1:" + port, c.Code<Menu>().networkMessage);
		using (c)
		{
			// Both peers are stepped because the client's scoreboard fills only through the host.
			// Players are listed in slot order, host first.
			Until(() => c.Code<spawnscript>().scoreboard == "Kills:\nAlice: 0\nBob: 0\n", 5, host, c);
			Assert.Equal("Kills:\nAlice: 0\nBob: 0\n", host.Code<spawnscript>().scoreboard);
			Assert.NotNull(c.Find("Terrain"));
			Assert.Null(c.Find("menuCamera"));
			var players = host.Code<spawnscript>().players;
			// With one player on each side the teams are balanced: the host is on team 1 and the
			// client on team 2.
			Assert.Equal(new[] { 1, 2 }, players.Take(2).Select(p => p.team));
			// NetworkPlayer(1) is the first client, and the server is 0, as Session.Tank also
			// assumes.
			Assert.Equal(new NetworkPlayer(1), players[1].gamePlayer);
			Assert.Equal(new NetworkPlayer(1), c.In(() => Network.player));
			// The connection count and ping lines appear on later frames, so both peers run a
			// little longer before the host's screen is read.
			Run(0.1f, host, c);
			Assert.True(host.Shows("Connections: 1"));
			Assert.Contains(host.Engine.Screen, l => l.StartsWith("Ping to first player: "));
		}
	}

	[Fact]
	public void A_port_where_no_server_listens_fails_to_connect()
	{
		// The port was free and nothing was started on it, so the connect attempt must fail within
		// five seconds. Only the client is stepped.
		var c = new Session(dir);
		c.Engine.Type("Port:", "" + port);
		c.Engine.Click("Direct Connect");
		Until(() => c.Shows("Failed to connect to server."), 5, c);
		Assert.Equal(NetworkPeerType.Disconnected, c.In(() => Network.peerType));
	}

	[Fact]
	public void J3_connect_in_the_browser_joins_the_listed_host()
	{
		using var host = Host(dir, "Alice", port);
		using var c = new Session(dir);
		c.Engine.Type("Name:", "Bob");
		c.Engine.Click("Find servers");
		Run(0.04f, c);
		c.Engine.Click("Connect");
		// Waiting on the host's scoreboard shows the join took effect on the server, not just on
		// the client.
		Until(() => host.Code<spawnscript>().scoreboard.Contains("Bob: 0"), 5, host, c);
		Assert.Equal(NetworkPeerType.Client, c.In(() => Network.peerType));
		// A new session reads the master file afresh, where the host's count has risen to 2.
		using var browser = new Session(dir);
		Run(0.04f, browser);
		Assert.True(browser.Shows("Tank Shock Server / 2 players"));
	}

	[Fact]
	public void J5_a_client_respawns_through_the_server_and_owns_its_tank_on_both_peers()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		// The countdown shows on the client, and the tank must then exist under owner 1 on both
		// peers.
		c.Engine.Click("Respawn");
		Until(() => c.Shows("Respawning... 1"), 2, host, c);
		Until(() => c.Tank(1) != null && host.Tank(1) != null, 3, host, c);
		// The client's camera hangs on camPos in its own tank's turret. The host spawned no tank,
		// so its camera stays unparented.
		Assert.Same(c.Tank(1).transform.Find("Turret").Find("camPos"), c.Find("camera").transform.parent);
		Assert.Null(host.Find("camera").transform.parent);
		// The host's slot 1 holds the server's copy of the client's tank.
		Assert.Same(host.Tank(1).transform, host.Code<spawnscript>().players[1].tank);
	}

	[Fact]
	public void J6_a_clients_input_reaches_the_servers_copy_of_its_tank()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		c.Engine.Click("Respawn");
		Until(() => host.Tank(1) != null && c.Tank(1) != null, 3, host, c);
		// Two seconds let the spawned tank settle, so a fall is not counted as driving.
		Run(2, host, c);
		var start = host.Tank(1).transform.position;
		c.Engine.Axis("Vertical", 1);
		Run(2, host, c);
		// A move of more than 5 units on the host shows the client's axis input was applied to the
		// server's copy.
		Assert.True((host.Tank(1).transform.position - start).magnitude > 5);
	}

	[Fact]
	public void J15_chat_from_the_host_and_from_a_client_shows_on_both()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		// A Chat press opens the field, typing fills it, and the next press sends it. Each step is
		// run so the GUI sees it.
		host.Engine.Press("Chat");
		Run(0.1f, host, c);
		host.Engine.Type("chat", "hi all");
		Run(0.1f, host, c);
		host.Engine.Press("Chat");
		c.Engine.Press("Chat");
		Run(0.1f, host, c);
		c.Engine.Type("chat", "hello");
		Run(0.1f, host, c);
		c.Engine.Press("Chat");
		Until(() => host.Shows("Bob:hello") && c.Shows("Bob:hello"), 2, host, c);
		Assert.True(host.Shows("Alice:hi all") && c.Shows("Alice:hi all"));
		// After ten more seconds the lines are gone from both screens.
		Run(10, host, c);
		Assert.False(host.Shows("Bob:hello") || c.Shows("Bob:hello"));
	}

	[Fact]
	public void J17_a_leaving_client_loses_its_tank_and_slot_and_a_gone_host_sends_clients_to_the_menu()
	{
		// These sessions are not in using blocks because two clients are disposed partway through
		// to make them leave.
		var host = Host(dir, "Alice", port);
		var c = Join(dir, "Bob", port, host);
		var d = Join(dir, "Carol", port, host, c);
		var e = Join(dir, "Dave", port, host, c, d);
		c.Engine.Click("Respawn");
		// Only the first client's tank is spawned. It is kept so its removal can be checked after
		// that client leaves.
		Until(() => host.Tank(1) != null, 3, host, c, d, e);
		var tank = host.Tank(1);
		c.Dispose();
		e.Dispose();
		// Both departed clients drop off, leaving the host and the remaining client on the
		// scoreboard.
		Until(() => host.Code<spawnscript>().scoreboard == "Kills:\nAlice: 0\nCarol: 0\n", 3, host, d);
		// The two remaining players are both on team 1, so team 2 is empty.
		Assert.Equal(new[] { 2, 0 }, host.Code<spawnscript>().GetTeamSizes());
		// Unity's overloaded == treats a destroyed object as null, so this shows the tank was
		// removed. The wreck it leaves is checked next.
		Assert.True(tank == null);
		Assert.NotNull(host.Find("wreck"));
		host.Engine.Click("Disconnect");
		// Once the host disconnects, the remaining client is back at the main menu with the cursor
		// unlocked and the level unloaded.
		Until(() => d.Shows("<Direct Connect>"), 3, host, d);
		Assert.False(d.In(() => Screen.lockCursor));
		Assert.Null(d.Find("Terrain"));
		d.Dispose();
	}

	[Fact]
	public void J18_a_remote_tank_follows_the_servers_positions_a_little_behind()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		// The host drives its own tank as owner 0. The client sees it only through network
		// updates.
		host.Engine.Click("Respawn");
		Until(() => c.Tank(0) != null, 3, host, c);
		Run(1, host, c);
		var start = c.Tank(0).transform.position;
		host.Engine.Axis("Vertical", 1);
		Run(3, host, c);
		float lag = (host.Tank(0).transform.position - c.Tank(0).transform.position).magnitude;
		// While the tank drives, the client's copy trails the host's by between 0.3 and 2.5 units.
		Assert.InRange(lag, 0.3f, 2.5f);
		host.Engine.Axis("Vertical", 0);
		Run(6, host, c);
		// Six seconds after stopping, the copy is within 0.1 units. The distance from start rules
		// out both copies staying still.
		Assert.True((host.Tank(0).transform.position - c.Tank(0).transform.position).magnitude < 0.1f);
		Assert.True((c.Tank(0).transform.position - start).magnitude > 10);
	}
}
