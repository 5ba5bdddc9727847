using UnityEngine;
using System;

[System.Serializable]
public class TankController : MonoBehaviour {
	// game objects
	private Transform tur;//current turret
	private Transform bar;//current barrel
	private DamageHandler handler;//damage handler
	private GUIHandler gui;
	private Transform leftTrack;
	private Transform rightTrack;


	//physics components
	private Transform myTransform;
	private Rigidbody myRigidbody;
	//determines whether vehicle can move
	private bool grounded = false;
	
	//tank attributes
	// Slot for engineForce as F = ma
	public float engineForce= 50000; // engineForce
	public float brakingForce = 20; // braking
	public int maxSpeed = 10;	// top speed


	//input variables
	private float lastClientHInput = 0;
	private float lastClientVInput = 0;
	private float lastClientMouseX = 0;
	private float lastClientMouseY = 0;
	private bool  lastClientFireInput = false;
	private bool lastClientNextWeaponInput = false;
	/// <summary>
	/// Set only by SendInput; Update and FixedUpdate drive the tank from these on every peer that
	/// received them.
	/// </summary>
	private float serverHInput = 0;
	private float serverVInput = 0;
	private float serverMouseX = 0;
	private float serverMouseY = 0;
	private bool  serverFireInput = false;
	private bool  serverNextWeaponInput = false;
	private bool  serverRepairInput = false;
	
	//client ownership
	public NetworkPlayer owner;
	public string ownerStr;

	//camera
	public Transform camPos; 
	private Transform myCamera;
	private bool zoomed = false;

	//rotation of server's turret and barrel
	private Vector3 realPos;
	private Quaternion realRot;
	private Quaternion realTurRot;
	private Quaternion realBarRot;
	
	//rotation speed
	float turRotSpeed = 0f;
	float barRotSpeed = 0f;
	
	public float turDrag = 0.2f;
	public float barrelDrag = 0.2f;

	public float turretSpeedFactor = 20;
	public float barrelSpeedFactor = 20;
	
	/// <summary>
	/// Remote tanks are shown 0.1 s in the past so that two buffered states usually surround the
	/// playback time.
	/// </summary>
	public float m_InterpolationBackTime = 0.1f;
	public float m_ExtrapolationLimit = 0.5f;
	
	// the buffered transform states
	public State[] m_BufferedState = new State[20]; 
	private int m_TimestampCount;
	
	// multiple weapons
	public Weapon[] weapons = new Weapon[1];
	private int weaponPointer = 0;
	public Weapon currentWeapon;
	
	// audio
	public AudioClip engineSound;
	public float engineIdlePitch;
	public float engineMaxPitch;
	public float enginePitchChangeSpeed;
	public float engineVolume;
	public float trackPitchMultiplier = 0.1f;
	private float leftTrackMinPitch;
	private float rightTrackMinPitch;
	
	//animation
	private int shotFiredOnFrame = 0;

	// Use this for initialization
	public void Start (){
		// get components
		myTransform = transform;
		// Cached here for FixedUpdate and Fire.
		myRigidbody = rigidbody;
	}
	
	/// <summary>
	/// Awake runs before Start, so it uses transform directly. It needs at least one entry in
	/// weapons, a Turret child that has a Barrel, both track children with AudioSources, and
	/// DamageHandler and GUIHandler on the root.
	/// </summary>
	public void Awake(){
		// initial assignments

		currentWeapon = weapons[weaponPointer];
		
		//get components
		handler = transform.root.GetComponent("DamageHandler") as DamageHandler;
		tur = transform.Find("Turret");
		bar = tur.Find("Barrel");
		gui = transform.root.GetComponent("GUIHandler") as GUIHandler;
		gui.currentWeapon = currentWeapon;
		leftTrack = transform.Find("Track_Left");
		rightTrack = transform.Find("Track_Right");
		// The starting track pitch is kept as the floor that rpm-based pitch is added to.
		leftTrackMinPitch = (leftTrack.audio.pitch);
		rightTrackMinPitch = (rightTrack.audio.pitch);

		//audio
		audio.pitch = engineIdlePitch;
		audio.clip = engineSound;
		audio.loop = true;
		audio.Play();
	}
	
