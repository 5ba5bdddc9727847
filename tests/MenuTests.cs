/*
 * Drives the main menu and the in-game menu through simulated sessions and checks what they leave
 * behind: the saved name, address and port, a started server, the kills field, the server list and
 * the in-game menu buttons. Each test gets its own temp directory, which holds a shared master
 * file and, where a prefs name is passed, a shared prefs file. Find, Code and In switch the static
 * Unity API to that session's engine before reading, so each assertion reads the right player.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;
using static Session;

public class MenuTests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so each test gets a fresh directory and starts
	/// with no saved prefs and no master entries.
	/// </summary>
	readonly string dir = NewDir();

	[Fact]
	public void J1_direct_connect_and_start_server_keep_the_settings_for_the_next_start()
	{
		// All three sessions pass the same prefs name and so share one prefs file, which lets a
		// later session show what an earlier one saved.
		var first = new Session(dir, "prefs");
		Run(0.1f, first);
		// Bracketed screen lines are the text fields, and the first three are the name, IP and
		// port. Here they still hold their defaults.
		Assert.Equal(new[] { "[Player]", "[127.0.0.1]", "[25001]" }, first.Engine.Screen.Where(l => l.StartsWith("[")).Take(3));
		int port = FreePort();
		first.Engine.Type("Name:", "Alice");
		first.Engine.Type("IP:", "localhost");
		first.Engine.Type("Port:", "" + port);
		first.Engine.Click("Direct Connect");
		// Nothing listens on this port. The click only has to store the typed values, not connect.
		Run(0.5f, first);

		var second = new Session(dir, "prefs");
		Run(0.1f, second);
		Assert.Equal(new[] { "[Alice]", "[localhost]", "[" + port + "]" }, second.Engine.Screen.Where(l => l.StartsWith("[")).Take(3));
		second.Engine.Type("Name:", "Bob");
		second.Engine.Type("Port:", "" + FreePort());
		second.Engine.Click("Start Server");
		Run(0.1f, second);
		second.Dispose();

		var third = new Session(dir, "prefs");
		Run(0.1f, third);
		// Only the name is compared, because that is what the second session changed before Start
		// Server.
		Assert.Equal("[Bob]", third.Engine.Screen.First(l => l.StartsWith("[")));
	}

	[Fact]
	public void J2_start_server_loads_hills_adds_the_host_and_registers_it()
	{
		int port = FreePort();
		var s = new Session(dir);
		s.Engine.Type("Name:", "Alice");
		s.Engine.Type("Port:", "" + port);
		s.Engine.Type("Server name", "Alice's game");
		s.Engine.Type("Kills to win", "3");
		// This listener holds the port, so the first Start Server click cannot bind it. The checks
		// that follow come after the port is released and the button is clicked again.
		var taken = new TcpListener(IPAddress.Any, port);
		taken.Start();
		s.Engine.Click("Start Server");
		Run(0.1f, s);
		taken.Stop();
		s.Engine.Click("Start Server");
		Run(0.1f, s);
		using (s)
		{
			Assert.Equal(1, s.In(() => Application.loadedLevel));
			Assert.NotNull(s.Find("Terrain"));
			var spawn = s.Code<spawnscript>();
			Assert.Equal("Alice", spawn.players[0].playerName);
			Assert.Equal(1, spawn.players[0].team);
			Assert.Equal(3, spawn.objective);
			Assert.NotNull(s.Code<Deathmatch>());
			Assert.Equal("Kills:\nAlice: 0\n", spawn.scoreboard);
			Assert.True(s.Shows("Connection status: Server!") && s.Shows("Connections: 0"));
			// The master file stands in the shared directory. A host's line is tab-separated, and
			// here it must carry the game type and the server name, then the port followed by a
			// field of 1.
			Assert.Contains(File.ReadAllLines(Path.Combine(dir, "master")), l => l.StartsWith("TankShock\tAlice's game\t") && l.Contains("\t" + port + "\t1\t"));
			// Connect throws if nothing accepts on the port, so the test fails unless the server
			// is really listening.
			using (var probe = new TcpClient()) probe.Connect("127.0.0.1", port);
		}
	}

	[Fact]
	public void Kills_to_win_turns_0_into_10_and_text_into_an_empty_field_and_10()
	{
		var s = new Session(dir);
		var menu = s.Code<Menu>();
		// Each case gives the typed text, the field text shown a frame later, and the stored
		// objective. A number is kept, 0 becomes 10, and text empties the field while the
		// objective becomes 10.
		foreach (var (typed, field, objective) in new[] { ("7", "[7]", 7), ("0", "[10]", 10), ("many", "[]", 10) })
		{
			s.Engine.Type("Kills to win", typed);
			Run(0.04f, s);
			Assert.Equal(objective, menu.objective);
			// A field's bracketed value is the screen line right after its label.
			Assert.Equal(field, s.Engine.Screen[s.Engine.Screen.IndexOf("Kills to win") + 1]);
		}
	}

	[Fact]
	public void J3_the_browser_lists_registered_hosts_with_their_players()
	{
		// The browser starts before any host has registered, so its first query lists nothing.
		var browser = new Session(dir);
		Run(0.1f, browser);
		Assert.True(browser.Shows("No servers found. Try again"));
		int port = FreePort();
		using var host = Host(dir, "Alice", port);
		// Clicking again queries the master file, which now holds the host.
		browser.Engine.Click("Find servers");
		Run(0.1f, browser);
		Assert.True(browser.Shows("Tank Shock Server / 1 players"));
		Assert.Contains("<Connect>", browser.Engine.Screen);
	}

	[Fact]
	public void J16_the_in_game_menu_toggles_closes_disconnects_and_exits()
	{
		using var s = Host(dir, "Alice", FreePort());
		// Menu toggles the in-game menu. Here the first press hides it and locks the cursor, and
		// the second press shows it again.
		s.Engine.Press("Menu");
		Run(0.1f, s);
		Assert.False(s.Shows("<Respawn>"));
		Assert.True(s.In(() => Screen.lockCursor));
		s.Engine.Press("Menu");
		Run(0.1f, s);
		Assert.True(s.Shows("<Respawn>"));
		s.Engine.Click("Close");
		Run(0.1f, s);
		Assert.False(s.Shows("<Respawn>"));
		s.Engine.Press("Menu");
		Run(0.1f, s);
		// The old code object is kept so it can be compared after Disconnect. NotSame then shows
		// that the menu scene brought a new one.
		var oldCode = s.Find("code");
		s.Engine.Click("Disconnect");
		Run(0.1f, s);
		Assert.Equal(NetworkPeerType.Disconnected, s.In(() => Network.peerType));
		Assert.True(s.Shows("<Direct Connect>"));
		Assert.Null(s.Find("Terrain"));
		Assert.NotSame(oldCode, s.Find("code"));
		s.Engine.Click("Exit game");
		Run(0.1f, s);
		// Exit game is seen through the engine's QuitRequested flag.
		Assert.True(s.Engine.QuitRequested);
	}
}
