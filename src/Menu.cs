/*
 * Drives the lobby and in-game interface. While disconnected, OnGUI shows name, address and port
 * fields, a master-server browser and host settings; once connected it offers respawn, disconnect
 * and close buttons, chat, and respawn and round-end overlays. Name, address and port are loaded
 * from PlayerPrefs in Awake and saved when a connection or server is started. Chat goes through
 * the server: a client calls RelayChatMessage on the server, which shows the line and forwards
 * SendChatMessage to everyone else. EndRound and SetRespawning arm timers that Update and OnGUI
 * count down before spawning again through the spawnscript on the "code" object.
 */
using System;
using UnityEngine;
using Object=UnityEngine.Object;

public class Menu : MonoBehaviour
{
	public Vector2 serversScrollPosition;

	public string connectToIP = "127.0.0.1";
	public int connectPort = 25001;

	public string playerName = string.Empty;

	public int selectedLevel = 0;
	public string[] levelNames = new string[] {"Hills"};
	public string[] tankNames = new string[] {"tank1", "tank2", "tank3"};

	public string serverName = "Tank Shock Server";

	public Transform[] tanks;
	public int selectedTank = 0;

	public string[] gameModes = new string[] {"Deathmatch", "Team Deathmatch", "CTF", "Conquest"};
	public int selectedMode = 0;
	/// <summary>
	/// Raw text of the objective field; objective holds its parsed value.
	/// </summary>
	public string objectiveStr = "10";
	public int objective = 10;

	private spawnscript spawn;

	public bool showMenu = true;
	public bool roundEnded = false;
	/// <summary>
	/// Time.time at which the next round starts, set 10 seconds after EndRound.
	/// </summary>
	private float nextRound = 0;

	public bool respawning = false;
	public float respawnAt = 0;

	private bool showChatField = false;
	private string message = " ";
	/// <summary>
	/// The three latest chat lines, index 0 newest; SendChatMessage shifts them down and drops the
	/// oldest.
	/// </summary>
	private string[] messages = new string[] {" ", " ", " "};
	private bool showChat = false;
	/// <summary>
	/// Time.time after which Update hides the chat lines.
	/// </summary>
	private float hideChatAt = 0;
	public float chatHideDelay = 10;

	public global::System.Collections.Generic.List<HostData> servers = new global::System.Collections.Generic.List<HostData>();
	public string networkMessage = string.Empty;
	public string indicator = "...";
	
	void Awake() 
	{
		playerName = PlayerPrefs.GetString("playerName", "Player");
		connectToIP = PlayerPrefs.GetString("connectToIP", "127.0.0.1");
		connectPort = PlayerPrefs.GetInt("port", 25001);

		spawn = (spawnscript) GameObject.Find("code").GetComponent(typeof(spawnscript));
		// The menu survives Application.LoadLevel, so the Disconnect buttons destroy it explicitly
		// before loading level 0.
		DontDestroyOnLoad(this);
		// Requested at startup so PollHostList in OnGUI can list servers before "Find servers" is
		// pressed.
		MasterServer.RequestHostList("TankShock");
	}

	void Update()
	{
		// The Menu button toggles the menu, unlocking the cursor when it opens and locking it when
		// it closes.
		if (Input.GetButtonDown("Menu")) 
		{
			if (!showMenu) 
			{
				Screen.lockCursor = false;
				showMenu = true;
			} 
			else if (showMenu == true) 
			{
				Screen.lockCursor = true;
				showMenu = false;
			}
		}

		// The first Chat press opens the field; the next sends its text prefixed with the player
		// name and closes it, e.g. "Ann" typing "hi" sends "Ann:hi".
		if (Input.GetButtonDown("Chat") && !showChatField) showChatField = true;
		else if (Input.GetButtonDown("Chat")) 
		{
			showChatField = false;
			message = playerName + ":" +message;
			// The server shows the line itself and sends it to others; a client only sends to the
			// server, so it sees its own line when the server relays it back.
			if (Network.isServer) 
			{
				SendChatMessage(message);
				networkView.RPC("SendChatMessage", RPCMode.Others, message);
				message = string.Empty;
			} 
			else if (Network.isClient) 
			{
				networkView.RPC("RelayChatMessage", RPCMode.Server, message);
				message = string.Empty;
			}
		}

		if (showChat == true && Time.time > hideChatAt) showChat = false;
		
		// Re-locked every frame while the menu is hidden.
		if (!showMenu) {
			Screen.lockCursor = true;
		}
		// Once the round-end delay passes, the server spawns its own player directly and a client
		// asks the server by RPC.
		if (roundEnded == true && Time.time > nextRound)
		{
			print("next round");
			roundEnded = false;
			if (Network.isServer)
			{
				spawn.UpdateScoreboard();
				spawn.Spawnplayer(Network.player, "respawn");
			}
			else if (Network.isClient)
			{
				networkView.RPC("Spawnplayer", RPCMode.Server, Network.player, "respawn");
			}
		
		}
	}

