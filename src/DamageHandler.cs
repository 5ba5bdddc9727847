/*
 * Tracks one vehicle's damage, fuel, repair kits and fire, and turns queued damage into status
 * flags. DamageListener.updateDamageList appends entries to damageList, damageNames and
 * meshRepairMessages. On the server, CheckStatus reads damageList every frame and pushes the
 * derived flags to the other peers through SetStatus. Once StartRepair has run, each peer repairs
 * locally: it clears the head entry of all three lists every repairTime seconds and broadcasts
 * RepairMesh. Explode and Die credit the last hitter with a frag through the spawn object, queue a
 * respawn on the server and detach the owner's camera. Explode then destroys the object, while Die
 * leaves it ownerless on a timed destructor.
 */
using System;
using System.Collections;
using Boo.Lang.Runtime;
using UnityEngine;
using UnityScript.Lang;
using Array = UnityScript.Lang.Array;

[Serializable]
public class DamageHandler : MonoBehaviour
{
    /// <summary>
    /// Overall movement flag. The "mobile" damage key clears it, and so does running out of fuel;
    /// it comes back only when that key is gone and fuel is above zero.
    /// </summary>
    public bool mobile;
    public bool leftTrackMobile;
    public bool rightTrackMobile;
    public bool turretMobile;
    public bool canShoot;
    /// <summary>
    /// Damage keys such as "turret" or "fuelleak". These lists run in parallel with damageNames and
    /// meshRepairMessages, so index i in each list describes the same damage, and Repair always
    /// removes index 0 from all three together.
    /// </summary>
    public Array damageList;
    /// <summary>
    /// Display names for the damage. GUIHandler shows them, and DamageListener checks them so the
    /// same damage is not added twice.
    /// </summary>
    public Array damageNames;
    /// <summary>
    /// The message string sent with DamageMesh when the damage was added. Repair resends it as
    /// RepairMesh so DisplayDamage can restore the matching mesh.
    /// </summary>
    public Array meshRepairMessages;
    /// <summary>
    /// Compared with each player's gamePlayer in Explode and Die to decide who gets the frag.
    /// </summary>
    public NetworkPlayer previousHitter;
    /// <summary>
    /// Starts at 100 and grows by 50 on each AddFuel. When it is zero or below, CheckStatus forces
    /// mobile off.
    /// </summary>
    public float fuelAmount;
    public float fuelConsumption;
    /// <summary>
    /// Baseline rate. CheckStatus compares fuelConsumption with it to tell whether the leak
    /// multiplier is already applied.
    /// </summary>
    public float originalConsumption;
    public int repairKits;
    public bool repairing;
    /// <summary>
    /// Time.time deadline at which the current head damage entry is repaired.
    /// </summary>
    public float repairCompleteAt;
    public int repairTime;
    public Transform wreck;
    public float burnOutAt;
    public bool burning;
    /// <summary>
    /// Held as object, so players, QueueSpawn and UpdateScoreboard are all looked up by name at run
    /// time.
    /// </summary>
    public object spawn;
    public NetworkPlayer owner;
    public string ownerStr;
    private Transform myTransform;
    public string scoreboard;

    /// <summary>
    /// Everything starts working, with 100 fuel, 3 kits and 10 seconds per repair.
    /// </summary>
    public DamageHandler()
    {
        this.mobile = true;
        this.leftTrackMobile = true;
        this.rightTrackMobile = true;
        this.turretMobile = true;
        this.canShoot = true;
        this.damageList = new Array();
        this.damageNames = new Array();
        this.meshRepairMessages = new Array();
        this.fuelAmount = 100f;
        this.fuelConsumption = 0.1f;
        // Must come after fuelConsumption is set, so the baseline is 0.1 rather than 0.
        this.originalConsumption = this.fuelConsumption;
        this.repairKits = 3;
        this.repairing = false;
        this.repairTime = 10;
        this.burning = false;
    }

