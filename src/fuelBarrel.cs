/*
 * A pickup barrel that, on the server, tells a vehicle with a DamageHandler it got fuel, then
 * removes itself on every peer.
 */
using System;
using UnityEngine;
using Boo.Lang.Runtime;

[System.Serializable]
public class fuelBarrel : MonoBehaviour
{
	public virtual void OnCollisionEnter(Collision col)
	{
		if (RuntimeServices.ToBool(col.transform.root.GetComponent(typeof(DamageHandler))) && Network.isServer)
		{
			col.transform.root.BroadcastMessage("OnGotFuel",SendMessageOptions.DontRequireReceiver);
			this.DestroyThis();
			// Buffered so clients that join later also remove the barrel.
			this.networkView.RPC("DestroyThis",RPCMode.OthersBuffered);
		}
	}

	[RPC]
	public virtual void DestroyThis()
	{
		UnityEngine.Object.Destroy(this.gameObject);
	}
}
