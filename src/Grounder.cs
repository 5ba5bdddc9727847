/*
 * Sets grounded when a trigger collider is entered and clears it on exit.
 */
using UnityEngine;

public class grounder : MonoBehaviour {
 public bool grounded= false;
 public void OnTriggerEnter ( Collider  col  ){
 grounded = true;
 
 }
 public void OnTriggerExit ( Collider col ){
 grounded = false;
 
 
 }
}
