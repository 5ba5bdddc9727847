/*
 * Keeps the match roster and respawns across scene loads. The server fills a 16-slot player table
 * on its own level load and on each connection. It balances players between two 8-slot teams and
 * rebuilds a kills scoreboard that it pushes to clients by RPC. Respawn requests go into a 16-slot
 * queue that Update drains once each entry's delay has passed, calling Spawnplayer to pick a
 * terrain-backed spawn point and network-instantiate a tank. Clients receive the level, a name
 * request and scoreboard text through RPCs.
 */
using System;
using UnityEngine;
using Boo.Lang.Runtime;
using UnityScript.Lang;

[System.Serializable]
public class spawnscript : MonoBehaviour
{
	/// <summary>
	/// A queue slot is free when its gamePlayer is null.
	/// </summary>
	public SpawnQueue[] queue = new SpawnQueue[16];
	public float spawnDelay = 1;
	public Menu menu;
	public GameObject[] spawnPoints;
	public int level = 0;
	public int serverLevel;
	public string scoreboard;
	/// <summary>
	/// Free slots hold a Player whose gamePlayer is null, and every lookup scans for that.
	/// </summary>
	public Player[] players = new Player[16];
	public Player[] team1 = new Player[8];
	public Player[] team2 = new Player[8];
	
	public int objective;
	
	public string winner; //1 or 2 team wins
	
	public float spawnTime;
	
	public Transform playerPrefab;
	
	public virtual void Awake()
	{
		// Keeps this object, and with it the roster, when a new level loads.
		UnityEngine.Object.DontDestroyOnLoad(this);
		// Needs an object named code carrying Menu to exist when this wakes.
		menu = (Menu)RuntimeServices.Coerce(GameObject.Find("code").GetComponent(typeof(Menu)), typeof(Menu));
	}

	public virtual void Update()
	{
		for (int i = 0; i < queue.Length; i++)
		{
			SpawnQueue q = queue[i];
			///if spawning time reached
			if (RuntimeServices.EqualityOperator(q.gamePlayer, null) == false && Time.time > q.spawnTime)
			{
				Spawnplayer((NetworkPlayer)q.gamePlayer, q.reason);
				// Replacing the entry frees the slot for QueueSpawn.
				queue[i] = new SpawnQueue();//clean
			}
		}
	}

	public virtual void OnLevelWasLoaded(int lev)
	{
		//set up player
		
		if (Network.isServer)
		{
			// Remembered so SetLevel can tell joining clients which level to load.
			serverLevel = Application.loadedLevel;
			Player player = new Player();
			player.gamePlayer = Network.player;
			player.tank = null;
			player.frags = 0;
			player.team = 0;
			player.playerName = menu.playerName;
			// The host takes the first free player slot; if all 16 are taken it is not added.
			for (int i = 0; i < players.Length; i++)
				if (RuntimeServices.EqualityOperator(players[i].gamePlayer, null))
				{
					players[i] = player;
					break;
				}
			
			objective = menu.objective;
			
			// Mode 0 adds the Deathmatch component and auto-balances the host onto a team; other
			// modes assign no team here.
			if (menu.selectedMode == 0)
			{
				this.gameObject.AddComponent("Deathmatch");
				SetTeam(0,Network.player);
			}
			UpdateScoreboard();
		}
		else
		{
			Transform eye = GameObject.Find("menuCamera").transform;
			UnityEngine.Object.Destroy(eye);
		}
	}

	public virtual void OnPlayerConnected(NetworkPlayer newPlayer)
	{
		//start new player
		this.networkView.RPC("SetLevel",newPlayer,serverLevel);
		// The new player starts unnamed, and the name arrives later via AskName and SendName, so
		// the first scoreboard shows no name for it.
		Player player = new Player();
			player.gamePlayer = newPlayer;
			player.tank = null;
			player.frags = 0;
			player.team = 0;
		for (int i = 0; i < players.Length; i++)
			if (RuntimeServices.EqualityOperator(players[i].gamePlayer, null))
			{
				players[i] = player;
				break;
			}
		this.networkView.RPC("AskName",newPlayer);
		
		SetTeam(0, newPlayer);
		UpdateScoreboard();
	}

