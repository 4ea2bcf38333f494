/*
 * Binds one admin-only server setting for the inventory slot count and reacts to its changes. When
 * an admin changes it, the config is pushed through Jotunn's synchronization, called by
 * reflection. Every change, from any player, reapplies the slot size locally. SetServer blocks
 * non-admins from changing boolean server settings.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CydaDor
{
	/// <summary>The Inventory server setting: slot count for every player. Only an admin's
	/// change is synced to the server.</summary>
	public static class InvServer
	{
		public static ConfigEntry<float> ServerInvSize;

		private static readonly MethodInfo mSync =
			AccessTools.Method(typeof(SynchronizationManager), "SynchronizeChangedConfig");

		public static void Init(ConfigFile c)
		{
			// The range keeps values between 32 and 56.
			ServerInvSize = c.Bind("Server", "Inventory size", 32f,
				new ConfigDescription("Server: inventory slots for every player, one at a time (32 = vanilla, up to 56). The extra slots sit after the gear rows, so nothing saved moves. Needs the extra slots.",
					new AcceptableValueRange<float>(32f, 56f),
					new ConfigurationManagerAttributes { IsAdminOnly = true }));

			ServerInvSize.SettingChanged += delegate
			{
				// Any player's change reapplies the size locally, but only an admin's change
				// triggers a sync.
				if (IsAdmin) Sync();
				InventorySlots.ApplySize();
			};
		}

		public static bool IsAdmin => RuneheimCore.RhServer.IsAdmin;

		public static void Sync()
		{
			// If the method was not found, nothing is sent; if it throws, a warning is logged.
			try { mSync?.Invoke(SynchronizationManager.Instance, null); }
			catch (Exception e) { Plugin.Log.LogWarning("Server settings sync: " + e.Message); }
		}

		public static void SetServer(ConfigEntry<bool> entry, bool value)
		{
			// A non-admin only sees a centred message, and the entry keeps its value.
			if (!IsAdmin)
			{
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
					"Only a server admin can change this");
				return;
			}
			entry.Value = value;
		}
	}
}
