/*
 * Holds one participant's network identity, name, tank, frag count and team.
 */
using System;
using UnityEngine;

[System.Serializable]
public class Player
{
	public object gamePlayer = null;
	public string playerName = null;
	public Transform tank = null;
	public int frags = 0;
	public int team = 0;
}
