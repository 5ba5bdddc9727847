using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Starts one player: builds the levels and prefabs, runs the frames in real time and stands in for
/// keyboard and screen on standard input and output, a command a line (see README.md).
/// PlayerPrefs and the master server's host list are kept in the files that GAME_PREFS and
/// GAME_MASTER name, by default in ~/.tankgame.
/// </summary>
public static class Program
{
	public static void Main()
	{
		string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tankgame");
		Directory.CreateDirectory(dir);
		var engine = new Engine
		{
			PrefsPath = Environment.GetEnvironmentVariable("GAME_PREFS") ?? Path.Combine(dir, "prefs.txt"),
			MasterServerPath = Environment.GetEnvironmentVariable("GAME_MASTER") ?? Path.Combine(dir, "masterserver.txt"),
		};
		Scenes.Setup(engine);
		engine.Start();

		var lines = new BlockingCollection<string>();
		new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null) lines.Add(line);
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		var clock = Stopwatch.StartNew();
		float waitUntil = 0;
		while (!engine.QuitRequested)
		{
			if (engine.Time >= waitUntil)
			{
				if (lines.TryTake(out var line))
					try { waitUntil = Command(engine, line.Trim()); }
					catch (FormatException) { Console.WriteLine("not a number in: " + line); }
				else if (lines.IsCompleted) break;
			}
			engine.Step();
			int ahead = (int)(engine.Time * 1000 - clock.ElapsedMilliseconds);
			if (ahead > 0) Thread.Sleep(ahead);
		}
		engine.Stop();
	}

	/// <summary>Carries out one command; returns the time until which the next one waits.</summary>
	static float Command(Engine engine, string line)
	{
		string[] words = line.Split(' ', 2);
		string rest = words.Length > 1 ? words[1] : "";
		switch (words[0])
		{
			case "click": engine.Click(rest); break;
			case "type":
				int eq = rest.IndexOf(" = ", StringComparison.Ordinal);
				if (eq < 0) Console.WriteLine("usage: type FIELD = TEXT");
				else engine.Type(rest.Substring(0, eq), rest.Substring(eq + 3));
				break;
			case "down": engine.Down(rest); break;
			case "up": engine.Up(rest); break;
			case "press": engine.Press(rest); break;
			case "axis":
				int space = rest.LastIndexOf(' ');
				engine.Axis(rest.Substring(0, Math.Max(space, 0)), float.Parse(rest.Substring(space + 1), CultureInfo.InvariantCulture));
				break;
			case "wait": return engine.Time + float.Parse(rest, CultureInfo.InvariantCulture);
			case "screen":
				Console.WriteLine("--- screen ---");
				foreach (var control in engine.Screen) Console.WriteLine(control);
				Console.WriteLine("--------------");
				break;
			case "": break;
			default: Console.WriteLine("unknown command: " + line); break;
		}
		return 0;
	}
}