    public virtual void Start()
    {
        this.myTransform = this.transform;
        // GameObject.Find returns null when no object named "code" exists, and the GetComponent
        // call then throws.
        this.spawn = GameObject.Find("code").GetComponent(typeof(spawnscript));
    }

    public virtual void Update()
    {
        // Only the server derives status from damage. Clients receive the result through
        // SetStatus.
        if (Network.isServer)
        {
            this.CheckStatus();
        }
        if (this.repairing && (this.damageList.length > 0))
        {
            // Repair ignores the head key it is given and always pops index 0 of every list.
            this.Repair(System.Convert.ToString(this.damageList[0]));
        }
        else
        {
            // Clears a repair that has nothing left to fix, so a StartRepair with an empty damage
            // list ends on the next frame without using a kit.
            this.repairing = false;
        }
        if (this.burning)
        {
            // Only DamageListener.Burn on the server sets burning. The roll gives about a 0.5%
            // chance per frame, so at 60 frames per second there is roughly a 26% chance of an
            // explosion in each burning second.
            if (UnityEngine.Random.value < 0.005f)
            {
                MonoBehaviour.print("Engine exploded!");
                this.Explode();
            }
            if (Time.time > this.burnOutAt)
            {
                MonoBehaviour.print("Fire went out!");
                this.burning = false;
            }
        }
    }

    [RPC]
    public virtual void StartRepair()
    {
        // Ignored while a repair is already running or when no kits are left. For example, a call
        // at Time.time 5 with repairTime 10 completes the first entry after 15.
        if (!this.repairing && (this.repairKits > 0))
        {
            this.repairing = true;
            this.repairCompleteAt = Time.time + this.repairTime;
        }
    }

    public virtual void Repair(string damage)
    {
        // Before the deadline each call does nothing. Update keeps calling it every frame until
        // the deadline passes.
        if (Time.time > this.repairCompleteAt)
        {
            this.repairKits--;
            // The message goes to the whole root hierarchy, so DisplayDamage components on any
            // part can revert the mesh whose damageTarget matches.
            this.myTransform.root.BroadcastMessage("RepairMesh", this.meshRepairMessages[0], SendMessageOptions.DontRequireReceiver);
            this.meshRepairMessages.RemoveAt(0);
            this.damageList.RemoveAt(0);
            this.damageNames.RemoveAt(0);
            // Chains the next entry straight away. For example, with 3 kits and 2 entries the
            // repair takes 20 seconds and leaves 1 kit; with 1 kit and 2 entries it stops after
            // one entry.
            if ((this.damageList.length > 0) && (this.repairKits > 0))
            {
                this.repairCompleteAt = Time.time + this.repairTime;
            }
            else
            {
                this.repairing = false;
            }
        }
    }

