using UnityEngine;

public class WheelRotater : MonoBehaviour {

 // Update is called once per frame
 public void Update (){
 
    // Spins about local x by the hull's forward speed each frame.
    Vector3 localVelocity = transform.root.InverseTransformDirection( transform.root.rigidbody.velocity );
 transform.Rotate(Vector3.right,localVelocity.z);

 }
}