	public virtual void OnPlayerDisconnected(NetworkPlayer disconnectedPlayer)
	{
		// Drops the leaver's buffered RPCs so later joiners do not replay them.
		Network.RemoveRPCs(disconnectedPlayer);
		for (int i = 0; i < players.Length; i++)
			//find tank
			if (RuntimeServices.EqualityOperator(players[i].gamePlayer, disconnectedPlayer))
			{
				// A live tank is stripped of its owner and exploded, crediting the leaver as last
				// hitter.
				if (!RuntimeServices.EqualityOperator(players[i].tank, null))
				{
					DamageHandler damageH = (DamageHandler)RuntimeServices.Coerce(UnityRuntimeServices.Invoke(RuntimeServices.GetProperty(players[i].tank, "root"), "GetComponent", new object[] {"DamageHandler"}, typeof(MonoBehaviour)), typeof(DamageHandler));
					UnityRuntimeServices.Invoke(RuntimeServices.Invoke(RuntimeServices.GetProperty(players[i].tank, "root"), "GetComponent", new object[] {"NetworkOwner"}), "RemoveOwner", new object[0], typeof(MonoBehaviour));
					damageH.previousHitter = disconnectedPlayer;
					damageH.Explode();
				}
				// A fresh Player with null gamePlayer frees the slot.
				players[i] = new Player();
			}
		// Team entries are cleared in place, which GetTeamSizes then counts as free.
		foreach (Player member in team1)
			if (RuntimeServices.EqualityOperator(member.gamePlayer, disconnectedPlayer))
				member.gamePlayer = null;
		foreach (Player member in team2)
			if (RuntimeServices.EqualityOperator(member.gamePlayer, disconnectedPlayer))
				member.gamePlayer = null;
		UpdateScoreboard();
	}

	/// <summary>
	/// Runs on a client that lost the server: removes this persistent object, unlocks the cursor
	/// and returns to scene 0.
	/// </summary>
	public virtual void OnDisconnectedFromServer(NetworkDisconnection info)
	{
		UnityEngine.Object.Destroy(this.gameObject);
		Screen.lockCursor = false;
		Application.LoadLevel(0);
	}

	[RPC]
	public virtual void QueueSpawn(NetworkPlayer gamePlayer, string reason)
	{
		// Takes the first free slot; when all 16 are busy the request is dropped.
		foreach (SpawnQueue q in queue)
		{
			if (RuntimeServices.EqualityOperator(q.gamePlayer, null))
			{
				q.gamePlayer = gamePlayer;
				q.reason = reason;
				q.spawnTime = spawnDelay + Time.time;
				// The host is told directly through Menu, and a remote player gets the same delay
				// by RPC.
				if (gamePlayer ==  Network.player)
					menu.SetRespawning(spawnDelay);
				else
					this.networkView.RPC("SetRespawning",gamePlayer, spawnDelay);
				break;
			}
		}
	}

