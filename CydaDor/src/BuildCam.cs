using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CydaDor;
/*
 * Freecam building.
 *
 * With a build tool in hand, the freecam key detaches the camera from the player so
 * it can fly around within reach of the crafting station you were standing at when
 * you started.  The player stays where they are; only the view and the build ray move.
 *
 * The camera does not pass through terrain, and placement reach is widened to match
 * the station's range while flying.  Pressing the key again, putting the tools away
 * or losing the tool ends the mode.
 */
public static class BuildCam
{
  public static bool Active { get; private set; }

  private static float yaw, pitch;
  private static CraftingStation station;
  private static Vector3 lastSafe;
  private static bool haveSafe;
  private const float Clearance = 0.4f;
  private static readonly int TerrainMask = LayerMask.GetMask("terrain");

  private static readonly AccessTools.FieldRef<List<CraftingStation>> AllStations =
    AccessTools.StaticFieldRefAccess<List<CraftingStation>>(AccessTools.Field(typeof(CraftingStation), "m_allStations"));
  private static readonly MethodInfo mUpdatePlacement = AccessTools.Method(typeof(Player), "UpdatePlacement");
  private static readonly MethodInfo mTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
  private static bool TakeInput(Player p)
  {
    // Any failure or missing method counts as no input, so a throw here never flies the camera or
    // toggles the mode.
    try { return mTakeInput != null && (bool)mTakeInput.Invoke(p, null); }
    catch { return false; }
  }
  private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
    AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
  private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
    AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
  /// <summary>
  /// Null until first read. The plugin lookup and the warning then happen only once per session.
  /// </summary>
  private static bool? other;  // another build camera installed, read once

  public static bool Allowed =>
    Logistics.Master.Value && Logistics.Freecam.Value && Logistics.ServerFreecam.Value && !OtherBuildCam && !PovBridge.PovFlies;

  //   Another mod moves the camera the same way, and fighting it over one Transform
  // is worse than leaving this off.
  public static bool OtherBuildCam
  {
    get {
      if (other == null) {
        string name =
          BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Azumatt.BuildCameraCHE") ? "Build Camera (Azumatt)" :
          AccessTools.TypeByName("RunicBuildCamera.Integration.BuildCameraRuntime") != null ? "Runic Build Camera" : null;
        other = name != null;
        if (name != null)
          Plugin.Log.LogWarning(name + " is installed: Runeheim freecam building is off until it's removed.");
      }
      return (bool)other;
    }
  }

  //   Holding a tool, not the actual build.
  private static bool HasTool(Player p) { return RightItem(p)?.m_shared.m_buildPieces != null; }

  //   Reach is the station's own build range or the server's freecam range, whichever
  // is larger, measured flat on the ground.
  private static float Range(CraftingStation s)
  {
    return Mathf.Max(s.m_rangeBuild, Logistics.ServerFreecamRange.Value);
  }
  /// <summary>
  /// This is the squared horizontal distance, so callers compare it against range squared. For
  /// example, 6 east and 8 north gives 100, which is within a range of 10.
  /// </summary>
  private static float Flat(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return dx * dx + dz * dz; }
  private static CraftingStation Nearest(Vector3 point, string name = null)
  {
    CraftingStation best = null;
    float bestDist = float.MaxValue;
    foreach (var s in AllStations())
    {
      if (s == null) continue;
      if (name != null && s.m_name != name) continue;
      float d = Flat(s.transform.position, point);
      float range = Range(s);
      // The strict less-than keeps the first station found when two are at the same distance.
      if (d <= range * range && d < bestDist) { best = s; bestDist = d; }
    }
    return best;
  }

  private static void Enable(Player p)
  {
    station = Nearest(p.transform.position);
    if (station == null) { p.Message(MessageHud.MessageType.Center, "Freecam needs a crafting station nearby"); return; }
    // The current view, so turning on does not throw the camera somewhere new.
    Vector3 e = p.m_eye.rotation.eulerAngles;
    // eulerAngles gives 0 to 360, so looking up shows as values above 180. For example, 350
    // becomes -10, which keeps the -89 to 89 clamp meaningful.
    pitch = e.x > 180f ? e.x - 360f : e.x;
    yaw = e.y;
    if (GameCamera.instance != null) { lastSafe = GameCamera.instance.transform.position; haveSafe = true; }
    Active = true;
    p.Message(MessageHud.MessageType.TopLeft, "Freecam building");
  }
  //   The normal build camera comes back on its own, which is what leaving the mode
  // should feel like.
  public static void Disable()
  {
    if (!Active) return;
    Active = false;
    station = null;
    haveSafe = false;
  }