    public virtual void Explode()
    {
        if (Network.isServer)
        {
            // Only the server spawns the wreck, through Network.Instantiate, and the wreck
            // inherits the vehicle's current velocity.
            Transform wreckInstance = (Transform)Network.Instantiate(this.wreck, this.rigidbody.position, this.rigidbody.rotation, 0);
            wreckInstance.rigidbody.velocity = this.rigidbody.velocity;
            // Iterating a Transform visits only its direct children, so colliders on deeper
            // descendants stay active.
            foreach (Transform child in this.myTransform)
            {
                if (child.collider)
                {
                    child.collider.active = false;
                }
            }
        }
        // Ownership is read before scoring. An empty ownerStr, as left by
        // NetworkOwner.RemoveOwner, suppresses both the frag and the respawn.
        this.owner = ((NetworkOwner)this.myTransform.GetComponent(typeof(NetworkOwner))).owner;
        this.ownerStr = ((NetworkOwner)this.myTransform.GetComponent(typeof(NetworkOwner))).ownerStr;
        IEnumerator enumerator = UnityRuntimeServices.GetEnumerator(RuntimeServices.GetProperty(this.spawn, "players"));
        while (enumerator.MoveNext())
        {
            object player = enumerator.Current;
            // A frag goes to each player whose gamePlayer equals previousHitter, and only while
            // the vehicle still has an owner.
            if (RuntimeServices.EqualityOperator(RuntimeServices.GetProperty(player, "gamePlayer"), this.previousHitter) && (this.ownerStr != string.Empty))
            {
                object frags = RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.GetProperty(player, "frags"), 1);
                RuntimeServices.SetProperty(player, "frags", frags);
                UnityRuntimeServices.Update(enumerator, player);
            }
        }
        if (Network.isServer)
        {
            if (ownerStr != string.Empty)
            {
                // Asks the spawn object to respawn the owner, giving "killed" as the reason.
                UnityRuntimeServices.Invoke(this.spawn, "QueueSpawn", new object[] { this.owner, "killed" }, typeof(MonoBehaviour));
            }
        }
        this.audio.Stop();
        UnityRuntimeServices.Invoke(this.spawn, "UpdateScoreboard", new object[0], typeof(MonoBehaviour));
        // The camera is detached where the owner runs: locally if this peer owns the vehicle,
        // otherwise by an RPC addressed to the owner alone.
        if (this.owner == Network.player)
        {
            this.BroadcastDetachCamera();
        }
        else
        {
            this.networkView.RPC("BroadcastDetachCamera", this.owner);
        }
        if (Network.isServer)
        {
            this.DestroyThis();
            // DestroyThis is buffered so peers that join later also remove the object.
            this.networkView.RPC("DestroyThis", RPCMode.OthersBuffered);
        }
    }

    /// <summary>
    /// Scores and respawns like Explode, but keeps the object in the scene. It clears ownership on
    /// every peer and leaves the object to a 60-unit timed destructor.
    /// </summary>
    public virtual void Die()
    {
        this.owner = ((NetworkOwner)this.myTransform.GetComponent(typeof(NetworkOwner))).owner;
        this.ownerStr = ((NetworkOwner)this.myTransform.GetComponent(typeof(NetworkOwner))).ownerStr;
        IEnumerator enumerator = UnityRuntimeServices.GetEnumerator(RuntimeServices.GetProperty(this.spawn, "players"));
        while (enumerator.MoveNext())
        {
            object current = enumerator.Current;
            if (RuntimeServices.EqualityOperator(RuntimeServices.GetProperty(current, "gamePlayer"), this.previousHitter) && (this.ownerStr != string.Empty))
            {
                object frags = RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.GetProperty(current, "frags"), 1);
                RuntimeServices.SetProperty(current, "frags", frags);
                UnityRuntimeServices.Update(enumerator, current);
            }
        }
        if (Network.isServer)
        {
            if (ownerStr != string.Empty)
            {
                UnityRuntimeServices.Invoke(this.spawn, "QueueSpawn", new object[] { this.owner, "killed" }, typeof(MonoBehaviour));
            }
        }
        this.audio.Stop();
        // Buffered for other peers, while the local NetworkOwner is cleared directly after
        // AddDestructor.
        this.networkView.RPC("RemoveOwner", RPCMode.OthersBuffered);
        if (this.owner == Network.player)
        {
            this.BroadcastDetachCamera();
        }
        else
        {
            this.networkView.RPC("BroadcastDetachCamera", this.owner);
        }
        this.AddDestructor();
        // Sent without buffering, unlike RemoveOwner, so only peers connected now add the
        // destructor.
        this.networkView.RPC("AddDestructor", RPCMode.Others);
        ((NetworkOwner)this.GetComponent(typeof(NetworkOwner))).RemoveOwner();
        UnityRuntimeServices.Invoke(this.spawn, "UpdateScoreboard", new object[0], typeof(MonoBehaviour));
    }

    [RPC]
    public virtual void AddDestructor()
    {
        object destructor = this.gameObject.AddComponent(typeof(NetworkTimedObjectDestructor));
        // The destructor is created by type and its SetTimeOut method is called by name with 60.
        UnityRuntimeServices.Invoke(destructor, "SetTimeOut", new object[] { 60 }, typeof(MonoBehaviour));
    }

    [RPC]
    public virtual void BroadcastDetachCamera()
    {
        // DontRequireReceiver lets parts without a RemoveCamera method ignore the message.
        this.transform.root.BroadcastMessage("RemoveCamera", SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Each flag changes only on a transition, and every change sends the full six-value snapshot,
    /// so several changes in one frame send several RPCs, the last one carrying the final state.
    /// </summary>
    public virtual void CheckStatus()
    {
        // op_Member reports whether the key occurs anywhere in damageList.
        bool mobileDamaged = RuntimeServices.op_Member("mobile", this.damageList);
        bool turretDamaged = RuntimeServices.op_Member("turret", this.damageList);
        bool canShootDamaged = RuntimeServices.op_Member("canshoot", this.damageList);
        bool fuelLeaking = RuntimeServices.op_Member("fuelleak", this.damageList);
        bool rightTrackDamaged = RuntimeServices.op_Member("righttrack", this.damageList);
        bool leftTrackDamaged = RuntimeServices.op_Member("lefttrack", this.damageList);
        if (mobileDamaged && this.mobile)
        {
            this.mobile = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!mobileDamaged && !this.mobile && (this.fuelAmount > 0f))
        {
            this.mobile = true;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        if (turretDamaged && this.turretMobile)
        {
            this.turretMobile = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!turretDamaged && !this.turretMobile)
        {
            this.turretMobile = true;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        // Exact float equality holds here because fuelConsumption is only assigned
        // originalConsumption, its triple, or copies of those through SetStatus. A leak raises it
        // from 0.1 to 0.3, and removing "fuelleak" restores it to 0.1.
        if (fuelLeaking && (this.fuelConsumption == this.originalConsumption))
        {
            this.fuelConsumption = this.originalConsumption * 3f;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!fuelLeaking && (this.fuelConsumption != this.originalConsumption))
        {
            this.fuelConsumption = this.originalConsumption;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        if (canShootDamaged && this.canShoot)
        {
            this.canShoot = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!canShootDamaged && !this.canShoot)
        {
            this.canShoot = true;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        if (rightTrackDamaged && this.rightTrackMobile)
        {
            this.rightTrackMobile = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!rightTrackDamaged && !this.rightTrackMobile)
        {
            this.rightTrackMobile = true;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        if (leftTrackDamaged && this.leftTrackMobile)
        {
            this.leftTrackMobile = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        else if (!leftTrackDamaged && !this.leftTrackMobile)
        {
            this.leftTrackMobile = true;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
        // This check comes last so an empty tank overrides the mobile restore above. It resends
        // SetStatus on every server frame while fuel stays at or below zero.
        if (!(this.fuelAmount > 0f))
        {
            this.mobile = false;
            this.networkView.RPC("SetStatus", RPCMode.Others, this.mobile, this.turretMobile, this.canShoot, this.fuelConsumption, this.rightTrackMobile, this.leftTrackMobile);
        }
    }

    [RPC]
    public virtual void SetStatus(bool mob, bool turMob, bool canSh, float fc, bool rt, bool lt)
    {
        this.mobile = mob;
        this.rightTrackMobile = rt;
        this.leftTrackMobile = lt;
        this.turretMobile = turMob;
        this.canShoot = canSh;
        this.fuelConsumption = fc;
    }

    public virtual void OnGotRepairKit()
    {
        this.AddRepairKit();
        // The kit is applied locally first, then on the other peers, so every copy's repairKits
        // and repair chaining stay in step.
        this.networkView.RPC("AddRepairKit", RPCMode.Others);
    }

    [RPC]
    public virtual void AddRepairKit()
    {
        this.repairKits++;
    }

    public virtual void OnGotFuel()
    {
        this.AddFuel();
        this.networkView.RPC("AddFuel", RPCMode.Others);
    }

    [RPC]
    public virtual void AddFuel()
    {
        // Adds 50 with no upper limit, so a full starting tank of 100 becomes 150.
        this.fuelAmount += 50;
    }

    [RPC]
    public virtual void DestroyThis()
    {
        UnityEngine.Object.Destroy(this.gameObject);
    }
}