	[RPC]
	public virtual void Spawnplayer(NetworkPlayer newPlayer, string reason)
	{
		//take player from any killed tank
		foreach (Player gamePlayer in players)
			if (RuntimeServices.EqualityOperator(gamePlayer.gamePlayer, newPlayer))
			{
				// For any reason but killed, a player who still has a tank loses it in an
				// explosion credited to themselves and also loses one frag.
				if (reason != "killed" && !RuntimeServices.EqualityOperator(gamePlayer.tank, null))
				{
					DamageHandler damageH = (DamageHandler)RuntimeServices.Coerce(UnityRuntimeServices.Invoke(RuntimeServices.GetProperty(gamePlayer.tank, "root"), "GetComponent", new object[] {"DamageHandler"}, typeof(MonoBehaviour)), typeof(DamageHandler));
					UnityRuntimeServices.Invoke(RuntimeServices.Invoke(RuntimeServices.GetProperty(gamePlayer.tank, "root"), "GetComponent", new object[] {"NetworkOwner"}), "RemoveOwner", new object[0], typeof(MonoBehaviour));
					damageH.previousHitter = newPlayer;
					damageH.Explode();
					gamePlayer.frags -=  1;
					gamePlayer.tank = null;
				}
				break;
			}
		//find respawn
		spawnPoints = GameObject.FindGameObjectsWithTag("Respawn");
		// Rounds a 0..1 value times the count to an index in 0..count, and the top value is pulled
		// down; e.g. 4 points and 0.9 give round(3.6) = 4, clamped to 3.
		int spawnNum = (int)Mathf.Round(UnityEngine.Random.value * Extensions.get_length(spawnPoints));
		if (spawnNum ==  Extensions.get_length(spawnPoints))
			spawnNum -=  1;
		Transform spawn = spawnPoints[RuntimeServices.NormalizeArrayIndex(spawnPoints,spawnNum)].transform;
		//check for ground, if reroll spawn
		bool stop = false;
		// Repeats until a downward ray from the spawn point hits Terrain. Otherwise the spawn
		// point object itself moves to a random x and z between 0 and 99 and is lifted 10 units
		// above any Terrain found straight up, so later spawns there start from the moved place.
		while (!stop)
		{
			RaycastHit hit = default(RaycastHit);
			Physics.Raycast(spawn.position,-Vector3.up, out hit);
			if (!RuntimeServices.ToBool(hit.collider) || RuntimeServices.EqualityOperator(RuntimeServices.GetProperty(hit.collider, "name"), "Terrain") == false)
			{
				spawn.position = new Vector3(50 + UnityEngine.Random.Range(-50, 50), spawn.position.y, 50 + UnityEngine.Random.Range(-50, 50));
				Physics.Raycast(spawn.position,Vector3.up, out hit);
				if (RuntimeServices.ToBool(hit.collider) && RuntimeServices.EqualityOperator(RuntimeServices.GetProperty(hit.collider, "name"), "Terrain"))
				{
					float y = spawn.position.y + hit.distance + 10;
					Vector3 position = spawn.position;
					
					spawn.position = new Vector3(position.x,y,position.z);
				}
			}
			else
				stop = true;
		}
		//spawn tank
		Transform newInstance = (Transform)RuntimeServices.Coerce(Network.Instantiate(playerPrefab, spawn.position, spawn.rotation, 0), typeof(Transform));
		// Records the new tank on the player's entry, used later when the player respawns or
		// leaves.
		foreach (Player gamePlayer2 in players)
			if (RuntimeServices.EqualityOperator(gamePlayer2.gamePlayer, newPlayer))
			{
				gamePlayer2.tank = newInstance;
				break;
			}
		NetworkView netView = newInstance.networkView;
		// Buffered so clients joining later also learn who owns this tank.
		netView.RPC("SetPlayer",RPCMode.AllBuffered, newPlayer);
	}
	/// <summary>
	/// Team 0 joins the smaller team, ties going to team one; e.g. sizes 3 and 2 send the player to
	/// team two. An explicit team returns false when it already has more members, and any other
	/// number returns true with no change.
	/// </summary>
	[RPC]
	public virtual bool SetTeam(int team, NetworkPlayer gamePlayer)
	{
		System.Int32[] result = GetTeamSizes();
		int one = result[0];
		int two = result[1];
		if (team ==  0)
		{
			if (one > two)
				SetTeamTwo(gamePlayer);
			else if (two > one)
				SetTeamOne(gamePlayer);
			else
				SetTeamOne(gamePlayer);
		}
		else if (team ==  1)
		{
			if (one > two)
				return false;//team full
			else
				SetTeamOne(gamePlayer);
		}
		else if (team ==  2)
		{
			if (two > one)
				return false;//team full
			else
				SetTeamTwo(gamePlayer);
		}
		return true;
		
	}
	