  private static void Fly(Transform cam, Player p, float dt)
  {
    // Mouse axes are already per-frame deltas, so they are not scaled by dt. The stick is a rate
    // of 110 degrees per second, so it is multiplied by dt.
    yaw += PlayerController.m_mouseSens * Input.GetAxis("Mouse X") + ZInput.GetJoyRightStickX() * 110f * dt;
    float invert = PlayerController.m_invertMouse ? -1f : 1f;
    pitch = Mathf.Clamp(pitch - (invert * PlayerController.m_mouseSens * Input.GetAxis("Mouse Y") - ZInput.GetJoyRightStickY() * 110f * dt), -89f, 89f);
    cam.rotation = Quaternion.Euler(pitch, yaw, 0f);

    Vector3 move = Vector3.zero;
    if (ZInput.GetButton("Left")) move -= Vector3.right;
    if (ZInput.GetButton("Right")) move += Vector3.right;
    if (ZInput.GetButton("Forward")) move += Vector3.forward;
    if (ZInput.GetButton("Backward")) move -= Vector3.forward;
    // Only the keys are normalised, so diagonals are not faster. The stick is added afterwards, so
    // keys plus stick can exceed unit length.
    move.Normalize();
    move += Vector3.right * ZInput.GetJoyLeftStickX() - Vector3.forward * ZInput.GetJoyLeftStickY();
    // Converting into camera space makes forward follow the pitch. Jump and crouch are added
    // afterwards in world space, so up and down stay vertical whatever the view.
    move = cam.TransformVector(move);
    if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) move += Vector3.up;
    if (ZInput.GetButton("Crouch") || ZInput.GetButtonPressedTimer("JoyCrouch") > 0.33f) move -= Vector3.up;

