using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace CydaDor;

// A painted biome behind the character in the inventory.
public static class PreviewBackdrop
{
    // One backdrop per biome the game has.
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth, Ocean }

    /// <summary>
    /// Must list the same files in the same order as Biome, because Texture indexes it with (int)b.
    /// </summary>
    static readonly string[] Files = { "meadows", "black_forest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deep_north", "ocean" };

    public static ConfigEntry<bool> On;          // background at all
    public static ConfigEntry<bool> Automatic;   // follow the player's progress
    public static ConfigEntry<Biome> Chosen;     // the background while Automatic is off

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Character view", "Biome background", false, "A painted biome behind your character in the inventory. Off: the plain dark backdrop.");
        Automatic = c.Bind("Character view", "Automatic background", true,
            "The character view's background follows your progress: Meadows, then the next biome each time you defeat a boss yourself (other players' kills don't count). It never goes back. Off: the background below.");
        Chosen = c.Bind("Character view", "Background", Biome.Meadows, "The character view's background while Automatic is off.");
    }
    // The biome's own name, spelled with a space where it has two words ("Deep North", not "DeepNorth").
    public static string Name(Biome b)
        => b == Biome.DeepNorth ? "Deep North" : b == Biome.BlackForest ? "Black Forest" : b.ToString();
    // The bosses in order; beating one moves the backdrop on to the next biome.
    static readonly string[] BossNames = { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
    /// <summary>
    /// Same order as BossNames; index i means boss i, and beating it gives stage i + 1.
    /// </summary>
    static readonly string[] BossKeys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
    const string SaveKey = "rhui_preview_stage_own";

    public static Biome Current
    {
        get
        {
            // Before Init has run, this falls back to the automatic stage.
            if (Automatic == null || Automatic.Value)
                return (Biome)Stage();
            return Chosen.Value;
        }
    }

    // How far this character has got, as a count of backdrops: 0 Meadows at
    // the start, one more each boss. Remembered in the player's custom data
    // and never lowered: the larger of the saved stage and what the game says
    // wins. Checked at most once a second.
    static float nextCheck;
    static Player checkedFor;
    static int stage;

    static int Stage()
    {
        var p = Player.m_localPlayer;
        if (p == null)
            return 0;
        // A different local player, such as after a character switch, skips the one-second wait.
        // Unscaled time keeps the check running while the game is paused.
        if (p == checkedFor && Time.unscaledTime < nextCheck)
            return stage;
        checkedFor = p;
        nextCheck = Time.unscaledTime + 1f;

        int saved = 0;
        if (p.m_customData.TryGetValue(SaveKey, out var s))
            int.TryParse(s, out saved);

        // The furthest boss this save has beaten - see Defeated.
        int fromGame = 0;
        // This takes the furthest boss beaten, not a count, so beating only the third boss (i = 2)
        // still gives stage 3, Mountain.
        for (int i = 0; i < BossKeys.Length; i++)
            if (Defeated(p, i))
                fromGame = i + 1;

        // Seven bosses cap the stage at 7, Deep North, so Ocean is only ever shown when chosen by
        // hand.
        stage = Mathf.Clamp(Mathf.Max(saved, fromGame), 0, BossKeys.Length);
        // Written only when the stage grows, so the saved value never goes down even if the game
        // later reports less.
        if (stage > saved)
            p.m_customData[SaveKey] = stage.ToString();
        return stage;
    }

    // Has this save beaten the boss: the profile's own kill count for it
    // first, then the player's unique key for that boss.
    static bool Defeated(Player p, int boss)
    {
        try
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            var stats = profile != null ? profile.m_playerStats[0].m_enemyStats[0] : null;
            if (stats != null && stats.TryGetValue(BossNames[boss], out var n) && n > 0)
                return true;
        }
        catch (Exception e) { RhSafe.Swallowed(e, "CydaDor\\Inventory\\PreviewBackdrop.cs", 70, "Defeated"); }
        try { return p.HaveUniqueKey(BossKeys[boss]); }
        catch { return false; }
    }

    static readonly Dictionary<Biome, Texture2D> cache = new();

    // No ImageConversion in this build's references: resolve it once by
    // reflection, and stop asking if it is not there.
    static readonly MethodInfo loadImage =
        Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

    // Backdrops run bright, which reads as garish behind the inventory, so
    // each gets muted once when it is loaded: how much colour is drawn toward
    // its luminance, and how dark it goes overall.
    const float Drain = 0.6666667f;
    const float Dim = 0.9f;

    static void Mute(Texture2D t)
    {
        var px = t.GetPixels32();
        for (int j = 0; j < px.Length; j++)
        {
            var c = px[j];
            // Worked example with pure red (255,0,0): y is about 76. Red becomes about 136 * 0.9,
            // which is 122, and green and blue become about 51 * 0.9, which is 45. The result
            // never goes above 229, so the byte casts cannot wrap.
            float y = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            px[j] = new Color32(
                (byte)(Mathf.Lerp(c.r, y, Drain) * Dim),
                (byte)(Mathf.Lerp(c.g, y, Drain) * Dim),
                (byte)(Mathf.Lerp(c.b, y, Drain) * Dim), 255);
        }
        // Apply below makes the texture unreadable, so this pass can only run once, before the
        // upload.
        t.SetPixels32(px);
        // Upload without mipmaps and drop the CPU-side copy.
        t.Apply(false, true);
    }

    // Loaded from the mod's folder once per biome and kept; a missing or
    // unreadable image is remembered as null.
    public static Texture2D Texture(Biome b)
    {
        if (cache.TryGetValue(b, out var t))
            return t;
        t = null;
        try
        {
            string path = Path.Combine(Plugin.ModDir, "backgrounds", Files[(int)b] + ".jpg");
            if (File.Exists(path))
            {
                // RGB24, no mips: the backdrop is a flat image that is never
                // scaled down far.
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                tex.name = "rhui_backdrop_" + Files[(int)b];
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                t = tex;
                if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { t, File.ReadAllBytes(path), false }))
                {
                    UnityEngine.Object.Destroy(t);
                    t = null;
                }
                else
                {
                    Mute(t);
                    UnityEngine.Object.DontDestroyOnLoad(t);
                }
            }
            else
            {
                Plugin.Log.LogWarning("Missing background " + path);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Background: " + e.Message);
            t = null;
        }
        // A null is cached too, so a missing file is logged and looked for only once.
        return cache[b] = t;
    }
}