	public void OnSetOwner () {
		//get owner
		owner = GetComponent<NetworkOwner>().owner;
		ownerStr = GetComponent<NetworkOwner>().ownerStr;
		
		//set camera and angular physics for owner only
		if (owner == Network.player && ownerStr != String.Empty) {
			Transform myCamera = GameObject.Find("camera").transform;
			myCamera.position = camPos.position;
			myCamera.rotation = camPos.rotation;

			//disable audio for owner only
			audio.volume = 0.0f;

			// set parent
			myCamera.parent = camPos;
		}
	}
	
	// Update is called once per frame
	public void Update (){
		bool zoomInput = false;
		
		// get input from owner
		if (owner != null) {
			// get axes
			if (owner == Network.player && ownerStr == owner.ToString()) {
				float clientHInput = Input.GetAxis("Horizontal");//get horizontal movement input - 1 on right -1 on left
				float clientVInput = Input.GetAxis("Vertical");//get vertical movement input 1 forward -1 back
				
				float clientMouseX = Input.GetAxis("Mouse X");//rotate turret and barrel
				float clientMouseY = Input.GetAxis("Mouse Y");
				
				bool fireInput = Input.GetButton("Fire");//fire input
				bool nextWeaponInput = Input.GetButtonDown("Next Weapon");
				
				bool repairInput = Input.GetButtonDown("Repair");
				
				zoomInput = Input.GetButtonDown("Zoom");
				
				
				//send input to server only if it changed
				if (lastClientHInput != clientHInput || lastClientVInput != clientVInput || 
				    lastClientMouseX != clientMouseX || lastClientMouseY != clientMouseY || 
				    lastClientFireInput != fireInput || nextWeaponInput || repairInput) {
	
					// local update on server
					SendInput(clientHInput,clientVInput,clientMouseX,clientMouseY,fireInput,nextWeaponInput,repairInput);
					
					if (Network.isClient) //send update to server if client owns it but is not the server
						networkView.RPC("SendInput",RPCMode.Server,clientHInput,clientVInput,clientMouseX,clientMouseY,fireInput,nextWeaponInput,repairInput);  

					//update last inputs
					lastClientHInput = clientHInput;
					lastClientVInput = clientVInput;
					lastClientMouseX = clientMouseX;
					lastClientMouseY = clientMouseY;
					
					lastClientFireInput = fireInput;
					lastClientNextWeaponInput = nextWeaponInput;
				} // end if inputs changed
			} // end if local player

		}
		
			// Only the server decides a shot and gates it on reload time; the RPC makes other
			// peers spawn the same shot locally.
			if (serverFireInput && handler.canShoot && Time.time > currentWeapon.nextShot && currentWeapon.ammo > 0 && Network.isServer) {
				currentWeapon.nextShot = Time.time + currentWeapon.loadingTime;
				Fire ();
				networkView.RPC ("Fire", RPCMode.Others);
			}
			
			if (serverNextWeaponInput && Network.isServer) {
				nextWeapon();
				networkView.RPC("nextWeapon", RPCMode.Others);
			}
			
			if (zoomInput) {
				if(!zoomed) {
					camPos.GetComponentInChildren<Camera>().fieldOfView = 30;
					zoomed = true;
				}
				else {
					camPos.GetComponentInChildren<Camera>().fieldOfView = 70;
					zoomed = false;
				}
			}
			if (serverRepairInput) {
				StartRepair();
				networkView.RPC("StartRepair", RPCMode.Others);
			}
		
		//Update engine audio
		if (serverVInput != 0 || serverHInput != 0) {
			audio.volume = engineVolume;
			if (audio.pitch < engineMaxPitch)
				audio.pitch = audio.pitch + enginePitchChangeSpeed * Time.deltaTime;
		}
		else if (audio.pitch > engineIdlePitch)
			audio.pitch = audio.pitch - enginePitchChangeSpeed * Time.deltaTime;
		
		//check if moving
		WheelCollider[] lwc = leftTrack.GetComponentsInChildren<WheelCollider>();
		WheelCollider[] rwc = rightTrack.GetComponentsInChildren<WheelCollider>();
		float maxLeftRPM = 0;
		float maxRightRPM = 0;
		foreach (var wheel in lwc) {
			if(Mathf.Abs(wheel.rpm) > maxLeftRPM) {
				maxLeftRPM = Mathf.Abs(wheel.rpm);
			}
		}
		foreach (var wheel in rwc) {
			if(Mathf.Abs(wheel.rpm) > maxRightRPM) {
				maxRightRPM = Mathf.Abs(wheel.rpm);
			}
		}
		
		//Update Audio sources
		//Left Track
		if(maxLeftRPM > 0.1f) { //moving
			if (!leftTrack.audio.isPlaying) {
				leftTrack.audio.Play();
			}
			// Pitch grows linearly from the pitch set at Awake, e.g. multiplier 0.1 at 50 rpm adds
			// 5.
			leftTrack.audio.pitch = trackPitchMultiplier * maxLeftRPM + leftTrackMinPitch;
		}
		else { //not moving
		    if (leftTrack.audio.isPlaying) {
				leftTrack.audio.Stop();
			}
		}
		//Right track
		if(maxRightRPM > 0.1f) { //moving
			if (!rightTrack.audio.isPlaying) {
				rightTrack.audio.Play();
			}
			rightTrack.audio.pitch = trackPitchMultiplier * maxRightRPM + rightTrackMinPitch;
		}
		else { //not moving
		    if (rightTrack.audio.isPlaying) {
				rightTrack.audio.Stop();
			}
		}

		
		// Rotate turret on local axis
		if (serverMouseX != 0 && handler.turretMobile)
			turRotSpeed = turRotSpeed + serverMouseX;// swivelspeed here
		// Drag is applied per frame: at 0.2 the speed falls to 80% each frame, e.g. 1, 0.8, 0.64,
		// so the decay depends on frame rate.
		turRotSpeed -= turRotSpeed * turDrag;
		tur.Rotate (Vector3.up, turRotSpeed * turretSpeedFactor * Time.deltaTime);
		
		// Rotate barrel on local X
		if (serverMouseY != 0)
			barRotSpeed = barRotSpeed - serverMouseY;
		barRotSpeed -= barrelDrag*barRotSpeed;
		bar.Rotate(Vector3.right * barRotSpeed * Time.deltaTime * barrelSpeedFactor);
		
		// keep barrel from dropping to zero in local X
		if (bar.localEulerAngles.x > 10 && bar.localEulerAngles.x < 315)
			bar.Rotate(Vector3.right * (barRotSpeed * -1) * Time.deltaTime * barrelSpeedFactor);// moves barrel up 
		
		// use gas if moving
		if (serverVInput != 0 || (serverVInput != 0 && serverHInput != 0) || serverHInput != 0)
				if (handler.fuelAmount > 0) handler.fuelAmount -= (handler.fuelConsumption * Time.deltaTime);
		
		/*------------INTERPOLATION OF REMOTE TANKS-----------*/
		if (Network.isClient)
		{ 
			// This is the target playback time of the rigid body
			float interpolationTime = (float)(Network.time - m_InterpolationBackTime);
			// Use interpolation if the target playback time is present in the buffer
			if (m_BufferedState[0].timestamp > interpolationTime)
			{
				for (int i = 0; i < m_TimestampCount; i++)
				{
					// The buffer holds the newest state in slot 0, so this picks the first state
					// at or before the playback time. If none is that old, the oldest filled slot
					// is used; rhs is then one slot newer, and at i == 0 both sides are the same
					// state.
					if (m_BufferedState[i].timestamp <= interpolationTime || i == m_TimestampCount - 1)
					{
						// The state one slot newer (<100ms) than the best playback state
						State rhs = m_BufferedState[Mathf.Max(i - 1, 0)];
						// The best playback state (closest to 100 ms old (default time))
						State lhs = m_BufferedState[i];
						
						// Use the time between the two slots to determine if interpolation is necessary
						float length = rhs.timestamp - lhs.timestamp;
						float t = 0.0f;
						// As the time difference gets closer to 100 ms t gets closer to 1 in 
						// which case rhs is only used
						// Example:
						// Time is 10.000, so sampleTime is 9.900 
						// lhs.time is 9.910 rhs.time is 9.980 length is 0.070
						// t is 9.900 - 9.910 / 0.070 = 0.14. So it uses 14% of rhs, 86% of lhs
						if (length > 0.0001f)
							t = (interpolationTime - lhs.timestamp) / length;
						
						// if t=0 => lhs is used directly
						transform.localPosition = Vector3.Lerp(lhs.pos, rhs.pos, t);
						transform.localRotation = Quaternion.Slerp(lhs.rot, rhs.rot, t);

						rigidbody.velocity = Vector3.Lerp(lhs.velocity, rhs.velocity, t);
						rigidbody.angularVelocity = Vector3.Lerp(lhs.angularVelocity, rhs.angularVelocity, t);

						tur.rotation = Quaternion.Slerp(lhs.turRot, rhs.turRot, t);
						bar.rotation = Quaternion.Slerp(lhs.barRot, rhs.barRot, t);
						
						// Returning here skips the extrapolation branch; nothing else in Update
						// runs after this block.
						return;
					}
				}
			}
			else
			{ // Use extrapolation
				State latest = m_BufferedState[0];
				
				float extrapolationLength = interpolationTime - latest.timestamp;
				// Don't extrapolation for more than 500 ms, you would need to do that carefully
				if (extrapolationLength < m_ExtrapolationLimit)
				{
					// Angle in degrees = seconds × rad/s × Rad2Deg, e.g. 0.2 s at 1 rad/s gives
					// about 11.46 degrees about the angular velocity axis.
					float axisLength = extrapolationLength * latest.angularVelocity.magnitude * Mathf.Rad2Deg;
					Quaternion angularRotation = Quaternion.AngleAxis(axisLength, latest.angularVelocity);
					
					transform.position = latest.pos + latest.velocity * extrapolationLength; 
					transform.rotation = angularRotation * latest.rot;

					rigidbody.velocity = latest.velocity;
					rigidbody.angularVelocity = latest.angularVelocity;
				}
			}
		}
	}
	
