using System;
using UnityEngine;

[System.Serializable]
public class camera : MonoBehaviour
{
	public Transform exTank;
	
	public virtual void RemoveCamera()
	{
		exTank = this.transform.parent;//get parent
		this.transform.parent = null;//remove parent, so the camera doesnt get destroyed with the vehicle
		// Moves 5 up and 10 back along the camera's own axes before aiming at the tank.
		this.transform.position = this.transform.position + this.transform.up * 5 - this.transform.forward * 10;
		this.transform.LookAt(exTank);
	}

	public virtual void Update()
	{
		// Tracks the old tank only after being detached from it.
		if (this.transform.parent == null)
			this.transform.LookAt(exTank);
	}
}
