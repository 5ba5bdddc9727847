/*
 * Registers the game's prefabs and its two levels with an Engine. Each prefab's build delegate
 * runs at once inside Engine.Prefab, while each level delegate is stored and runs anew every time
 * that level loads. Prefabs are built first because later builds read earlier roots (the tank
 * reads the wreck and the bullet), and the level delegates capture the tank and look up the crate
 * prefabs by name. The helpers below assemble the tank: Child parents and places an object, Part
 * adds an armored box with its damage listener, Shows ties a mesh to a damage name, Track builds a
 * track with two wheels and Crate builds a pickup prefab.
 */
using UnityEngine;

/// <summary>
/// The host's part of the game: the levels and prefabs that the scripts look up, built in code.
/// Blank objects stand for art (meshes, sounds, textures, effects).
/// </summary>
public static class Scenes
{
	/// <summary>
	/// Must run before Engine.Start, which loads level 0 by calling Levels[0]; without it that
	/// lookup finds no entry and throws.
	/// </summary>
	public static void Setup(Engine engine)
	{
		// Each call registers a new empty prefab under the given name; a second call with the same
		// name would replace the earlier entry in engine.Prefabs.
		GameObject Blank(string name) { return engine.Prefab(name, go => { }); }
		var flash = engine.Prefab("muzzleflash", go => go.AddComponent<ParticleEmitter>());
		// The Blank calls inside this delegate nest Engine.Prefab calls, so their roots also stay
		// out of the scene, but they become separate prefabs rather than children of the bullet.
		var bullet = engine.Prefab("bullet", go =>
		{
			go.AddComponent<Rigidbody>().mass = 1;
			go.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
			var b = go.AddComponent<bullet>();
			b.pen = Blank("penetration").transform;
			b.sparks = Blank("sparks").transform;
			b.groundHitEffect = Blank("groundhit").transform;
			// A mask of -1 has every bit set, so no layer is excluded.
			go.AddComponent<DontGoThroughThings>().layerMask = -1;
		});
		// Built before the wreck because the wreck's delegate runs immediately and reads
		// turretWreck.transform.
		var turretWreck = engine.Prefab("turretwreck", go =>
		{
			go.AddComponent<Rigidbody>().mass = 5000;
			go.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.6f, 2.4f);
			go.AddComponent<NetworkView>();
			go.AddComponent<NetworkTimedObjectDestructor>();
		});
		var wreck = engine.Prefab("wreck", go =>
		{
			go.AddComponent<Rigidbody>().mass = 20000;
			go.AddComponent<BoxCollider>().size = new Vector3(3, 2, 6);
			go.AddComponent<NetworkView>();
			go.AddComponent<NetworkTimedObjectDestructor>();
			var w = go.AddComponent<tankwreck>();
			w.turretwreck = turretWreck.transform;
			w.turretPos = Child(go, "TurretPos", new Vector3(0, 1.5f, 0)).transform;
		});
		// These names must match the keys that level 1 looks up in engine.Prefabs.
		Crate(engine, "ammocrate", typeof(ammoCrate));
		Crate(engine, "fuelbarrel", typeof(fuelBarrel));
		Crate(engine, "repairkit", typeof(RepairKitCrate));
		var smoke = Blank("smoke").transform;
		var damage = Blank("damage").transform;
		// One clip and one mesh are shared by every part below; Engine.Clone keeps references to
		// objects outside the cloned tree as they are, so every tank cloned from the prefab shares
		// them too.
		var sound = new AudioClip { name = "sound" };
		var mesh = new Mesh { name = "damaged" };