	public void FixedUpdate () {
		//set movement values of tracks
		float leftTorque = 0;
		float rightTorque = 0;
		float brakeLeftTorque = brakingForce;
		float brakeRightTorque = brakingForce;
		
		// Forward and turn input are mixed per track and clamped to ±0.5, so each track gets at
		// most half of engineForce. For example, V = 1 and H = 1 give left 1.0 clamped to 0.5 and
		// right 0.
		float leftPower = serverVInput * 0.5f;
		float rightPower = serverVInput * 0.5f;
		
		leftPower += 0.5f * serverHInput;
		rightPower -= 0.5f * serverHInput;
		
		//make sure movement is within bounds
		if(leftPower > 0.5f) leftPower = 0.5f;
		if(leftPower < 0.5f *-1) leftPower = 0.5f *-1;
		if(rightPower > 0.5f) rightPower = 0.5f;
		if(rightPower < 0.5f *-1) rightPower = 0.5f *-1;
		
		if(!handler.leftTrackMobile) leftPower = 0;
		if(!handler.rightTrackMobile) rightPower = 0;
		if(!handler.mobile) {
			leftPower = 0;
			rightPower = 0;
		}
			
		leftTorque = leftPower*engineForce;
		rightTorque = rightPower*engineForce;
		
		// Braking fades as power rises: full brakingForce at zero power, half at ±0.5.
		brakeLeftTorque *= 1 - Mathf.Abs(leftPower);
		brakeRightTorque *= 1 - Mathf.Abs(rightPower);
		
		//air brake
		if(serverHInput == 0) { 
			// With no turn input, yaw rate raises the brake on one side and lowers it on the
			// other. The result can be negative.
			brakeLeftTorque += myRigidbody.angularVelocity.y * brakingForce;
			brakeRightTorque += myRigidbody.angularVelocity.y * -1 * brakingForce;
		}
		
		//Check speed and lessen torque accordingly so don't go faster than max speed
		Vector3 localVel = myTransform.InverseTransformDirection(myRigidbody.velocity);
		// Over maxSpeed, this track's drive is dropped and part of it, scaled by turn input, is
		// moved to the other track so turning still works.
		if((leftTorque > 0 && localVel.z > maxSpeed) || (leftTorque < 0 && localVel.z < maxSpeed*-1)) {
			rightTorque -= serverHInput*leftTorque;
			leftTorque = 0;
		}
		if((rightTorque > 0 && localVel.z > maxSpeed) || (rightTorque < 0 && localVel.z < maxSpeed*-1)) {
			leftTorque += serverHInput*rightTorque;
			rightTorque = 0;
		}

		WheelCollider[] wheelArray = leftTrack.GetComponentsInChildren<WheelCollider>();
		WheelCollider[] wheelArray2 = rightTrack.GetComponentsInChildren<WheelCollider>();
		bool anyWheelsMoving = false;
		bool leftWheelsDown = false;
		bool rightWheelsDown = false;

		//set braking and motor toruqes
		foreach(WheelCollider wc in wheelArray) {
			// Wheel rpm at twice maxSpeed: 2 × maxSpeed / wheel circumference gives revolutions
			// per second, × 60 gives rpm. For example, maxSpeed 10 and radius 0.5 give about 382
			// rpm.
			float speedlimit = 2*maxSpeed/(2*Mathf.PI*wc.radius) * 60;
			
			// Torque is applied below the limit, or whenever it pushes against the current spin
			// direction, so the tracks can always be driven back toward zero.
			if (wc.rpm < speedlimit || leftTorque < 0) {
				if(wc.rpm > speedlimit*-1 || leftTorque > 0) {
					wc.motorTorque = leftTorque;
				} else {
					wc.motorTorque = 0;
				}
			} else {
				wc.motorTorque = 0;
			}
			
			// Brake torque is only written while a wheel turns faster than 0.1 rpm; a stopped
			// wheel keeps whatever brake torque it had last.
			if(Mathf.Abs(wc.rpm) > 0.1f) {
				anyWheelsMoving = true;
				wc.brakeTorque = brakeLeftTorque;
			}
			
			if(wc.isGrounded) leftWheelsDown = true;
		}
		
		//set braking and motor torques
		foreach(WheelCollider wc in wheelArray2) {
			float speedlimit = 2*maxSpeed/(2*Mathf.PI*wc.radius) * 60;
			
			if(wc.rpm < speedlimit || rightTorque < 0) {
				if(wc.rpm > speedlimit*-1 || rightTorque > 0) {
					wc.motorTorque = rightTorque;
				} else {
					wc.motorTorque = 0;
				}
			} else {
				wc.motorTorque = 0;
			}
			
			if(Mathf.Abs(wc.rpm) > 0.1f) {
				anyWheelsMoving = true;
				wc.brakeTorque = brakeRightTorque;
			}
			if(wc.isGrounded) rightWheelsDown = true;
		}
		
		if(leftWheelsDown) {
			if (rightWheelsDown && anyWheelsMoving == false && serverVInput == 0 && serverHInput == 0) {
				// Sleeps only when both tracks touch the ground, no wheel turns and there is no
				// input. Recoil below wakes it again.
				myRigidbody.Sleep();
			}
		}
		
		//apply recoil
		if(shotFiredOnFrame > 0) {
			myRigidbody.WakeUp();
			myRigidbody.AddForceAtPosition(-currentWeapon.hardpoint.forward*currentWeapon.recoil,currentWeapon.hardpoint.position);
			shotFiredOnFrame--;
		}
	} // end FixedUpdate()

