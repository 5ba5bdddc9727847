/*
 * Resolves a projectile's hits ahead of the physics step. Each FixedUpdate it raycasts the
 * distance the bullet will travel, sorts the hits nearest first, and decides per hit between
 * penetrating and ricocheting by comparing an angle-scaled impact value with the target's armor.
 * Penetrated colliders are ignored so the bullet passes through. A ricochet halts this tracing
 * until OnCollisionExit clears both flags. Striking the terrain ends the bullet, and the server
 * spawns a ground effect.
 */
using System;
using UnityEngine;
using Boo.Lang.Runtime;
using UnityScript.Lang;
using Array = UnityScript.Lang.Array;

[System.Serializable]
public class bullet : MonoBehaviour
{
	
	/// <summary>
	/// Set once any armor is pierced; it decides where the penetration effect appears and whether a
	/// later ricochet destroys the bullet.
	/// </summary>
	bool penetrated = false;
	/// <summary>
	/// While true, FixedUpdate does no raycasting; only OnCollisionExit resets it.
	/// </summary>
	bool ricochet = false;
	public NetworkPlayer owner;
	public Transform pen;
	public Transform sparks;
	public Transform groundHitEffect;
	public int penetrationAbility = 50;
	public virtual void FixedUpdate()
	{
		if (!ricochet)
		{
			//do a raycast to see if it hit something
			RaycastHit[] _hits;
			// Ray length is the distance covered in one physics step, so only hits the bullet is
			// about to reach are found.
			_hits = Physics.RaycastAll(this.rigidbody.position,this.rigidbody.velocity,this.rigidbody.velocity.magnitude * Time.deltaTime);
			
			Array _hitsByDistance = this.ArrangeHitsByDistance(_hits);
			
			for(int i = 0; i < _hitsByDistance.length; i++)
			{
				object hit = _hitsByDistance[i];
				object armorComponent = null;
				object armor =  null;
				object targetVelocity = null;
				// Any failure reading the armor component, its value or the target's rigidbody
				// velocity skips this hit.
				try
				{
					armorComponent = UnityRuntimeServices.Invoke(RuntimeServices.GetProperty(hit, "collider"), "GetComponent", new object[] {typeof(armor)}, typeof(MonoBehaviour));
					armor = RuntimeServices.GetProperty(armorComponent, "a");
					targetVelocity = RuntimeServices.InvokeBinaryOperator("op_Subtraction", this.rigidbody.velocity, RuntimeServices.GetProperty(RuntimeServices.GetProperty(RuntimeServices.GetProperty(hit, "collider"), "attachedRigidbody"), "velocity"));
				}
				catch (Exception) { continue; }
				// Maps the angle between surface normal and travel direction to 0..1: a head-on
				// hit gives 180°, so (180-90)/90 = 1, and a grazing hit at 90° gives 0.
				float anglez = ((Vector3.Angle((Vector3)RuntimeServices.GetProperty(hit, "normal"), this.rigidbody.velocity)) - 90)/90;
				// Impact value scaled by that angle, e.g. mass 2 at speed 100 head-on gives
				// 0.5*2*100*1 = 100, which then must exceed the armor value.
				float force  = 0.5f * this.rigidbody.mass * this.rigidbody.velocity.magnitude * anglez;
				if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_GreaterThan", force, armor)))
				{
					//penetrated
					if (!penetrated || (penetrated && i == _hitsByDistance.length - 1))
						if (Network.isServer)
							Network.Instantiate(pen, (Vector3)RuntimeServices.GetProperty(hit, "point"), this.rigidbody.rotation, 0);
					// Set after the effect check, so only the first pierced hit, or the last hit
					// in a run of further penetrations, spawns an effect.
					penetrated = true;
					print(RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.InvokeBinaryOperator("op_Addition", RuntimeServices.op_Addition(force, " vs "), armor), " = "), RuntimeServices.GetProperty(RuntimeServices.GetProperty(hit, "collider"), "name")), " penetrated "), RuntimeServices.GetProperty(hit, "distance")));
					// Credits the bullet's owner as the last hitter on the struck vehicle's
					// DamageHandler.
					if (RuntimeServices.ToBool(RuntimeServices.Invoke(RuntimeServices.GetProperty(RuntimeServices.GetProperty(hit, "transform"), "root"), "GetComponent", new object[] {typeof(DamageHandler)})))
						RuntimeServices.SetProperty(RuntimeServices.Invoke(RuntimeServices.GetProperty(RuntimeServices.GetProperty(hit, "transform"), "root"), "GetComponent", new object[] {typeof(DamageHandler)}), "previousHitter", owner);
					UnityRuntimeServices.Invoke(armorComponent, "SendMessage", new object[] {"PenetratingHit"}, typeof(MonoBehaviour));
					// Together with the ignoreArray entry below, this lets the bullet carry on
					// through the pierced collider.
					if (RuntimeServices.ToBool(RuntimeServices.GetProperty(RuntimeServices.GetProperty(hit, "collider"), "active")))
						Physics.IgnoreCollision((Collider)RuntimeServices.Coerce(this.collider, typeof(Collider)), (Collider)RuntimeServices.Coerce(RuntimeServices.GetProperty(hit, "collider"), typeof(Collider)));
					//ignore this hit, so it goes through
					UnityRuntimeServices.Invoke(RuntimeServices.GetProperty(this.GetComponent(typeof(DontGoThroughThings)), "ignoreArray"), "Add", new object[] {RuntimeServices.GetProperty(hit, "collider")}, typeof(MonoBehaviour));
					//slow it down based on how strong it has penetrated into the armor
					if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_GreaterThan", armor, penetrationAbility)))
						this.rigidbody.velocity = (Vector3)RuntimeServices.InvokeBinaryOperator("op_Multiply", this.rigidbody.velocity, RuntimeServices.InvokeBinaryOperator("op_Division", penetrationAbility, armor));
				}
				else
				{
					//ricochet
					if (!penetrated)
						if (Network.isServer)
							Network.Instantiate(sparks, (Vector3)RuntimeServices.GetProperty(hit, "point"), this.rigidbody.rotation, 0);
					// Stops raycasting in later steps, so the physics bounce plays out until the
					// contact ends.
					ricochet = true;
					UnityRuntimeServices.Invoke(armorComponent, "SendMessage", new object[] {"GlancingHit"}, typeof(MonoBehaviour));
					// A bullet that already pierced something and then glances off is removed at
					// once.
					if (penetrated)
						UnityEngine.Object.Destroy(this.gameObject, 0f);
					// Hits beyond a ricochet are not processed.
					break;
				}
			}
		}
	}
	
	public virtual void OnCollisionEnter(Collision collision)
	{
		// Only a collider named exactly Terrain ends the bullet here.
		if (RuntimeServices.EqualityOperator(RuntimeServices.GetProperty(collision.collider, "name"), "Terrain"))
		{
			if (Network.isServer)
			{
				Vector3 N = collision.contacts[0].normal;
				Vector3 T = new Vector3(1,1,1);
				// A helper vector must not be parallel to the normal, or the cross product below
				// would be zero; (1,1,1) is rerolled only when the normal lies exactly along it.
				while (Vector3.Angle(N, T) == 0)
				{ T = new Vector3(UnityEngine.Random.value * 100, UnityEngine.Random.value * 100, UnityEngine.Random.value * 100); }
				Vector3 B = Vector3.Cross(N,T);
				B = B.normalized;
				Quaternion randRot = Quaternion.identity;
				// The effect faces along the surface normal, with its up axis perpendicular to it.
				randRot.SetLookRotation(N,B);
				// Slow impacts, at 30 units per second or less, leave no ground effect.
				if ((this.rigidbody.velocity.magnitude > 30))
					Network.Instantiate(groundHitEffect, collision.contacts[0].point, randRot, 0);
			}
			// Child objects are detached so they outlive the bullet's destruction.
			this.transform.DetachChildren();
			UnityEngine.Object.Destroy(this.gameObject);
		}
	}

	public virtual void OnCollisionExit()
	{
		// Re-enables DontGoThroughThings and clears both flags so the next contact is traced
		// afresh.
		RuntimeServices.SetProperty(this.GetComponent(typeof(DontGoThroughThings)), "activated", true);;
		this.ricochet = false;
		this.penetrated = false;
	}

	/// <summary>
	/// Sorts by selection: each pass scans the remaining hits for the smallest distance, removes it
	/// and appends it. Ties keep the earlier hit first, and an empty input returns an empty list.
	/// </summary>
	public virtual Array ArrangeHitsByDistance(RaycastHit[] rawHits)
	{
		Array new_hits = new Array();
		foreach (RaycastHit rawHit in rawHits)
		{
			new_hits.Push(rawHit);
		}
		Array ordered_hits = new Array();
		int hitCount = new_hits.length;
		while (ordered_hits.length < hitCount)
		{
			RaycastHit closest = (RaycastHit)new_hits[0];
			int closest_i = 0;
			for (int i = 0; i < new_hits.length; i++)
			{
				if (RuntimeServices.ToBool(RuntimeServices.InvokeBinaryOperator("op_LessThan", RuntimeServices.GetProperty(new_hits[i], "distance"), closest.distance)))
				{
					closest = (RaycastHit)new_hits[i];
					closest_i = i;
				}
			}
			new_hits.RemoveAt(closest_i);
			ordered_hits.Add(closest);
		}
		return ordered_hits;
	}
}