    float speed = (ZInput.GetButton("Run") ? p.m_runSpeed : p.m_walkSpeed) * Logistics.FreecamSpeed.Value;
    Vector3 target = cam.position + move * speed * dt;
    Vector3 centre = station.transform.position;
    float range = Range(station);
    Vector3 d = target - centre;
    // This clamp measures full 3D distance from the station, so flying higher leaves less
    // horizontal reach than Nearest's flat test allowed.
    if (d.sqrMagnitude > range * range) target = centre + d.normalized * range;
    cam.position = Terrain(cam.position, target);
  }

  //   The camera itself never collides, so without this it goes through cliffs and
  // through the ground.  The cast is one-sided: it corrects the camera for the frame,
  // it does not push the player anywhere.
  //   Snap back only if the last good spot is still clear; otherwise the camera stays
  // where it was.
  private static Vector3 Terrain(Vector3 from, Vector3 to)
  {
    Vector3 delta = to - from;
    float dist = delta.magnitude;
    // A near-zero move returns early, which also avoids dividing by zero below.
    if (dist < 0.0001f) return from;
    if (Physics.SphereCast(from, Clearance, delta / dist, out RaycastHit hit, dist, TerrainMask, QueryTriggerInteraction.Ignore))
      to = from + (delta / dist) * Mathf.Max(0f, hit.distance - 0.02f);
    if (Physics.CheckSphere(to, Clearance, TerrainMask, QueryTriggerInteraction.Ignore))
    {
      if (haveSafe && !Physics.CheckSphere(lastSafe, Clearance, TerrainMask, QueryTriggerInteraction.Ignore)) return lastSafe;
      return from;
    }
    // Only a spot that passed both checks becomes the fallback.
    lastSafe = to;
    haveSafe = true;
    return to;
  }

  [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
  private static class CameraPatch
  {
    private static bool Prefix(GameCamera __instance, float dt)
    {
      if (!Active) return true;
      try
      {
        Player p = Player.m_localPlayer;
        // A destroyed station reads as null here. That ends the mode and hands this frame back to
        // the game's camera.
        if (p == null || station == null) { Disable(); return true; }
        if (!Console.IsVisible() && TakeInput(p) && !Hud.IsPieceSelectionVisible())
          Fly(__instance.transform, p, dt);
      }
      catch (Exception e) { Plugin.Log.LogWarning("Freecam camera: " + e.Message); Disable(); return true; }
      // Skipping UpdateCamera keeps the pose set by Fly. While the console or piece menu is open,
      // the camera simply holds still.
      return false;
    }
  }

  [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
  private static class NoWalking
  {
    private static bool Prefix(ref bool __result)
    {
      if (!Active) return true;
      // Reporting no input keeps the character from walking on the same keys that move the camera.
      __result = false;
      return false;
    }
  }

  //   While flying, the player's own update is replaced: only the hotbar keys,
  // putting the tools away and placement run.
  [HarmonyPatch(typeof(Player), nameof(Player.Update))]
  private static class PlayerUpdate
  {
    private static readonly string[] Hotbar = { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };

    private static bool Prefix(Player __instance)
    {
      if (!Active || __instance != Player.m_localPlayer) return true;
      try
      {
        if (!Allowed || !HasTool(__instance) || __instance.IsDead()) { Disable(); return true; }
        // With input blocked, the normal update is still skipped, so nothing else runs while
        // flying.
        if (!TakeInput(__instance)) return false;
        for (int i = 0; i < Hotbar.Length; i++)
          if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i)) || ZInput.GetButtonDown(Hotbar[i]))
            __instance.UseHotbarItem(i + 1);
        if (ZInput.GetButtonDown("Hide"))
        {
          //   Putting the tools away ends the freecam mode, instead of leaving the
          // camera wrong and the tool holstered.  Not while attacking.
          if ((RightItem(__instance) != null || LeftItem(__instance) != null) && !__instance.InAttack()) { __instance.HideHandItems(false, true); Disable(); return false; }
        }
        mUpdatePlacement?.Invoke(__instance, new object[] { true, Time.deltaTime });
      }
      catch (Exception e) { Plugin.Log.LogWarning("Freecam: " + e.Message); Disable(); return true; }
      return false;
    }

    private static void Postfix(Player __instance)
    {
      try
      {
        // Harmony runs this even when the prefix skipped the original, so the key can turn the
        // mode off while flying.
        if (__instance != Player.m_localPlayer || !Keys.Down(Logistics.FreecamKey.Value)) return;
        if (Active)
        {
          // Requiring input means typing in chat or a menu never toggles the mode.
          if (TakeInput(__instance)) Disable();
        }
        else if (Allowed && TakeInput(__instance) && HasTool(__instance))
          Enable(__instance);
      }
      catch (Exception e) { Plugin.Log.LogWarning("Freecam key: " + e.Message); }
    }
  }

  //   Ray reach for placing, hovering, copying and removing is widened while flying,
  // so pieces at the edge of the station's range can still be reached.
  [HarmonyPatch]
  private static class PlaceDistance
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      foreach (string n in new[] { "PieceRayTest", "UpdateWearNTearHover", "CopyPiece", "RemovePiece" })
      {
        MethodInfo m = AccessTools.DeclaredMethod(typeof(Player), n);
        if (m != null) yield return m;
      }
    }

    private static void Prefix(ref float ___m_maxPlaceDistance, out float __state)
    {
      // The original value is saved so the Finalizer can restore it. The widening then lasts one
      // call and never builds up across calls.
      __state = ___m_maxPlaceDistance;
      if (Active && station != null)
        ___m_maxPlaceDistance = Mathf.Max(___m_maxPlaceDistance, Range(station) * 2f + 10f);
    }
    private static Exception Finalizer(Exception __exception, ref float ___m_maxPlaceDistance, float __state)
    {
      // The Finalizer runs even when the patched method throws, so the reach is restored either
      // way. Returning the exception passes it on unchanged.
      ___m_maxPlaceDistance = __state;
      return __exception;
    }
  }

  //   Everything that asks "is there a workbench near here" uses this, so while
  // flying a station within the freecam reach counts too.
  [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
  private static class StationInRange
  {
    private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
    {
      // The game's own answer is kept. Only a miss is filled in, and only while flying.
      if (__result != null || !Active) return;
      // On failure the result stays null, as the game decided.
      try { __result = Nearest(point, name); }
      catch { }
    }
  }
}