		var tank = engine.Prefab("tank", go =>
		{
			go.AddComponent<Rigidbody>().mass = 20000;
			var view = go.AddComponent<NetworkView>();
			go.AddComponent<NetworkOwner>();
			go.AddComponent<DamageHandler>().wreck = wreck.transform;
			go.AddComponent<GUIHandler>().crosshair = new Texture { name = "crosshair" };
			go.AddComponent<AudioSource>();
			var turret = Child(go, "Turret", new Vector3(0, 0.9f, 0));
			var barrel = Part(turret, "Barrel", new Vector3(0, 0.1f, 0), new Vector3(0, 0, 1.2f), new Vector3(0.3f, 0.3f, 2.4f), 100, "Gun", "gun", smoke, damage);
			barrel.GetComponent<DamageListener>().canShoot = true;
			barrel.AddComponent<AudioSource>();
			Shows(barrel, "gun", mesh);
			// The barrel's box spans z 0 to 2.4 (center 1.2, size 2.4), so the hardpoint at 2.6
			// sits 0.2 past its front.
			var hardpoint = Child(barrel, "Hardpoint", new Vector3(0, 0, 2.6f)).transform;
			// Behind and above the turret and pitched down 8 degrees; as the turret's child it
			// turns with the turret.
			var camPos = Child(turret, "camPos", new Vector3(0, 2, -8));
			camPos.transform.localRotation = Quaternion.Euler(new Vector3(8, 0, 0));
			// An x of -1 or 1 becomes -1.25 or 1.25 inside Track; the two tracks get opposite side
			// values.
			Track(go, "Track_Left", -1, 1);
			Track(go, "Track_Right", 1, -1);

			// The hull boxes tile z from -3 to 3 in rows 1.5 long: cockpit 1.5 to 3, fuel leak and
			// shaken 0 to 1.5, fuel tank and magazine -1.5 to 0, engine -3 to -1.5; the half-width
			// boxes split x at 0.
			Part(go, "Cockpit", Vector3.zero, new Vector3(0, 0, 2.25f), new Vector3(2, 1, 1.5f), 250, "Cockpit", "cockpit", smoke, damage)
				.GetComponent<DamageListener>().dieFromPenetration = true;
			var engineBay = Part(go, "Engine", Vector3.zero, new Vector3(0, 0, -2.25f), new Vector3(2, 1, 1.5f), 80, "Engine", "engine", smoke, damage);
			engineBay.GetComponent<DamageListener>().dieFromPenetration = true;
			// Both parts get their own name as damage name and message; only the fuel tank also
			// leaks fuel.
			foreach (var (name, x) in new[] { ("FuelTank", -0.5f), ("Magazine", 0.5f) })
			{
				var l = Part(go, name, Vector3.zero, new Vector3(x, 0, -0.75f), new Vector3(1, 1, 1.5f), 120, name, name, smoke, damage).GetComponent<DamageListener>();
				l.explodeFromPenetration = l.flammable = true;
				l.fuelLeak = name == "FuelTank";
			}
			Part(go, "FuelLeak", Vector3.zero, new Vector3(-0.5f, 0, 0.75f), new Vector3(1, 1, 1.5f), 100, "Fuel leak", "fuelleak", smoke, damage)
				.GetComponent<DamageListener>().fuelLeak = true;
			Part(go, "Shaken", Vector3.zero, new Vector3(0.5f, 0, 0.75f), new Vector3(1, 1, 1.5f), 100, "Crew shaken", "shaken", smoke, damage)
				.GetComponent<DamageListener>().shaken = true;
			// Spans y 0.5 to 0.7, between the top of the hull boxes at 0.5 and the turret at 0.9.
			Part(go, "TurretRing", Vector3.zero, new Vector3(0, 0.6f, 0), new Vector3(1.6f, 0.2f, 1.6f), 150, "Turret ring", "turret", smoke, damage)
				.GetComponent<DamageListener>().turret = true;
			// Each track armor box spans 1.0 to 1.5 out from the center on its side, just outside
			// the hull's width of 2.
			Part(go, "LeftTrackArmor", Vector3.zero, new Vector3(-1.25f, -0.4f, 0), new Vector3(0.5f, 1.2f, 6), 60, "Left track", "lefttrack", smoke, damage)
				.GetComponent<DamageListener>().leftTrack = true;
			Part(go, "RightTrackArmor", Vector3.zero, new Vector3(1.25f, -0.4f, 0), new Vector3(0.5f, 1.2f, 6), 60, "Right track", "righttrack", smoke, damage)
				.GetComponent<DamageListener>().rightTrack = true;
			// Must follow the Track calls that create these children, or Find has nothing to
			// return.
			Shows(go.transform.Find("Track_Left").gameObject, "lefttrack", mesh);
			Shows(go.transform.Find("Track_Right").gameObject, "righttrack", mesh);
			// The trigger's center at y -1 meets the bottoms of the wheels: a track at y -0.5,
			// minus the wheel radius of 0.5.
			var grounder = Child(go, "Grounder", new Vector3(0, -1, 0));
			var trigger = grounder.AddComponent<BoxCollider>();
			trigger.isTrigger = true;
			trigger.size = new Vector3(2, 0.1f, 4);
			grounder.AddComponent<grounder>();

			var controller = go.AddComponent<TankController>();
			controller.camPos = camPos.transform;
			controller.engineSound = sound;
			controller.engineIdlePitch = 0.5f;
			controller.engineMaxPitch = 1.5f;
			controller.enginePitchChangeSpeed = 1;
			controller.engineVolume = 1;
			// Both weapons fire the same bullet prefab from the same hardpoint; the machine gun
			// sets no recoil, so that field keeps its default.
			controller.weapons = new[]
			{
				new Weapon { name = "Cannon", loadingTime = 3, ammo = 40, bullet = bullet, muzzleVelocity = 400, recoil = 200000, hardpoint = hardpoint, fireEffect = flash.transform, sound = sound },
				new Weapon { name = "Machine gun", loadingTime = 0.2f, ammo = 300, bullet = bullet, muzzleVelocity = 300, hardpoint = hardpoint, fireEffect = flash.transform, sound = sound },
			};
			view.observed = controller;
		});

