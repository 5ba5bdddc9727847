using UnityEngine;

/// <summary>
/// Stops a rigidbody from tunnelling through colliders when it moves farther than its smallest
/// extent in one physics step.
/// </summary>
public class DontGoThroughThings : MonoBehaviour {
 
	public bool activated = true;
 
	public LayerMask layerMask; //make sure we aren't in this layer
	public float skinWidth = 0.1f; //probably doesn't need to be changed
 
	private float minimumExtent;
	private float partialExtent;
	private float sqrMinimumExtent;
	private Vector3 previousPosition;
	private Rigidbody myRigidbody;
 
	public global::System.Collections.Generic.List<Collider> ignoreArray = new global::System.Collections.Generic.List<Collider>(); // I use this for an internal layer mask

	//initialize values
	void Awake() {
		myRigidbody = rigidbody;
	    previousPosition = myRigidbody.position;
	    // The smallest of the three bounds extents sets the step length beyond which a collider
	    // could be skipped.
	    minimumExtent = Mathf.Min (Mathf.Min (collider.bounds.extents.x, collider.bounds.extents.y), collider.bounds.extents.z);
	    // With skinWidth 0.1 and extent 2, the body is put back 1.8 units before the hit point.
	    partialExtent = minimumExtent * (1.0f - skinWidth);
	    sqrMinimumExtent = minimumExtent*minimumExtent;
	}
 
	//check for fast objects (at least, faster than the smallest extent of their collider)
	void FixedUpdate() {
	    //make sure we are moving fast enough to actually calculate
	    if((previousPosition - myRigidbody.position).sqrMagnitude > sqrMinimumExtent && activated == true) {
	        Vector3 movementThisStep = myRigidbody.position - previousPosition;
	        float movementMagnitude = movementThisStep.magnitude;
	 
	        // Casts from last step's position along the movement so anything crossed during the
	        // step is found.
	        RaycastHit[] hits = Physics.RaycastAll (previousPosition, movementThisStep, movementMagnitude, layerMask.value);
	 
	        //return sorted list of hits by distance
	        global::System.Collections.Generic.List<RaycastHit> sortedHits = ArrangeHitsByDistance(hits);

			// The loop has no end condition; reading past the last hit throws and the catch ends
			// it, including when there are no hits.
			for (int i = 0; ; i++)
			{
				try
				{
					RaycastHit hit = sortedHits[i];
					// Colliders in ignoreArray are skipped so the nearest other hit is used.
					if (ignoreArray.Contains (hit.collider)) { continue; }
					myRigidbody.position = hit.point - (movementThisStep / movementMagnitude) * partialExtent;
					break;
				}
				catch (System.Exception)
				{
					break;
				}
			}
	    }
	 
	    // Stored after any correction, so the next cast starts from the corrected position.
	    previousPosition = myRigidbody.position;
	}
 
	//selection sort - lazy's version
	public global::System.Collections.Generic.List<RaycastHit> ArrangeHitsByDistance(RaycastHit[] rawHits) {
		global::System.Collections.Generic.List<RaycastHit> stack = new global::System.Collections.Generic.List<RaycastHit>();
		foreach(RaycastHit h in rawHits) { stack.Add(h); }
	 
		global::System.Collections.Generic.List<RaycastHit> final = new global::System.Collections.Generic.List<RaycastHit>();
		int length = stack.Count;
	 
		while (final.Count < length) {
			RaycastHit h = stack[0];
			int i = 0;
			for(int x = 0; x < stack.Count; x++) {
				RaycastHit y = stack[x];
				if(y.distance < h.distance) {
					h = stack[x];
					i = x;
				}
			}
	 
	        stack.RemoveAt (i);
	        final.Add (h);
	    }
		return final;
	}
}
