/*
 * Drives a host's own tank through input axes and buttons. The tests check speed, fuel use, sound
 * and track effects, and how empty fuel or damage limits driving. They also cover turret and
 * barrel aim, zoom, firing and weapon cycling, and the grounder trigger. Most tests respawn
 * through Session.Respawn, which waits 1.5 s after the tank appears, so later motion comes from
 * input rather than the drop.
 */
using System;
using UnityEngine;
using Xunit;
using static Session;

public class TankTests
{
	readonly string dir = NewDir();
	readonly int port = FreePort();

	[Fact]
	public void J6_the_tank_drives_and_turns_at_most_at_its_top_speed_using_fuel_with_sound_tracks_and_wheels()
	{
		using var s = Host(dir, "Alice", port);
		var tank = s.Respawn(0);
		var controller = tank.GetComponent<TankController>();
		var track = tank.transform.Find("Track_Left");
		var wheel = track.Find("Wheel");
		Quaternion wheelTurn = wheel.localRotation;
		Vector3 start = tank.transform.position;
		// Reverse input runs for 150 steps of 0.02 s, three seconds in all, and must move the tank
		// more than 15 units toward negative z.
		s.Engine.Axis("Vertical", -1);
		float top = 0;
		for (int i = 0; i < 150; i++)
		{
			Run(0.02f, s);
			// Peak speed is taken every step, because the speed at the end alone would not show
			// the cap.
			top = Math.Max(top, tank.rigidbody.velocity.magnitude);
		}
		Assert.True(start.z - tank.transform.position.z > 15);
		// The peak must lie between 90% and 103% of maxSpeed.
		Assert.InRange(top, controller.maxSpeed * 0.9f, controller.maxSpeed * 1.03f);
		Assert.True(tank.GetComponent<DamageHandler>().fuelAmount < 100);
		Assert.True(tank.transform.audio.pitch > controller.engineIdlePitch && track.audio.isPlaying && track.audio.pitch > 0.5f);
		Assert.NotEqual(0, track.renderer.material.mainTextureOffset.y);
		Assert.NotEqual(wheelTurn, wheel.localRotation);
		s.Engine.Axis("Vertical", 0);
		s.Engine.Axis("Horizontal", 1);
		Run(1, s);
		// A second of right turn gives the forward vector a positive x.
		Assert.True(tank.transform.forward.x > 0.2f);
	}

	[Fact]
	public void Without_fuel_or_with_a_damaged_mobility_part_the_tank_stops_and_a_damaged_track_takes_its_side()
	{
		using var s = Host(dir, "Alice", port);
		var tank = s.Respawn(0);
		var handler = tank.GetComponent<DamageHandler>();
		// Each case gives a damage and a fuel amount: no fuel, mobility damage, and a damaged left
		// track.
		foreach (var (damage, fuel) in new[] { ("", 0f), ("mobile", 100f), ("lefttrack", 100f) })
		{
			handler.fuelAmount = fuel;
			if (damage != "") handler.damageList.Add(damage);
			Vector3 start = tank.transform.position, heading = tank.transform.forward;
			s.Engine.Axis("Vertical", 1);
			Run(1, s);
			s.Engine.Axis("Vertical", 0);
			float moved = (tank.transform.position - start).magnitude, turned = Vector3.Angle(heading, tank.transform.forward);
			// A negative y in the cross product means, in Unity's left-handed axes, the heading
			// swung left, toward the damaged track.
			if (damage == "lefttrack") Assert.True(turned > 10 && Vector3.Cross(heading, tank.transform.forward).y < 0);
			else Assert.True(moved < 0.01f && turned < 0.01f);
			if (damage != "") handler.damageList.RemoveAt(0);
			// Three seconds after repair let the tank settle before the next case.
			Run(3, s);
		}
	}

	[Fact]
	public void J7_the_mouse_aims_turret_and_barrel_within_limits_and_zoom_switches_the_view()
	{
		using var s = Host(dir, "Alice", port);
		var tank = s.Respawn(0).transform;
		Transform turret = tank.Find("Turret"), barrel = turret.Find("Barrel");
		s.Engine.Axis("Mouse X", 1);
		Run(0.5f, s);
		// A yaw between 5 and 355 means the turret moved at least 5 degrees from 0.
		Assert.InRange(turret.localEulerAngles.y, 5, 355);
		s.Engine.Axis("Mouse X", 0);
		s.Engine.Axis("Mouse Y", 1);
		Run(3, s);
		// Upward pitch shows as 360 minus the angle, so 313 to 340 is 20 to 47 degrees up. The
		// range 2 to 12 below is a downward tilt.
		Assert.InRange(barrel.localEulerAngles.x, 313, 340);
		s.Engine.Axis("Mouse Y", -1);
		Run(3, s);
		Assert.InRange(barrel.localEulerAngles.x, 2, 12);
		tank.GetComponent<DamageHandler>().damageList.Add("turret");
		Run(0.1f, s);
		var aim = turret.localRotation;
		s.Engine.Axis("Mouse X", 1);
		Run(1, s);
		// With the turret damaged, its rotation holds despite mouse input.
		Assert.True(aim == turret.localRotation);
		var eye = s.Find("camera").GetComponent<Camera>();
		s.Engine.Press("Zoom");
		Run(0.1f, s);
		Assert.Equal(30, eye.fieldOfView);
		s.Engine.Press("Zoom");
		Run(0.1f, s);
		Assert.Equal(70, eye.fieldOfView);
	}

	[Fact]
	public void J8_fire_shoots_from_the_hardpoint_on_every_peer_then_loads_and_next_weapon_cycles()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var tank = host.Respawn(0, host, c);
		host.Engine.Down("Fire");
		Until(() => host.Find("bullet") != null, 1, host, c);
		host.Engine.Up("Fire");
		var hardpoint = tank.transform.Find("Turret").Find("Barrel").Find("Hardpoint");
		Assert.True((host.Find("bullet").transform.position - hardpoint.position).magnitude < 10);
		Assert.NotNull(host.Find("muzzleflash"));
		Run(0.04f, host, c);
		// The shot pushes the tank backward, seen as negative local z velocity.
		Assert.True(tank.transform.InverseTransformDirection(tank.rigidbody.velocity).z < -0.1f);
		Assert.Contains(host.Engine.Screen, l => l.StartsWith("Cannon: 39 Loading..."));
		Until(() => c.Find("bullet") != null, 1, host, c);
		// The client's copy reports the same ammo, one below the 40 shown before firing.
		Assert.Equal(39, c.Tank(0).GetComponent<TankController>().currentWeapon.ammo);
		host.Engine.Press("Next Weapon");
		Run(0.1f, host, c);
		Assert.Contains(host.Engine.Screen, l => l.StartsWith("Machine gun: 300"));
	}

	[Fact]
	public void J20_the_grounder_is_grounded_on_a_trigger_enter_and_not_on_its_exit()
	{
		using var s = Host(dir, "Alice", port);
		s.Engine.Click("Respawn");
		Until(() => s.Tank(0) != null, 3, s);
		var grounder = s.Tank(0).transform.Find("Grounder").GetComponent<grounder>();
		Run(0.5f, s);
		// Half a second after spawning, the tank is not yet grounded; by two seconds it is.
		Assert.False(grounder.grounded);
		Run(1.5f, s);
		Assert.True(grounder.grounded);
		// Deactivating the terrain makes grounded false within 0.1 s.
		s.Find("Terrain").active = false;
		Run(0.1f, s);
		Assert.False(grounder.grounded);
	}
}
