/*
 * One pending respawn: which player, when it is due, and why.
 */
using System;
using UnityEngine;

[System.Serializable]
public class SpawnQueue
{
	
	public object gamePlayer = null;
	public float spawnTime = 0;
	public string reason = null;
}
