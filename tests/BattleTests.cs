/*
 * xUnit tests that run one or two game sessions forward in time and check combat rules: armor
 * penetration and ground hits, damage lists and meshes, crew death and scoring, fuel-tank
 * explosions, fire, repair, supply crates and the end of a round. Each test starts a host with
 * Host and, where peers must agree, a client with Join. It then advances them with Run or Until
 * and asserts on logs, screen text, object counts and component state. The using declarations
 * dispose each session when its test ends.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Session;

public class BattleTests
{
	/// <summary>
	/// These are instance fields, and xUnit builds a new instance for every test, so each test gets
	/// its own directory and port.
	/// </summary>
	readonly string dir = NewDir();
	readonly int port = FreePort();

	/// <summary>
	/// Gives the point at (x, y, z) from the tank's current world position, so shots can start
	/// beside a chosen part. For example, (-5, -0.8, 0) starts 5 units to the tank's -x side and
	/// slightly low, and a velocity of (400, 0, 0) then flies back across the tank.
	/// </summary>
	static Vector3 At(GameObject tank, float x, float y, float z) { return tank.transform.position + new Vector3(x, y, z); }
	/// <summary>
	/// A part counts as damaged only when its child's mesh is named "damaged". If the part is
	/// missing, Find gives null and the GetComponent call throws instead of returning false.
	/// </summary>
	static bool Damaged(GameObject tank, string part) { return tank.transform.Find(part).GetComponent<MeshFilter>().mesh.name == "damaged"; }

	[Fact]
	public void J9_a_square_hit_on_thin_armor_penetrates_and_the_terrain_stops_bullets()
	{
		using var s = Host(dir, "Alice", port);
		var target = s.Target(0, 100);
		s.Shoot(At(target, -5, -0.8f, 0), new Vector3(400, 0, 0));
		Run(0.1f, s);
		Assert.Contains(s.Log, l => l.StartsWith("200 vs 60 = LeftTrackArmor penetrated"));
		Assert.True(s.Count("penetration") > 0);
		Assert.Contains("Left track", target.GetComponent<DamageHandler>().damageNames.Cast<object>());
		Run(0.5f, s);
		// The count is taken after the first shell has had time to settle, so the final assertion
		// sees only the hit added by the downward shot.
		int groundHits = s.Count("groundhit");
		var down = s.Shoot(new Vector3(50, 5, 50), new Vector3(0, -100, 50));
		Run(0.2f, s);
		// The shell fired downward must be gone after 0.2 s, which shows the terrain stopped it
		// rather than letting it pass through.
		Assert.True(down == null);
		Assert.Equal(groundHits + 1, s.Count("groundhit"));
	}

	[Fact]
	public void J10_damage_is_listed_and_shown_and_its_status_reaches_every_peer()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var target = c.Respawn(1, host, c);
		// The host fires at its own copy of player 1's tank, while the condition below reads the
		// client's copy, so the damage status has to reach the peer.
		host.Shoot(At(host.Tank(1), -5, -0.8f, 0), new Vector3(400, 0, 0));
		Until(() => Damaged(target, "Track_Right") && !target.GetComponent<DamageHandler>().rightTrackMobile && !target.GetComponent<DamageHandler>().leftTrackMobile, 2, host, c);
		// The host's copy and the client's copy must both list the two tracks in the same order
		// and show both damaged meshes.
		foreach (var tank in new[] { host.Tank(1), target })
		{
			var handler = tank.GetComponent<DamageHandler>();
			Assert.Equal(new object[] { "lefttrack", "righttrack" }, handler.damageList.Cast<object>());
			Assert.False(handler.leftTrackMobile || handler.rightTrackMobile);
			Assert.True(Damaged(tank, "Track_Left") && Damaged(tank, "Track_Right"));
		}
		Assert.Contains("Damage:\nLeft track\nRight track\n", c.Engine.Screen.First(l => l.Contains("Damage:")));
	}

	[Fact]
	public void J10_J19_a_penetrated_engine_kills_the_crew_scores_the_hitter_detaches_the_camera_and_the_hull_goes_after_60_s()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var hull = c.Respawn(1, host, c);
		var camPos = hull.transform.Find("Turret").Find("camPos");
		// The expected eye point is taken before the hit: 5 units up and 10 back from camPos along
		// its own axes. After the crew dies, the detached camera must sit within 0.01 of this
		// point and face camPos within 1 degree.
		Vector3 eyeAt = camPos.position + camPos.up * 5 - camPos.forward * 10;
		host.Shoot(At(host.Tank(1), 0.5f, 4, -2.25f), new Vector3(0, -400, 0));
		Until(() => c.Shows("Respawning...") && c.Find("camera").transform.parent == null && hull.GetComponent<NetworkOwner>().ownerStr == "", 1, host, c);
		var eye = c.Find("camera").transform;
		Assert.True((eye.position - eyeAt).magnitude < 0.01f);
		Assert.True(Vector3.Angle(eye.forward, camPos.position - eye.position) < 1);
		Assert.Equal(1, host.Code<spawnscript>().players[0].frags);
		Until(() => c.Code<spawnscript>().scoreboard == "Kills:\nAlice: 1\nBob: 0\n", 1, host, c);
		// The hull still exists after 59 s and is gone after 60.5 s, which brackets the 60 s
		// removal.
		Run(59, host, c);
		Assert.True(hull != null && c.Tank(1) != null);
		Run(1.5f, host, c);
		Assert.True(hull == null);
	}

	[Fact]
	public void J10_a_penetrated_fuel_tank_explodes_into_a_wreck_whose_turret_flies_off()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var tank = c.Respawn(1, host, c);
		host.Shoot(At(host.Tank(1), -5, 0, -0.75f), new Vector3(400, 0, 0));
		Until(() => c.Count("turretwreck") == 1 && c.Count("wreck") == 1, 1, host, c);
		Assert.True(host.Find("turretwreck").rigidbody.velocity.y > 20);
		Until(() => tank == null && host.Tank(1) == null && c.Find("camera").transform.parent == null, 1, host, c);
		Assert.Equal(1, host.Code<spawnscript>().players[0].frags);
		Run(60, host, c);
		Until(() => c.Count("wreck") + c.Count("turretwreck") == 0, 2, host, c);
		// The four counts are joined into one string, so a failure reports all of them at once.
		Assert.Equal("0000", "" + c.Count("wreck") + c.Count("turretwreck") + host.Count("wreck") + host.Count("turretwreck"));
	}

	[Fact]
	public void J10_a_burning_part_smokes_goes_out_after_its_burn_time_or_explodes_the_tank()
	{
		using var s = Host(dir, "Alice", port);
		var tank = s.Respawn(0);
		// A fixed seed makes the engine's random draws repeat the same way on every run.
		s.Engine.random = new System.Random(3);
		var handler = tank.GetComponent<DamageHandler>();
		var fuelTank = tank.transform.Find("FuelTank").GetComponent<DamageListener>();
		// A 0.2 s burn time lets the fire go out inside the 0.3 s run that follows.
		fuelTank.burnTime = 0.2f;
		while (!handler.burning) fuelTank.GlancingHit();
		Assert.NotNull(fuelTank.transform.Find("smoke"));
		Run(0.3f, s);
		Assert.False(handler.burning);
		Assert.Contains("Fire went out!", s.Log);
		// A burn time of 1000 stops the fire from going out first, so the wait can only end in the
		// explosion.
		fuelTank.burnTime = 1000;
		while (!handler.burning) fuelTank.GlancingHit();
		Until(() => s.Log.Contains("Engine exploded!"), 100, s);
		Run(0.1f, s);
		Assert.True(tank == null);
	}

	[Fact]
	public void J11_repair_removes_one_damage_per_kit_and_repair_time_and_restores_its_mesh()
	{
		using var s = Host(dir, "Alice", port);
		var tank = s.Respawn(0);
		var handler = tank.GetComponent<DamageHandler>();
		s.Shoot(At(tank, -5, -0.8f, 0), new Vector3(400, 0, 0));
		Run(0.5f, s);
		s.Engine.Press("Repair");
		Run(0.1f, s);
		Assert.True(s.Shows("Repairing... 10"));
		// The first 10 s repair the left track, the first listed damage, and use one kit. The
		// second 10 s clear the right track and use another.
		Run(10, s);
		Assert.Equal(new object[] { "Right track" }, handler.damageNames.Cast<object>());
		Assert.Equal(2, handler.repairKits);
		Assert.False(Damaged(tank, "Track_Left"));
		Run(10, s);
		Assert.Equal(0, handler.damageList.length);
		Assert.Equal(1, handler.repairKits);
		Assert.False(handler.repairing || Damaged(tank, "Track_Right"));
	}

	[Fact]
	public void J12_crates_spawn_and_a_touching_tank_takes_ammo_fuel_or_a_kit_from_them_on_every_peer()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var tank = host.Respawn(0, host, c);
		Run(4, host, c);
		var handler = tank.GetComponent<DamageHandler>();
		foreach (var crate in new[] { "ammocrate", "fuelbarrel", "repairkit" })
		{
			Assert.Equal(4, host.Count(crate));
			Until(() => c.Count(crate) == 4, 1, host, c);
			// Moving the crate 3 units above the tank brings it into contact with the tank.
			host.Find(crate).transform.position = tank.transform.position + new Vector3(0, 3, 0);
			Until(() => c.Count(crate) == 3, 1, host, c);
		}
		Assert.Equal(60, tank.GetComponent<TankController>().currentWeapon.ammo);
		Assert.Equal(150, handler.fuelAmount, 0);
		Assert.Equal(4, handler.repairKits);
		Run(1.5f, host, c);
		Assert.Equal(4, host.Count("ammocrate"));
		// The GameObject constructor registers the object with Engine.Current, so it is created
		// inside In to land in the host's engine.
		var more = host.In(() => new GameObject("more")).AddComponent<crateSpawner>();
		more.transform.position = new Vector3(500, 2, 500);
		more.crate = host.Engine.Prefabs["fuelbarrel"].transform;
		more.maxCrates = 12;
		more.spawnDelay = 0;
		Run(0.5f, host, c);
		// The x > 300 filter keeps only barrels from the new spawner at x = 500, leaving out the
		// ones from the map's own spawners.
		Assert.Equal(12, host.In(() => host.Engine.objects.Count(o => o.name == "fuelbarrel" && o.transform.position.x > 300)));
	}

	[Fact]
	public void J14_reaching_the_kills_to_win_ends_the_round_everywhere_and_the_next_begins_ten_seconds_later()
	{
		using var host = Host(dir, "Alice", port, "1");
		using var c = Join(dir, "Bob", port, host);
		var mine = host.Respawn(0, host, c);
		var theirs = c.Respawn(1, host, c);
		host.Shoot(At(host.Tank(1), 0.5f, 4, -2.25f), new Vector3(0, -400, 0));
		Until(() => c.Shows("Next round in"), 1, host, c);
		Assert.Contains("Alice wins", host.Log);
		Assert.True(host.Shows("Alice wins the round!") && host.Shows("Kills:\nAlice: 1\nBob: 0\n"));
		Assert.True(c.Shows("Alice wins the round!"));
		Assert.Equal(0, host.Code<spawnscript>().players[0].frags);
		Until(() => mine == null && theirs == null && c.Tank(0) == null, 1, host, c);
		// The allowance of 11 covers the ten-second pause plus a margin for the respawns.
		Until(() => host.Tank(0) != null && c.Tank(0) != null && c.Tank(1) != null, 11, host, c);
		Assert.False(host.Shows("Next round in"));
	}
}