	/// <summary>
	/// Gives the player the first free team one entry and sets team 1 on their roster entry; with
	/// all 8 entries taken nothing changes.
	/// </summary>
	public virtual void SetTeamOne(NetworkPlayer gamePlayer)
	{
		foreach (Player player in team1)
			if (RuntimeServices.EqualityOperator(player.gamePlayer, null))
			{
				player.gamePlayer = gamePlayer;
				foreach (Player player1 in players)
					if (RuntimeServices.EqualityOperator(player1.gamePlayer, gamePlayer))
						player1.team = 1;
				break;
			}
	}
	
	/// <summary>
	/// Same as SetTeamOne, for team two.
	/// </summary>
	public virtual void SetTeamTwo(NetworkPlayer gamePlayer)
	{
		foreach (Player player in team2)
			if (RuntimeServices.EqualityOperator(player.gamePlayer, null))
			{
				player.gamePlayer = gamePlayer;
				foreach (Player player1 in players)
					if (RuntimeServices.EqualityOperator(player1.gamePlayer, gamePlayer))
						player1.team = 2;
				break;
			}
	}
	
	/// <summary>
	/// Counts occupied entries: index 0 is team one, index 1 team two.
	/// </summary>
	public virtual Int32[] GetTeamSizes()
	{
		int[] result = new int[2];
		int one = 0;
		int two = 0;
		foreach (Player member in team1)
			if (RuntimeServices.EqualityOperator(member.gamePlayer, null) == false)
				one = one + 1;
		foreach (Player member in team2)
			if (RuntimeServices.EqualityOperator(member.gamePlayer, null) == false)
				two = two + 1;
		result[0] = one;
		result[1] = two;
		return result;
	}
	
	/// <summary>
	/// Server only: builds Kills: and then one name: frags line per occupied slot. It keeps the
	/// text locally and sends it, unbuffered, to every other peer.
	/// </summary>
	public virtual void UpdateScoreboard()
	{
		if (Network.isServer)
		{
			string s = "Kills:\n";
			foreach (Player gamePlayer in players)
				if (RuntimeServices.EqualityOperator(gamePlayer.gamePlayer, null) == false)
					s = RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition(RuntimeServices.op_Addition(s, gamePlayer.playerName), ": "), gamePlayer.frags), "\n");
			scoreboard = s;
			this.networkView.RPC("SendScoreboard", RPCMode.Others, s);
		}
	}
	[RPC]
	public virtual void SendScoreboard(string serverScoreboard) 
	{ 
		scoreboard = serverScoreboard; 
	}
	[RPC]
	public virtual void SendWinner(string serverWinner) 
	{ 
		winner = serverWinner; 
	}
	/// <summary>
	/// On a joining client, loads the server's level additively and hides the menu camera.
	/// </summary>
	[RPC]
	public virtual void SetLevel(int serverLevel)
	{
		level = serverLevel;
		Application.LoadLevelAdditive(level);
		Transform eye = GameObject.Find("menuCamera").transform;
		eye.gameObject.active = false;
	}//ask new conected player to send his name
	
	/// <summary>
	/// Runs on the new client and answers the server with the local name and this client's
	/// NetworkPlayer.
	/// </summary>
	[RPC]
	public virtual void AskName()
	{
		string playerName = menu.playerName;
		this.networkView.RPC("SendName", RPCMode.Server, playerName, Network.player);
	}
	/// <summary>
	/// On the server, names the matching entry and refreshes the scoreboard; an unknown player is
	/// ignored.
	/// </summary>
	[RPC]
	public virtual void SendName(string playerName, NetworkPlayer newPlayer)
	{//find that pr player and assign name. update scoreboard
		foreach (Player gamePlayer in players)
			if (RuntimeServices.EqualityOperator(gamePlayer.gamePlayer, newPlayer))
			{
				gamePlayer.playerName = playerName;
				UpdateScoreboard();
				break;
			}
	}
}