	/*---------FUNCTIONS FOR SERVER TO FIRE--------------*/
	[RPC]
	public void Fire () {
		// Ammo is checked again because this also runs by RPC on peers, whose ammo comes from
		// OnSerializeNetworkView.
		if(currentWeapon.ammo > 0) {
			Vector3 myshot = bar.TransformDirection (Vector3.forward); 
			GameObject temp = Instantiate(currentWeapon.bullet, currentWeapon.hardpoint.position, currentWeapon.hardpoint.rotation) as GameObject;
			Physics.IgnoreCollision(temp.collider, bar.collider);
			temp.rigidbody.velocity = myshot * currentWeapon.muzzleVelocity;
			temp.GetComponent<bullet>().owner = owner;
			currentWeapon.ammo--;
			
			Transform shotFlash;
			shotFlash = Instantiate(currentWeapon.fireEffect, currentWeapon.hardpoint.position, currentWeapon.hardpoint.rotation) as Transform;
			
			Vector3 localVel = myTransform.InverseTransformDirection(myRigidbody.velocity);
			
			ParticleEmitter emitter = shotFlash.GetComponent<ParticleEmitter>();
			Vector3 emitterVelocity = emitter.localVelocity;
			// Adds the tank's speed to the flash particles so the effect is not left behind a
			// moving tank.
			emitterVelocity.z = emitterVelocity.z + localVel.magnitude;
			emitter.localVelocity = emitterVelocity;
			
			shotFiredOnFrame = 7;
			
			bar.audio.PlayOneShot(currentWeapon.sound);
		}
	} // end Fire()
	