	/// <summary>
	/// Runs on the server: shows the client's line locally, then sends it to all other peers, the
	/// sender included.
	/// </summary>
	[RPC]
	public void RelayChatMessage(string relayedMessage) 
	{
		SendChatMessage(relayedMessage);
		networkView.RPC("SendChatMessage", RPCMode.Others, relayedMessage);
	}

	[RPC]
	public void SendChatMessage(string receivedMessage) 
	{
		string one = messages[0];
		string two = messages[1];

		messages[0] = receivedMessage;
		messages[1] = one;
		messages[2] = two;

		showChat = true;
		// Each new line restarts the hide timer, so the chat stays chatHideDelay seconds (10 by
		// default) after the latest message.
		hideChatAt = Time.time + chatHideDelay;
	}

	void OnGUI()
	{
		if (Network.peerType == NetworkPeerType.Disconnected) 
		{
			GUILayout.BeginHorizontal();
				GUILayout.BeginVertical(GUILayout.Width(400));

					GUILayout.Label("Name:");
					playerName = GUILayout.TextField(playerName, 25, GUILayout.Width(150));

					GUILayout.Label("IP:");
					connectToIP = GUILayout.TextField(connectToIP, GUILayout.Width(150));

					GUILayout.Label("Port:");
					// A port field that is cleared or holds non-digits keeps the last port.
					int port;
					if (Int32.TryParse(GUILayout.TextField(connectPort.ToString(), GUILayout.Width(150)), out port)) connectPort = port;

					if (GUILayout.Button("Direct Connect", GUILayout.Width(150), GUILayout.Height(25))) 
					{
						networkMessage = "Connecting to " + connectToIP + ":" + connectPort;
						PlayerPrefs.SetString("playerName", playerName);
						PlayerPrefs.SetString("connectToIP", connectToIP);
						PlayerPrefs.SetInt("port", connectPort);
						// Direct connect never uses NAT punchthrough.
						Network.useNat = false;
						Network.Connect(connectToIP, connectPort);
					}

					// Returns the latest host list the master server has delivered; it is empty
					// until a response to RequestHostList arrives.
					HostData[] data = MasterServer.PollHostList();
					serversScrollPosition = GUILayout.BeginScrollView(serversScrollPosition, GUILayout.Width(380), GUILayout.Height(200));
					if (data.Length > 0) 
					{
						foreach (var element in data)
						{
							GUILayout.BeginHorizontal();
								var name = element.gameName + " / " + element.connectedPlayers + " players";
								GUILayout.Label(name);
								if (GUILayout.Button("Connect"))
								{
									PlayerPrefs.SetString("playerName", playerName);
									PlayerPrefs.SetString("connectToIP", connectToIP);
									PlayerPrefs.SetInt("port", connectPort);
									// NAT is used only if the host advertised it, and the
									// connection goes to the first IP the host listed.
									if (element.useNat == true) Network.useNat = true;
									else Network.useNat = false;
									networkMessage = "Connecting to " + element.gameName;
									Network.Connect(element.ip[0], element.port);
								}
							GUILayout.EndHorizontal();
						}
					} 
					else 
					{
						GUILayout.Label("No servers found. Try again");
					}
					GUILayout.EndScrollView();

					if (GUILayout.Button("Find servers", GUILayout.Width(150), GUILayout.Height(25))) 
					{
						networkMessage = string.Empty;
						// Cleared before re-requesting so servers that have gone away drop out of
						// the list.
						MasterServer.ClearHostList();
						MasterServer.RequestHostList("TankShock");
					}

					GUILayout.Label(networkMessage);
					GUILayout.Label("Notice: Server browser currently only works over the internet and with public ip addresses, use direct connect for lan games." +
									"\n\nFeel free to join #tankshock @ IRCNet if you're looking for someone to play with or have comments about the game.");
				GUILayout.EndVertical();
				GUILayout.BeginVertical();
					GUILayout.Label("Server name");
					serverName = GUILayout.TextField(serverName, 25, GUILayout.Width(200));

					GUILayout.Label(string.Empty);

					GUILayout.BeginVertical();
						// The label depends on selectedMode: 0 and 1 both read "Kills to win", 2
						// reads "Score to win" and 3 reads "Tickets".
						if (selectedMode == 0) 
						{
							GUILayout.Label("Kills to win");
						}
						if (selectedMode == 1) 
						{
							GUILayout.Label("Kills to win");
						} 
						else if (selectedMode == 2) 
						{
							GUILayout.Label("Score to win");
						} 
						else if (selectedMode == 3) 
						{
							GUILayout.Label("Tickets");
						}
						
						objectiveStr = GUILayout.TextField(objectiveStr, 25, GUILayout.Width(50));
						// "0" is replaced with "10"; text that does not parse, such as "abc" or a
						// value beyond Int32, empties the field and sets objective back to 10.
						if (objectiveStr == "0") objectiveStr = "10";
						try
						{
							objective = Int32.Parse(objectiveStr);
						}
						catch (Exception)
						{
							objectiveStr = string.Empty;
							objective = 10;
						}
					GUILayout.EndVertical();

					if (GUILayout.Button("Start Server", GUILayout.Width(200), GUILayout.Height(25))) 
					{
						PlayerPrefs.SetString("playerName", playerName);

						Network.useNat = false;
						// Scene index is selectedLevel + 1, so level 0, the scene Disconnect
						// returns to, is never loaded by this button.
						Application.LoadLevel(selectedLevel + 1);
						// NAT is enabled only when the machine lacks a public address; the server
						// accepts up to 16 connections on connectPort and registers under the
						// "TankShock" game type that the browser requests.
						Network.useNat = !Network.HavePublicAddress();
						Network.InitializeServer(16, connectPort);
						MasterServer.RegisterHost("TankShock", serverName, string.Empty);
					}
					GUILayout.Label("Tip:\nPenetrating armor depends on the momentum of the bullet, the angle of impact and the thickness of the armor at the point of impact. In general the tanks have stronger armor in the front and weaker in the rear. A tank can only be destroyed by a penetrating hit to a critical component, such as the engine in the rear or the cockpit in the front. Hitting the fuel tank or ammo magazine may even cause it to explode. Otherwise hits may just cause damage or glance off completely.\n\nYou can get more ammo, fuel and repair kits by collecting boxes and barrels found around the map.\n\nDefault controls:\nWASD - Movement\nMouse - Aim\nLeft mouse button - Fire\nZ - Zoom\nR - Repair\nEnter - Chat\nTab - Show scores\nEsc - Show Menu\n\nFeedback is appreciated\nfeedback@game.example\nVersion: Beta1", GUILayout.Width(350));
				GUILayout.EndVertical();
			GUILayout.EndHorizontal();
			GUILayout.BeginHorizontal(GUILayout.Width(150), GUILayout.Height(25));
				// The Exit button appears only in standalone OS X and Windows players.
				if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.WindowsPlayer) 
				{
					if (GUILayout.Button("Exit game", GUILayout.Height(25))) 
					{
						Application.Quit();
					}
				}
			GUILayout.EndHorizontal();
		} 
		else 
		{
			if (Network.peerType == NetworkPeerType.Connecting) 
			{
				GUILayout.Label("Connection status: Connecting");
			} 
			else if (Network.peerType == NetworkPeerType.Client && showMenu == true) 
			{
				// Ignored while a respawn countdown runs; a client asks the server through the
				// QueueSpawn RPC, while the server below calls spawn.QueueSpawn directly.
				if (GUILayout.Button("Respawn") && !respawning)
				{
					networkView.RPC("QueueSpawn", RPCMode.Server, Network.player, "respawn");
				}

				if (GUILayout.Button("Disconnect")) 
				{
					// Disconnects with a 200 ms timeout, then destroys this persistent menu and
					// returns to level 0.
					Network.Disconnect(200);
					Object.Destroy(gameObject);
					Application.LoadLevel(0);
				}

				if (GUILayout.Button("Close")) 
				{
					Screen.lockCursor = true;
					showMenu = false;
				}
			}
			else if (Network.peerType == NetworkPeerType.Server && showMenu == true) 
			{
				GUILayout.Label("Connection status: Server!");
				GUILayout.Label("Connections: " +Network.connections.Length);
				if (GUILayout.Button("Respawn") && !respawning)
				{
					spawn.QueueSpawn(Network.player, "respawn");
				}

				if (GUILayout.Button("Disconnect")) 
				{
					Network.Disconnect(200);
					Object.Destroy(gameObject);
					Application.LoadLevel(0);
				}

				if (GUILayout.Button("Close")) 
				{
					Screen.lockCursor = true;
					showMenu = false;
				}

				if (Network.connections.Length >= 1) 
				{
					GUILayout.Label("Ping to first player: " +Network.GetAveragePing(Network.connections[0]));
				}
			}

			// While a round is over, the menu is forced shut each GUI pass and the winner and
			// scoreboard from spawnscript are shown.
			if (roundEnded == true) 
			{
				showMenu = false;
				Aftermath(spawn.winner, spawn.scoreboard);
			}
			if (respawning == true) 
			{
				// Shows the whole seconds left; once respawnAt has passed, the flag and the menu
				// are cleared.
				GUILayout.Label("Respawning... " + Math.Round(respawnAt - Time.time));
				if (Time.time > respawnAt) 
				{
					respawning = false;
					showMenu = false;
				}
			}
			if (showChatField == true) 
			{
				// The chat field sits 150 px above the bottom edge at half screen width, and focus
				// is forced onto it each pass so typing goes there.
				GUILayout.BeginArea(new Rect(10, (Screen.height - 150), (Screen.width / 2), 50));
					GUI.SetNextControlName("chat");
					message = GUILayout.TextField(message, GUILayout.MinWidth((Screen.width / 2)));
					GUI.FocusControl("chat");
				GUILayout.EndArea();
			}
			if (showChat == true) 
			{
				// Drawn oldest first, so the newest line is at the bottom.
				GUILayout.BeginArea(new Rect(10, (Screen.height - 100), (Screen.width / 2), 100));
					GUILayout.Label(messages[2]);
					GUILayout.Label(messages[1]);
					GUILayout.Label(messages[0]);
				GUILayout.EndArea();
			}
		}
	}

	void OnFailedToConnect(NetworkConnectionError err) 
	{
		networkMessage = "Failed to connect to server.";
	}

	void OnFailedToConnectToMasterServer(NetworkConnectionError err) 
	{
		networkMessage = "Failed to connect to master server.";
	}

	/// <summary>
	/// Starts the 10-second pause that Update waits out before spawning the next round.
	/// </summary>
	[RPC]
	public void EndRound() 
	{
		print("end round");
		roundEnded = true;
		nextRound = Time.time + 10;
	}

	/// <summary>
	/// Opens the menu and starts a countdown of respawntime seconds that OnGUI shows and ends.
	/// </summary>
	[RPC]
	public void SetRespawning(float respawntime)
	{
		showMenu = true;
		respawning = true;
		respawnAt = Time.time + respawntime;
	}

	/// <summary>
	/// Uses GUILayout, so it must be called from OnGUI; the remaining time is shown unrounded.
	/// </summary>
	public void Aftermath(string winner, string scoreBoard) {
		GUILayout.Label(winner + " wins the round!");
		GUILayout.Label(scoreBoard);
		GUILayout.Label("Next round in " + (nextRound - Time.time));
	}
}