		// Runs inside Engine.LoadNow, which holds back every Awake until the whole delegate is
		// done, so all objects of the level exist before any of them wakes.
		engine.Levels[0] = () =>
		{
			var code = new GameObject("code");
			code.AddComponent<NetworkView>();
			code.AddComponent<spawnscript>().playerPrefab = tank.transform;
			code.AddComponent<Menu>();
			new GameObject("menuCamera").AddComponent<Camera>();
		};
		engine.Levels[1] = () =>
		{
			// The box, 10 high and centered at y -5, puts the ground surface at y 0; the respawn
			// points stand 10 above it.
			var terrain = new GameObject("Terrain");
			terrain.transform.position = new Vector3(0, -5, 0);
			terrain.AddComponent<BoxCollider>().size = new Vector3(4000, 10, 4000);
			foreach (var x in new[] { -30, -10, 10, 30 })
				new GameObject("Respawn") { tag = "Respawn" }.transform.position = new Vector3(x, 10, -30);
			var eye = new GameObject("camera");
			eye.transform.position = new Vector3(0, 30, -60);
			eye.AddComponent<Camera>();
			eye.AddComponent<camera>();
			// The Prefabs lookup runs at each load of this level and throws if a name was not
			// registered by a Crate call.
			foreach (var (crate, x) in new[] { ("ammocrate", -20), ("fuelbarrel", 0), ("repairkit", 20) })
			{
				var spawner = new GameObject(crate + "s");
				spawner.transform.position = new Vector3(x, 2, 0);
				var s = spawner.AddComponent<crateSpawner>();
				s.crate = engine.Prefabs[crate].transform;
				s.maxCrates = 4;
				s.spawnRadius = 12;
			}
		};
	}

	/// <summary>
	/// The parent is set first, so the position given is taken relative to that parent.
	/// </summary>
	static GameObject Child(GameObject parent, string name, Vector3 localPosition)
	{
		var go = new GameObject(name);
		go.transform.parent = parent.transform;
		go.transform.localPosition = localPosition;
		return go;
	}

	/// <summary>An armor part: a box with armor, a damage listener and its own network view.</summary>
	static GameObject Part(GameObject parent, string name, Vector3 localPosition, Vector3 center, Vector3 size, float thickness,
		string damageName, string message, Transform smoke, Transform damageEffect)
	{
		var go = Child(parent, name, localPosition);
		var box = go.AddComponent<BoxCollider>();
		box.center = center;
		box.size = size;
		go.AddComponent<armor>().a = thickness;
		go.AddComponent<NetworkView>();
		var listener = go.AddComponent<DamageListener>();
		// Every part gets damage from penetration and a burn time of 20; the callers differ only
		// in the flags they set afterwards.
		listener.damageFromPenetration = true;
		listener.damageName = damageName;
		listener.message = message;
		listener.burnTime = 20;
		listener.smoke = smoke;
		listener.damageEffect = damageEffect;
		return go;
	}

	/// <summary>
	/// The damage string must equal the message given to the matching Part, as gun, lefttrack and
	/// righttrack do; each object gets its own mesh named after it, while the damaged mesh is
	/// shared.
	/// </summary>
	static void Shows(GameObject go, string damage, Mesh mesh)
	{
		go.AddComponent<MeshFilter>().mesh = new Mesh { name = go.name };
		var display = go.AddComponent<DisplayDamage>();
		display.damageTarget = damage;
		display.damageMesh = mesh;
	}

	static void Track(GameObject tank, string name, float x, int side)
	{
		var track = Child(tank, name, new Vector3(x * 1.25f, -0.5f, 0));
		track.AddComponent<AudioSource>().pitch = 0.5f;
		// Each track gets its own Material, so the two renderers share no material object.
		track.AddComponent<Renderer>().sharedMaterial = new Material { name = "track" };
		track.AddComponent<TrackAnimator>().side = side;
		foreach (var z in new[] { -2f, 2f })
		{
			var wheel = Child(track, "Wheel", new Vector3(0, 0, z));
			wheel.AddComponent<WheelCollider>().radius = 0.5f;
			wheel.AddComponent<WheelRotater>();
		}
	}

	/// <summary>
	/// The pickup type is passed as a Type, so one helper serves all three crates; the box collider
	/// keeps its default size.
	/// </summary>
	static void Crate(Engine engine, string name, System.Type pickup)
	{
		engine.Prefab(name, go =>
		{
			go.AddComponent<Rigidbody>().mass = 50;
			go.AddComponent<BoxCollider>();
			go.AddComponent<NetworkView>();
			go.AddComponent(pickup);
		});
	}
}
