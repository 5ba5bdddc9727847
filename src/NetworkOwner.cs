/*
 * Records which network player owns this object. An empty ownerStr marks the object as ownerless
 * for DamageHandler and GUIHandler. Each change broadcasts OnSetOwner through the whole hierarchy.
 */
using System;
using UnityEngine;

[Serializable]
public class NetworkOwner : MonoBehaviour
{
    public NetworkPlayer owner;
    public string ownerStr;

    [RPC]
    public virtual void SetPlayer(NetworkPlayer player)
    {
        this.owner = player;
        this.ownerStr = this.owner.ToString();
        this.transform.root.BroadcastMessage("OnSetOwner", SendMessageOptions.DontRequireReceiver);
    }

    [RPC]
    public virtual void RemoveOwner()
    {
        // Only the string is cleared, so owner keeps its old value.
        this.ownerStr = string.Empty;
        this.transform.root.BroadcastMessage("OnSetOwner", SendMessageOptions.DontRequireReceiver);
    }
}
