/*
 * Swaps a part's mesh when a DamageMesh or RepairMesh message carries this part's damageTarget
 * string. Start caches the mesh in use first, so a repair restores that mesh.
 */
using System;
using Boo.Lang.Runtime;
using UnityEngine;

[Serializable]
public class DisplayDamage : MonoBehaviour
{
    public Mesh damageMesh;
    public string damageTarget;
    private Mesh originalMesh;

    public virtual void Start()
    {
        this.originalMesh = (Mesh) RuntimeServices.Coerce(RuntimeServices.GetProperty(this.transform.GetComponent(typeof(MeshFilter)), "mesh"), typeof(Mesh));
    }

    public virtual void DamageMesh(object damage)
    {
        // Uses string equality, so every part whose damageTarget equals the message reacts, and
        // all others ignore it.
        if (RuntimeServices.EqualityOperator(damage, this.damageTarget))
        {
            RuntimeServices.SetProperty(this.transform.GetComponent(typeof(MeshFilter)), "mesh", this.damageMesh);
        }
    }

    public virtual void RepairMesh(object damage)
    {
        if (RuntimeServices.EqualityOperator(damage, this.damageTarget))
        {
            RuntimeServices.SetProperty(this.transform.GetComponent(typeof(MeshFilter)), "mesh", this.originalMesh);
        }
    }
}
