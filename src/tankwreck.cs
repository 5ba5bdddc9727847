/*
 * On the server only, spawns a networked turret wreck at turretPos and launches it with a random,
 * mostly upward velocity and random spin. The hull and the turret each get a
 * NetworkTimedObjectDestructor set to timeOut.
 */
using UnityEngine;

public class tankwreck : MonoBehaviour {
 public Transform turretwreck;
 public Transform turretPos;
 private Transform tw;
 public int timeOut= 60;
 public void Awake (  ){
 if(Network.isServer){
      
       tw= (Transform)Network.Instantiate(turretwreck, turretPos.position, turretPos.rotation,0);
       // Upward speed falls between 30 and 50; the integer Random.Range(-10,10) gives -10 to 9 for
       // the other components.
       Vector3 turretV =   transform.up*(Random.value*20+30)+transform.right*(Random.Range(-10,10))+transform.forward*(Random.Range(-10,10));
       Vector3 turretAV =  transform.up*(Random.Range(-10,10))+transform.right*(Random.Range(-10,10))+transform.forward*(Random.Range(-10,10));
         tw.rigidbody.velocity = turretV;
         tw.rigidbody.angularVelocity = turretAV;

       ((NetworkTimedObjectDestructor)gameObject.AddComponent(typeof (NetworkTimedObjectDestructor))).SetTimeOut(timeOut);
       ((NetworkTimedObjectDestructor)tw.gameObject.AddComponent(typeof (NetworkTimedObjectDestructor))).SetTimeOut(timeOut);
     
     }

 }
 
 
}
