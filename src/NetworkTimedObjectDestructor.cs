/*
 * On the server, SetTimeOut schedules DestroyNow, which removes the object locally and through a
 * buffered RPC on every other peer.
 */
using UnityEngine;

public class NetworkTimedObjectDestructor : MonoBehaviour
{
	public void SetTimeOut(float timeOut)
	{
		if (Network.isServer) Invoke("DestroyNow", timeOut);
	}

	public void DestroyNow()
	{
		if (Network.isServer) 
		{
			RemoveWreck();
			networkView.RPC("RemoveWreck", RPCMode.OthersBuffered);
		}
	}

	[RPC]
	public void RemoveWreck()
	{
		Destroy(gameObject);
	}
}
