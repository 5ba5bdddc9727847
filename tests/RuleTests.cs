/*
 * Checks game rules on a hosted session by placing objects and firing bullets through Session
 * helpers instead of input. The rules are ricochets, putting back fast bodies that pass through
 * colliders, damage turned into status and synced to a client, team choice, the win condition and
 * respawning while alive. Target builds an unowned tank from the prefab, and Shoot builds a bullet
 * with a given velocity and owner. After each, the session is stepped briefly so physics and
 * scripts react, and s.Log is searched for messages such as a win.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Session;

public class RuleTests
{
	readonly string dir = NewDir();
	readonly int port = FreePort();

	[Fact]
	public void A_grazing_hit_or_armor_thicker_than_the_force_ricochets_with_sparks_and_a_glancing_hit()
	{
		using var s = Host(dir, "Alice", port);
		var target = s.Target(0, 100);
		var hits = target.GetComponent<DamageHandler>().damageNames;
		// Each case gives the offset from the target, the bullet velocity and the part expected
		// last in damageNames. The first is a straight shot along z at the cockpit; the second
		// comes from the other side of z, low on the left, at a slight angle.
		var cases = new[] { (new Vector3(0.5f, 0, 10), new Vector3(0, 0, -400), "Cockpit"), (new Vector3(-2, -0.8f, -5), new Vector3(40, 0, 398), "Left track") };
		foreach (var (from, velocity, part) in cases)
		{
			int sparks = s.Count("sparks");
			var shot = s.Shoot(target.transform.position + from, velocity);
			Run(0.02f, s);
			// Destroying the bullet stops it from hitting again in the next case.
			UnityEngine.Object.Destroy(shot);
			// Exactly one new sparks object per shot marks the ricochet.
			Assert.Equal(sparks + 1, s.Count("sparks"));
			Assert.Equal(part, hits[hits.length - 1]);
		}
		Assert.DoesNotContain(s.Log, l => l.Contains("penetrated"));
	}

	[Fact]
	public void A_fast_body_is_put_back_before_what_it_crossed_unless_that_is_ignored()
	{
		using var s = Host(dir, "Alice", port);
		// In makes this session's engine current while the GameObject is built, so the wall lands
		// in this world.
		var wall = s.In(() => new GameObject("wall")).AddComponent<BoxCollider>();
		wall.transform.position = new Vector3(200, 5, 200);
		wall.size = new Vector3(4, 4, 0.1f);
		var body = s.Shoot(new Vector3(200, 5, 195), Vector3.zero);
		Run(0.02f, s);
		// Moving the body from z 195 to 205 crosses the 0.1-deep wall at z 200 in one step.
		body.rigidbody.position = new Vector3(200, 5, 205);
		Run(0.02f, s);
		// 199.95 is the wall's near face (200 minus half of 0.1), taken 0.09 further back,
		// compared to two decimals.
		Assert.Equal(199.95f - 0.09f, body.rigidbody.position.z, 2);
		body.GetComponent<DontGoThroughThings>().ignoreArray.Add(wall);
		body.rigidbody.position = new Vector3(200, 5, 205);
		Run(0.02f, s);
		// With the wall ignored, the same jump is left alone and the body stays past it.
		Assert.True(body.rigidbody.position.z > 204);
	}

	[Fact]
	public void The_server_turns_each_damage_into_its_status_sends_it_and_restores_it_when_repaired()
	{
		using var host = Host(dir, "Alice", port);
		using var c = Join(dir, "Bob", port, host);
		var tank = host.Respawn(0, host, c);
		var handler = tank.GetComponent<DamageHandler>();
		var remote = c.Tank(0).GetComponent<DamageHandler>();
		// The five flags and the fuel rate are joined into one string so local and remote handlers
		// compare in a single check. Healthy reads TrueTrueTrue0.1TrueTrue.
		System.Func<DamageHandler, string> status = h => "" + h.mobile + h.turretMobile + h.canShoot + h.fuelConsumption + h.rightTrackMobile + h.leftTrackMobile;
		// Each damage changes one field; fuelleak raises consumption from 0.1 to 0.3.
		var cases = new[] { ("mobile", "FalseTrueTrue0.1TrueTrue"), ("turret", "TrueFalseTrue0.1TrueTrue"), ("canshoot", "TrueTrueFalse0.1TrueTrue"),
			("fuelleak", "TrueTrueTrue0.3TrueTrue"), ("righttrack", "TrueTrueTrue0.1FalseTrue"), ("lefttrack", "TrueTrueTrue0.1TrueFalse") };
		foreach (var (damage, expected) in cases)
		{
			handler.damageList.Add(damage);
			Run(0.2f, host, c);
			Assert.Equal(expected, status(handler));
			Until(() => status(remote) == expected, 2, host, c);
			// The list holds only this damage, so RemoveAt(0) repairs it. Both copies must be
			// healthy before the next case.
			handler.damageList.RemoveAt(0);
			Until(() => status(handler) == "TrueTrueTrue0.1TrueTrue" && status(remote) == status(handler), 2, host, c);
		}
		handler.fuelAmount = 0;
		Until(() => !handler.mobile && !remote.mobile, 2, host, c);
	}

	[Fact]
	public void A_new_player_joins_the_smaller_team_and_a_chosen_team_that_is_larger_is_full()
	{
		using var s = Host(dir, "Alice", port);
		var spawn = s.Code<spawnscript>();
		// Asking for team 0 lets the code pick the smaller team. With the host and two more
		// players, the sizes end up 2 and 1.
		spawn.SetTeam(0, new NetworkPlayer(1));
		spawn.SetTeam(0, new NetworkPlayer(2));
		Assert.Equal(new[] { 2, 1 }, spawn.GetTeamSizes());
		// Team 1 is the larger, so choosing it fails. Team 2 accepts, evening the sizes.
		Assert.False(spawn.SetTeam(1, new NetworkPlayer(3)));
		Assert.True(spawn.SetTeam(2, new NetworkPlayer(3)));
		Assert.Equal(new[] { 2, 2 }, spawn.GetTeamSizes());
	}

	[Fact]
	public void Only_frags_equal_to_the_objective_win()
	{
		// The fourth argument types 2 into Kills to win.
		using var s = Host(dir, "Alice", port, "2");
		var alice = s.Code<spawnscript>().players[0];
		// Frags above the objective must not end the round; only an exact match does.
		alice.frags = 3;
		Run(0.1f, s);
		Assert.DoesNotContain("Alice wins", s.Log);
		alice.frags = 2;
		Run(0.1f, s);
		Assert.Contains("Alice wins", s.Log);
		Assert.True(s.Code<Menu>().roundEnded);
	}

	[Fact]
	public void Respawning_while_alive_explodes_the_old_tank_and_costs_a_frag()
	{
		using var s = Host(dir, "Alice", port);
		var old = s.Respawn(0);
		// Menu shows the in-game menu again so that Respawn can be clicked.
		s.Engine.Press("Menu");
		Run(0.1f, s);
		var fresh = s.Respawn(0);
		// The old tank reads as null once destroyed, and a single wreck and a frag of -1 follow.
		Assert.True(old == null && fresh != null);
		Assert.Equal(1, s.Count("wreck"));
		Assert.Equal(-1, s.Code<spawnscript>().players[0].frags);
	}
}
