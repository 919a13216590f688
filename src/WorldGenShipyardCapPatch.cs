using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WorldGenPP
{
	/// <summary>
	/// Harmony postfix on <c>NewGameWindow.onLaunch</c>. When a new game is launched with Cheat++ loaded,
	/// it writes the configured shipyard cargo capacity to a per-save file
	/// (Cheat++'s saved-settings root /&lt;GameName&gt;/shipyard_cap.txt).
	/// Works by reflection only, with no reference to the Cheat++ assembly.
	/// </summary>
	public static class WorldGenShipyardCapPatch
	{
		public static void Apply(Harmony harmony)
		{
			try {
				Type newGameWindowType = WorldGenReflection.GetTypeOrWarn(
					"Mafi.Unity.MainMenu.NewGame.NewGameWindow, Mafi.Unity",
					"WorldGen++ shipyard cap for Cheat++");
				if (newGameWindowType == null) {
					return;
				}
				MethodInfo onLaunch = WorldGenReflection.GetMethodOrWarn(
					newGameWindowType, "onLaunch", BindingFlags.NonPublic | BindingFlags.Instance,
					"WorldGen++ shipyard cap for Cheat++");
				if (onLaunch == null) {
					return;
				}
				harmony.Patch(
					onLaunch, null,
					new HarmonyMethod(typeof(WorldGenShipyardCapPatch), nameof(OnNewGameLaunchPostfix)),
					null, null);
			} catch (Exception ex) {
				// Failures are swallowed so a missing or renamed game type never stops the rest of
				// the mod from loading.
				Debug.Log("[WG++] WorldGenShipyardCapPatch.Apply EXCEPTION: " + ex);
			}
		}

		/// <summary>
		/// Postfix on NewGameWindow.onLaunch (private instance void onLaunch()). Reads the game name
		/// via reflection off NewGameWindow.m_settings and, if Cheat++ is loaded, writes the shipyard
		/// cargo capacity for that game.
		/// </summary>
		public static void OnNewGameLaunchPostfix(object __instance)
		{
			try {
				if (__instance == null) {
					return;
				}

				// Read GameName via reflection off m_settings.
				object settings = __instance.GetType()
					.GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Instance)
					?.GetValue(__instance);
				if (settings == null) {
					return;
				}
				string gameName = settings.GetType()
					.GetProperty("GameName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
					?.GetValue(settings) as string;
				// A null or empty name gives no folder to write into, so the file is skipped
				// rather than written at the root.
				if (string.IsNullOrEmpty(gameName)) {
					return;
				}
				// Cheat++ gate — only meaningful when Cheat++ is loaded.
				if (!WorldGenTabPatch.CheatPlusPlusLoaded) {
					return;
				}
				WorldGenShipyardCapWriter.TryWriteForNewGame(gameName, WorldGenSettings.ShipyardCargoCapacity);
			} catch (Exception ex) {
				Debug.Log("[WG++] WorldGenShipyardCapPatch.OnNewGameLaunchPostfix EXCEPTION: " + ex);
			}
		}
	}

	/// <summary>
	/// Static helpers for the per-save shipyard_cap.txt file under Cheat++'s saved-settings folder.
	/// </summary>
	public static class WorldGenShipyardCapWriter
	{
		/// <summary>
		/// The path is fixed under the roaming application-data folder and is resolved once per
		/// process.
		/// </summary>
		static readonly string CheatSavedSettingsRoot = System.IO.Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Captain of Industry",
			"Mods",
			"cheat-plus-plus",
			"Saved Settings");

		public static string SanitizeFolderName(string name)
		{
			if (string.IsNullOrEmpty(name)) {
				return "";
			}
			// GetInvalidFileNameChars differs by platform, so the same game name can map to
			// different folder names on Windows and Unix.
			foreach (char c in System.IO.Path.GetInvalidFileNameChars()) {
				name = name.Replace(c, '_');
			}
			// Trimming runs after replacement, so a name made only of spaces yields "" and the
			// caller writes nothing.
			return name.Trim();
		}

		/// <summary>
		/// Writes the capacity to &lt;root&gt;/&lt;sanitized game name&gt;/shipyard_cap.txt when the
		/// capacity is at least 1 and the sanitized name is not empty.
		/// </summary>
		public static void TryWriteForNewGame(string gameName, int capacity)
		{
			try {
				// Zero or negative means no cap is set; for example a capacity of 0 leaves any
				// earlier file untouched.
				if (capacity < 1) {
					return;
				}
				string safe = SanitizeFolderName(gameName);
				if (string.IsNullOrEmpty(safe)) {
					return;
				}
				string dir = System.IO.Path.Combine(CheatSavedSettingsRoot, safe);
				// CreateDirectory succeeds when the folder already exists, so relaunching a game
				// with the same name overwrites its file.
				System.IO.Directory.CreateDirectory(dir);
				System.IO.File.WriteAllText(
					System.IO.Path.Combine(dir, "shipyard_cap.txt"),
					capacity.ToString());
			} catch (Exception ex) {
				// Only the message is logged here, unlike the patch methods, which log the full
				// exception.
				Debug.Log("[WG++] WorldGenShipyardCapWriter.TryWriteForNewGame EXCEPTION: " + ex.Message);
			}
		}
	}
}
