using System;
using Boo.Lang.Runtime;
using UnityEngine;

[Serializable]
public class DamageListener : MonoBehaviour
{
    private DamageHandler handler;
    public bool mobile;
    public bool turret;
    public bool fuelLeak;
    public bool canShoot;
    public bool shaken;
    public bool leftTrack;
    public bool rightTrack;
    public bool explodeFromPenetration;
    public bool dieFromPenetration;
    public bool damageFromPenetration;
    public bool flammable;
    public float burnTime;
    public Transform smoke;
    public string damageName;
    private string damage;
    public string message;
    public Transform damageEffect;

    public virtual void Awake()
    {
        bool flag = true;
        this.handler = (DamageHandler) this.transform.root.GetComponent("DamageHandler");
        if (this.mobile == flag)
        {
            this.damage = "mobile";
            return;
        }
        if (this.turret == flag)
        {
            this.damage = "turret";
            return;
        }
        if (this.fuelLeak == flag)
        {
            this.damage = "fuelleak";
            return;
        }
        if (this.canShoot == flag)
        {
            this.damage = "canshoot";
            return;
        }
        if (this.shaken == flag)
        {
            this.damage = "shaken";
            return;
        }
        if (this.rightTrack == flag)
        {
            this.damage = "righttrack";
            return;
        }
        if (this.leftTrack == flag)
        {
            this.damage = "lefttrack";
            return;
        }
    }

    public virtual void PenetratingHit()
    {
        bool flag = true;
        DamageListener listener = this;
        if ((Network.isServer) && (this.explodeFromPenetration == flag))
        {
            this.handler.Explode();
        }
        else if ((Network.isServer) && (this.dieFromPenetration == flag))
        {
            this.handler.Die();
            listener.BroadcastDamage(this.message);
            this.networkView.RPC("BroadcastDamage", RPCMode.OthersBuffered, this.message);
        }
        else if ((Network.isServer) && (this.damageFromPenetration == flag))
        {
            listener.updateDamageList();
            this.networkView.RPC("updateDamageList", RPCMode.Others);
            listener.BroadcastDamage(this.message);
            this.networkView.RPC("BroadcastDamage", RPCMode.OthersBuffered, this.message);
        }
        if ((Network.isServer) && (this.flammable == flag))
        {
            if (UnityEngine.Random.value < 0.3f)
            {
                listener.Burn();
                this.networkView.RPC("Burn", RPCMode.Others);
            }
        }
    }

    public virtual void GlancingHit()
    {
        bool flag = true;
        DamageListener listener = this;
        if (Network.isServer)
        {
            listener.updateDamageList();
            this.networkView.RPC("updateDamageList", RPCMode.Others);
        }
        if ((Network.isServer) && (this.flammable == flag))
        {
            if (UnityEngine.Random.value < 0.3f)
            {
                listener.Burn();
                this.networkView.RPC("Burn", RPCMode.Others);
            }
        }
    }

    [RPC]
    public virtual void Burn()
    {
        if (Network.isServer)
        {
            this.handler.burnOutAt = Time.time + this.burnTime;
            this.handler.burning = true;
        }
        Transform transform = (Transform) UnityEngine.Object.Instantiate(this.smoke, this.transform.position, this.transform.rotation);
        transform.parent = this.transform;
    }

    [RPC]
    public virtual void BroadcastDamage(string message)
    {
        if (this.damageEffect != null)
        {
            UnityEngine.Object.Instantiate(this.damageEffect, this.transform.position, this.transform.rotation);
        }
        this.transform.root.BroadcastMessage("DamageMesh", message, SendMessageOptions.DontRequireReceiver);
    }

    [RPC]
    public virtual void updateDamageList()
    {
        if (!RuntimeServices.op_Member(this.damageName, this.handler.damageNames))
        {
            this.handler.meshRepairMessages.Add(this.message);
            this.handler.damageNames.Add(this.damageName);
            this.handler.damageList.Add(this.damage);
        }
    }
}
