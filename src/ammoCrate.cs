/*
 * On the server, a pickup that adds 20 rounds to the current weapon of the vehicle that touched
 * it. It then destroys itself locally and, through a buffered RPC, on every other peer.
 */
using System;
using UnityEngine;
using Boo.Lang.Runtime;

[System.Serializable]
public class ammoCrate : MonoBehaviour
{
	public virtual void OnCollisionEnter(Collision col)
	{
		if (RuntimeServices.ToBool(col.transform.root.GetComponent(typeof(DamageHandler))) && Network.isServer)
		{
			Weapon gun = (Weapon)RuntimeServices.Coerce(RuntimeServices.GetProperty(col.transform.root.GetComponent(typeof(TankController))
				, "currentWeapon"), typeof(Weapon));
			// The weapon comes from a TankController on the same root object.
			gun.ammo = gun.ammo + 20;
			this.DestroyThis();
			this.networkView.RPC("DestroyThis",RPCMode.OthersBuffered);
		}
	}

	[RPC]
	public virtual void DestroyThis()
	{
		UnityEngine.Object.Destroy(this.gameObject);
	}
}
