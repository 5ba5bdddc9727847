/*
 * Each frame, checks whether any player's frags equal the spawn script's objective. On a match it
 * records and prints the winner, refreshes the scoreboard, resets every player's frags and
 * network-destroys their tanks. It then ends the round locally and on other peers by RPC.
 */
using UnityEngine;

public class Deathmatch : MonoBehaviour
{
	public spawnscript spawn;
	public Menu menu;

	void Awake()
	{
		spawn = (spawnscript) GameObject.Find("code").GetComponent(typeof(spawnscript));
		menu = (Menu) GameObject.Find("code").GetComponent(typeof(Menu));
	}

	void Update()
	{
		foreach ( Player player in  spawn.players)
		{
			if (player.frags == spawn.objective)
			{
				print(player.playerName + " wins");
				spawn.winner = player.playerName;
				spawn.UpdateScoreboard();
				Player[] players = spawn.players;
				for (int j = 0; j < players.Length; j++)
				{
					Player p = players[j];
					if (p.gamePlayer != null) 
					{
						p.frags = 0;
						if (p.tank != null) 
						{
							NetworkView nv = (NetworkView) p.tank.GetComponent(typeof(NetworkView));
							// The local player's camera is detached by a broadcast on the tank,
							// while a remote owner gets the DetachCamera RPC addressed to its own
							// NetworkPlayer.
							if ((NetworkPlayer)p.gamePlayer == Network.player)
							{
								p.tank.root.BroadcastMessage("DetachCamera", SendMessageOptions.DontRequireReceiver);
							}
							else
							{
								nv.RPC("DetachCamera", (NetworkPlayer)p.gamePlayer);
							}
							Network.Destroy(nv.viewID);
						}
						
					}
					
				}
				menu.EndRound();
				networkView.RPC("SendWinner", RPCMode.Others, spawn.winner);
				networkView.RPC("EndRound", RPCMode.Others);
			}
		}
	}
}
