/*
 * Scrolls a track material's texture every frame from the root rigidbody's motion, so the track
 * surface appears to move. Forward speed and yaw rate are read in the root's local frame. Each one
 * shifts the main texture's y offset, which is wrapped back by one whenever it would pass 1 or -1.
 * The bump map then copies the resulting y offset.
 */
using UnityEngine;

public class TrackAnimator : MonoBehaviour {
 public Material mat;
 /// <summary>
 /// Multiplies the yaw-rate term; zero leaves forward speed as the only driver of the scroll.
 /// </summary>
 public int side;
 public float trackSpeed= 0.001f;
 // Use this for initialization
 public void Awake (){
 
 // Reading renderer.material gives this renderer its own material instance, so each track's offset
 // changes independently.
 mat = this.renderer.material;
 
 }
 
 // Update is called once per frame
 public void Update (){
 
 
    // Converting to the root's local frame makes z the forward speed and y the yaw rate whatever
    // the heading.
    Vector3 localAngVel = transform.root.InverseTransformDirection( transform.root.rigidbody.angularVelocity );  
    Vector3 localVelocity = transform.root.InverseTransformDirection( transform.root.rigidbody.velocity );        
    
 
 //track 1
 
 
  if( mat.mainTextureOffset.y - localVelocity.z * trackSpeed > 1 ){
  
     // Subtracting 1 keeps the offset near the -1 to 1 range; e.g. y 0.9, velocity z -200,
     // trackSpeed 0.001 gives 1.1, stored as 0.1.
     mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localVelocity.z * trackSpeed-1) ;
    
    }
    else{
    if( mat.mainTextureOffset.y - localVelocity.z * trackSpeed < -1){
     mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localVelocity.z * trackSpeed+1) ;
     }
     else{
    mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localVelocity.z * trackSpeed);
    }
   }
   
   
   
   //track 2
   
   
   
  if( mat.mainTextureOffset.y - localAngVel.y *trackSpeed*side *2 > 1 ){
   // Turning adds a second shift of yaw times trackSpeed times side times two, wrapped the same
   // way.
   mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localAngVel.y * trackSpeed*side *2-1) ;
   
   }
   else{
       if( mat.mainTextureOffset.y - localAngVel.y *trackSpeed*side *2 <-1 ){
   mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localAngVel.y * trackSpeed*side *2+1) ;
   
   }
   else{
   mat.mainTextureOffset = new Vector2(mat.mainTextureOffset.x, mat.mainTextureOffset.y - localAngVel.y * trackSpeed*side *2);
   }
   }
   
   
   
   // The normal map follows the y offset only, with x pinned to 0.
   mat.SetTextureOffset ("_BumpMap", new Vector2(0,mat.mainTextureOffset.y)); 
 
 }
 
}
