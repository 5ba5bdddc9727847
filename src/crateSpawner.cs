/*
 * On the server, keeps up to maxCrates crates alive by network-spawning one at a time at a random
 * point within spawnRadius of this object, at its height. A fixed slot array remembers spawned
 * crates. A slot reads as null again once its crate is destroyed, which CountCrates relies on.
 */
using System;
using UnityEngine;
using Boo.Lang.Runtime;

[System.Serializable]
public class crateSpawner : MonoBehaviour
{
	public int maxCrates = 10;
	int crateNum = 0;
	public float spawnRadius = 100;
	public Transform crate;
	public int spawnDelay = 1;
	float nextSpawn = 0;
	Transform[] crates;

	public virtual void Start()
	{
		crates = new Transform[maxCrates];
	}

	public virtual void Update()
	{
		if (Network.isServer)
		{
			CountCrates();
			// While full, the timer keeps being pushed ahead, so the first crate after a pickup
			// waits spawnDelay seconds.
			if (crateNum == maxCrates)
				nextSpawn = Time.time + spawnDelay;
			if (crateNum < maxCrates && Time.time > nextSpawn)
			{
				Vector3 position = new Vector3(transform.position.x + UnityEngine.Random.Range(spawnRadius * - 1, spawnRadius), transform.position.y, transform.position.z + UnityEngine.Random.Range(spawnRadius * - 1, spawnRadius));
				object next = Network.Instantiate(crate, position, transform.rotation, 0);
				for (int i = 0; i < crates.Length; i++)
					if (crates[i] ==  null)
					{
						crates[i] = (Transform)RuntimeServices.Coerce(next,typeof(Transform));
						break;
					}
				nextSpawn = Time.time + spawnDelay;
			}
		}
	}

	public virtual void CountCrates()
	{
		crateNum = 0;
		foreach (Transform tr in crates)
			if (tr != null)
				crateNum = crateNum + 1;
	}
}
