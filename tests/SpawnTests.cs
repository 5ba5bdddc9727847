/*
 * Checks a host's own respawn and HUD in one session: where the tank appears, that the camera
 * rides it, and where it spawns once every respawn point is moved. It also checks what the owner
 * sees, including scores while Tab is held. Respawn points are found by the Respawn tag.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Session;

public class SpawnTests
{
	readonly string dir = NewDir();

	[Fact]
	public void J5_the_host_respawns_at_a_respawn_point_with_the_camera_on_its_tank()
	{
		using var s = Host(dir, "Alice", FreePort());
		s.Engine.Click("Respawn");
		Run(0.1f, s);
		Assert.True(s.Shows("Respawning... 1"));
		Until(() => s.Tank(0) != null, 2, s);
		var tank = s.Tank(0).transform;
		var points = s.In(() => GameObject.FindGameObjectsWithTag("Respawn"));
		// Only x and z are compared, since the height changes while the tank settles to y 1.
		Assert.Contains(points, p => p.transform.position.x == tank.position.x && p.transform.position.z == tank.position.z);
		Assert.Same(tank, s.Code<spawnscript>().players[0].tank);
		Assert.Same(tank.Find("Turret").Find("camPos"), s.Find("camera").transform.parent);
		Run(2, s);
		Assert.Equal(1, tank.position.y, 1);

		Assert.False(s.Shows("Respawning"));
		// Every point moves to negative x and z. After respawning, the point used has non-negative
		// x and z at the same height, and the tank stands at its x.
		foreach (var p in points) p.transform.position = new Vector3(-2010, 10, -30);
		s.Engine.Press("Menu");
		Run(0.1f, s);
		var again = s.Respawn(0).transform;
		var moved = points.Single(p => p.transform.position.x >= 0).transform.position;
		Assert.True(moved.y == 10 && moved.z >= 0 && Mathf.Abs(again.position.x - moved.x) < 0.1f);
	}

	[Fact]
	public void J13_the_owner_sees_weapon_fuel_kits_and_damage_and_tab_shows_the_scores()
	{
		using var s = Host(dir, "Alice", FreePort());
		s.Engine.Click("Respawn");
		Until(() => s.Tank(0) != null, 2, s);
		Run(0.1f, s);
		// This is the owner's HUD on a fresh tank. The scoreboard is absent until Tab is held
		// down.
		Assert.Contains("Cannon: 40 \nFuel: 100\nRepair kits: 3\nDamage:\nNone", s.Engine.Screen);
		Assert.Contains("(crosshair 32x32)", s.Engine.Screen);
		Assert.DoesNotContain("Kills:\nAlice: 0\n", s.Engine.Screen);
		s.Engine.Down("Tab");
		Run(0.1f, s);
		Assert.Contains("Kills:\nAlice: 0\n", s.Engine.Screen);
	}
}
