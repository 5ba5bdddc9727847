/*
 * Holds a public float a of 100 beside two empty hit handlers.
 */
using UnityEngine;

public class armor : MonoBehaviour {
 public float a= 100;

 public void PenetratingHit () {
 
 }
 public void GlancingHit () {
 
 }
}