	/*---------FUNCTIONS FOR SERVER TO WEAPON CHANGE--------------*/
	[RPC]
	public void nextWeapon() {
		// Wraps to 0 after the last weapon; with a single weapon the pointer stays 0.
		if(weaponPointer < weapons.Length -1) weaponPointer++;
		else weaponPointer = 0;
		
		currentWeapon = weapons[weaponPointer];
		
		gui.currentWeapon = currentWeapon;
		
		// Clearing the flag stops Update from cycling weapons every frame while the last received
		// input still says true.
		serverNextWeaponInput = false;
	}
		
	/*---------FUNCTION TO RECEIVE INPUT VARS FROM CLIENT--------------*/
	[RPC]
	public void SendInput(float HInput, float VInput, float MouseX, float MouseY, bool fireInput, bool nextWeaponInput, bool repairInput) {
		serverHInput = HInput;
		serverVInput = VInput;
		serverMouseX = MouseX;
		serverMouseY = MouseY;
		serverFireInput = fireInput;
		serverNextWeaponInput = nextWeaponInput;
		serverRepairInput = repairInput;
	}
	
	/*---------FUNCTION TO START REPAIR--------------*/
	[RPC]
	public void StartRepair() {
		handler.StartRepair();
		// Cleared for the same reason, so repair starts once per press.
		serverRepairInput = false;
	}

