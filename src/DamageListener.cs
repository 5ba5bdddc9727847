/*
 * Receives hits on one vehicle part and turns them into effects on the root's DamageHandler. Awake
 * picks the part's damage key from its first enabled inspector flag. On the server, penetrating
 * hits explode, kill or damage the vehicle, and glancing hits always queue damage; either kind may
 * also start a fire. Each effect runs locally and is then mirrored to other peers by RPC.
 */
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
    /// <summary>
    /// Set by Awake from the first true flag in the order mobile, turret, fuelLeak, canShoot,
    /// shaken, rightTrack, leftTrack. It stays null when no flag is set, and CheckStatus never
    /// reads "shaken".
    /// </summary>
    private string damage;
    /// <summary>
    /// Must equal a DisplayDamage.damageTarget for the part's mesh to swap on damage and on repair.
    /// </summary>
    public string message;
    public Transform damageEffect;

    public virtual void Awake()
    {
        this.handler = (DamageHandler) this.transform.root.GetComponent("DamageHandler");
        if (this.mobile)
        {
            this.damage = "mobile";
            return;
        }
        if (this.turret)
        {
            this.damage = "turret";
            return;
        }
        if (this.fuelLeak)
        {
            this.damage = "fuelleak";
            return;
        }
        if (this.canShoot)
        {
            this.damage = "canshoot";
            return;
        }
        if (this.shaken)
        {
            this.damage = "shaken";
            return;
        }
        if (this.rightTrack)
        {
            this.damage = "righttrack";
            return;
        }
        if (this.leftTrack)
        {
            this.damage = "lefttrack";
            return;
        }
    }

    public virtual void PenetratingHit()
    {
        // Only the first matching outcome applies: explosion before death before damage. The fire
        // roll below runs independently of it.
        if ((Network.isServer) && this.explodeFromPenetration)
        {
            this.handler.Explode();
        }
        else if ((Network.isServer) && this.dieFromPenetration)
        {
            this.handler.Die();
            this.BroadcastDamage(this.message);
            // BroadcastDamage is buffered so late joiners see the damaged mesh, but
            // updateDamageList goes to connected peers only.
            this.networkView.RPC("BroadcastDamage", RPCMode.OthersBuffered, this.message);
        }
        else if ((Network.isServer) && this.damageFromPenetration)
        {
            this.updateDamageList();
            this.networkView.RPC("updateDamageList", RPCMode.Others);
            this.BroadcastDamage(this.message);
            this.networkView.RPC("BroadcastDamage", RPCMode.OthersBuffered, this.message);
        }
        if ((Network.isServer) && this.flammable)
        {
            if (UnityEngine.Random.value < 0.3f)
            {
                this.Burn();
                this.networkView.RPC("Burn", RPCMode.Others);
            }
        }
    }

    public virtual void GlancingHit()
    {
        // Queues this part's damage even when damageFromPenetration is false, so glancing hits can
        // still disable systems.
        if (Network.isServer)
        {
            this.updateDamageList();
            this.networkView.RPC("updateDamageList", RPCMode.Others);
        }
        if ((Network.isServer) && this.flammable)
        {
            // Gives a 30% fire chance per hit.
            if (UnityEngine.Random.value < 0.3f)
            {
                this.Burn();
                this.networkView.RPC("Burn", RPCMode.Others);
            }
        }
    }

    [RPC]
    public virtual void Burn()
    {
        if (Network.isServer)
        {
            // Each new fire restarts the burn-out deadline at now plus burnTime.
            this.handler.burnOutAt = Time.time + this.burnTime;
            this.handler.burning = true;
        }
        Transform smokeInstance = (Transform) UnityEngine.Object.Instantiate(this.smoke, this.transform.position, this.transform.rotation);
        // Every Burn call spawns another smoke object, parented to this part so it follows the
        // vehicle.
        smokeInstance.parent = this.transform;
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
        // damageName guards against duplicates, so the same part hit twice adds only one entry.
        // The three lists grow together so their indices stay aligned for Repair.
        if (!RuntimeServices.op_Member(this.damageName, this.handler.damageNames))
        {
            this.handler.meshRepairMessages.Add(this.message);
            this.handler.damageNames.Add(this.damageName);
            this.handler.damageList.Add(this.damage);
        }
    }
}