	/*---------FUNCTION FOR SERVER TO DETACH CAMERA--------------*/
	[RPC]
	public void DetachCamera() {
		if(owner == Network.player) {
			Transform myCamera = camPos.Find("camera");
			
			// set parent
			if(myCamera) myCamera.parent = null;
		}
	}

	public void OnCollisionExit(Collision collision) {
		if (collision.collider.name == "Terrain") {

		}
	}

	public void OnCollisionEnter(Collision collision)
	{
		if(collision.collider.name == "Terrain") {

		}
	}

	public void OnSerializeNetworkView(BitStream stream, NetworkMessageInfo info)
	{
		Vector3 syncPosition;
		Quaternion syncRotation;
		Vector3 syncVelocity;
		Vector3 syncAngularVelocity;
		Quaternion syncTurRotation;
		Quaternion syncBarRotation;
		int syncWeaponAmmo;

		// The read branch must serialize the same fields in the same order as this write branch.
		if (stream.isWriting)
		{
			syncPosition = transform.position;
			syncRotation = transform.rotation;
			syncVelocity = rigidbody.velocity;
			syncAngularVelocity = rigidbody.angularVelocity;
			syncTurRotation = tur.rotation;
			syncBarRotation = bar.rotation;
			syncWeaponAmmo = currentWeapon.ammo;

			stream.Serialize(ref syncPosition);
			stream.Serialize(ref syncRotation);
			stream.Serialize(ref syncVelocity);
			stream.Serialize(ref syncAngularVelocity);
			stream.Serialize(ref syncTurRotation);
			stream.Serialize(ref syncBarRotation);
			stream.Serialize(ref syncWeaponAmmo);
		}
		else
		{
			//Vars to write to
			syncPosition = default(Vector3);
			syncRotation = default(Quaternion);
			syncVelocity = Vector3.zero;
			syncAngularVelocity = Vector3.zero;
			syncTurRotation = default(Quaternion);
			syncBarRotation = default(Quaternion);
			syncWeaponAmmo = default(int);

			
			stream.Serialize(ref syncPosition);
			stream.Serialize(ref syncRotation);
			stream.Serialize(ref syncVelocity);
			stream.Serialize(ref syncAngularVelocity);
			stream.Serialize(ref syncTurRotation);
			stream.Serialize(ref syncBarRotation);
			stream.Serialize(ref syncWeaponAmmo);

			currentWeapon.ammo = syncWeaponAmmo;
			
			// Shift the buffer sideways, deleting state 20
			for (var i=m_BufferedState.Length-1;i>=1;i--)
			{
				m_BufferedState[i] = m_BufferedState[i-1];
			}
			
			// Record current state in slot 0
			State state = new State();
			// Sender timestamp, so playback timing follows when the state was sent, not when it
			// arrived.
			state.timestamp = (float)info.timestamp;
			state.pos = syncPosition;
			state.velocity = syncVelocity;
			state.rot = syncRotation;
			state.turRot = syncTurRotation;
			state.barRot = syncBarRotation;
			state.angularVelocity = syncAngularVelocity;
			m_BufferedState[0] = state;
			
			// Update used slot count, however never exceed the buffer size
			// Slots aren't actually freed so this just makes sure the buffer is
			// filled up and that uninitalized slots aren't used.
			m_TimestampCount = Mathf.Min(m_TimestampCount + 1, m_BufferedState.Length);
			
			// Check if states are in order, if it is inconsistent you could reshuffel or 
			// drop the out-of-order state. Nothing is done here
			for (int i=0;i<m_TimestampCount-1;i++)
			{
				// Only logs; out-of-order states stay in the buffer.
				if (m_BufferedState[i].timestamp < m_BufferedState[i+1].timestamp)
					Debug.Log("State inconsistent");
			}
			
			//apply data received if no state has been applied yet
			if(realPos == Vector3.zero || realRot == new Quaternion(0,0,0,0)) {
				transform.position = syncPosition;
				transform.rotation = syncRotation;
				tur.rotation = syncTurRotation;
				bar.rotation = syncBarRotation;
			}
			

			realPos = syncPosition;
			realRot = syncRotation;
			realTurRot = syncTurRotation;
			realBarRot = syncBarRotation;
		}
	}

	public void Main() {
		new RequireComponent(typeof(DamageHandler));
	}
}
