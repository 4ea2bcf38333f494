using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CydaDor;

/// <summary>Fades our main menu out and the game's loading screen in when a world is entered.
/// A transparent panel in front of everything blocks clicks during the fade. If the game comes
/// back to its main menu, our menu is restored and the fade is dropped.</summary>
public class MenuExit : MonoBehaviour
{
    private const float FadeTime = 0.5f;
    private CanvasGroup loadingGroup;
    private GameObject loading;
    private CanvasGroup ours;
    private Image dark;
    private float t;

    private static void Begin(FejdStartup f)
    {
        const string name = "CydaDor_Leaving";
        var front = Jotunn.Managers.GUIManager.CustomGUIFront;
        // Only one fade panel may exist; a repeated transition keeps the running one.
        if (front == null || front.transform.Find(name) != null) return;

        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(front.transform, false);
        // Last sibling so the panel sits in front of the other front GUI and catches its clicks.
        rt.SetAsLastSibling();
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        var e = go.AddComponent<MenuExit>();
        // A clear panel in front of everything, so nothing can be clicked while the menu fades.
        e.dark = go.AddComponent<Image>();
        e.dark.color = new Color(0f, 0f, 0f, 0f);
        e.dark.raycastTarget = true;

        if (f != null && f.m_loading != null)
        {
            e.loading = f.m_loading;
            e.loadingGroup = f.m_loading.GetComponent<CanvasGroup>() ?? f.m_loading.AddComponent<CanvasGroup>();
            // Alpha goes to 0 before activation so the loading screen never shows at full opacity.
            e.loadingGroup.alpha = 0f;
            f.m_loading.SetActive(true);
        }
        GameObject root = UiRoot.Instance != null ? UiRoot.Instance.gameObject : null;
        if (root != null) e.ours = root.GetComponent<CanvasGroup>() ?? root.AddComponent<CanvasGroup>();
    }

    private void Update()
    {
        t += Time.unscaledDeltaTime;
        // Smoothstep easing of the 0.5 s fade: at t = 0.125 s, f = 0.25 and e = 0.156; at t = 0.25
        // s, f = e = 0.5.
        float f = Mathf.Clamp01(t / FadeTime), e = f * f * (3f - 2f * f);
        if (ours != null) { ours.alpha = 1f - e; ours.blocksRaycasts = false; }
        if (loadingGroup != null) loadingGroup.alpha = e;
    }

    private void LateUpdate()
    {
        var f = FejdStartup.instance;
        // Nothing is undone in the first 3 s, while the main menu is still active behind the fade.
        if (t <= 3f || f == null || f.m_mainMenu == null || !f.m_mainMenu.activeInHierarchy) return;
        if (f.m_loading.activeSelf || !FejdStartupIsVisible(f)) return;
        // Back at the main menu: restore it and drop our fade.
        if (ours != null) { ours.alpha = 1f; ours.blocksRaycasts = true; }
        if (loadingGroup != null) loadingGroup.alpha = 1f;
        // Removes the panel and this component, so a later Begin can build a new one.
        Destroy(gameObject);
    }

    private static bool FejdStartupIsVisible(FejdStartup f)
    {
        var g = f.m_mainMenu.GetComponentInParent<CanvasGroup>();
        return g != null && g.alpha > 0.9f;
    }

    /// <summary>Starts our fade when the game heads for the world scene.</summary>
    [HarmonyPatch(typeof(FejdStartup), "TransitionToMainScene")]
    private static class Leaving
    {
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                if (!Plugin.Enabled.Value) return;
                MenuExit.Begin(__instance);
                // Unless the game starts instantly, load the main scene shortly after our fade
                // instead of waiting on the game's own delay.
                if (!(Traverse.Create(__instance).Field("m_instantStart").GetValue() is bool instant
                      && instant))
                {
                    // Cancel first so only one delayed load is pending; 0.6 s lets the 0.5 s fade
                    // finish.
                    __instance.CancelInvoke("LoadMainSceneIfBackendSelected");
                    __instance.Invoke("LoadMainSceneIfBackendSelected", 0.6f);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Menu exit: {e.Message}"); }
        }
    }
}

/// <summary>Closes popups that other mods push while the game's start screen is up, unless the
/// popup was raised by a button click.</summary>
[HarmonyPatch(typeof(UnifiedPopup), nameof(UnifiedPopup.Push))]
public static class MenuPopups
{
    private static void Postfix()
    {
        try
        {
            if (FejdStartup.instance == null || !Plugin.Enabled.Value || !Plugin.HideModPopups.Value) return;
            string source = UnaskedFrom();
            if (source == null) return;
            // Runs right after Push, so the popup just pushed is the one popped.
            UnifiedPopup.Pop();
            Plugin.Log.LogInfo($"Main menu: closed a popup from {source}");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Main menu popups: {e.Message}"); }
    }

    /// <summary>The nearest assembly (after plumbing) that pushed the popup, or null if the popup
    /// should be left alone: when it came from a button click, from the game, from Unity or from
    /// our own assemblies.</summary>
    private static string UnaskedFrom()
    {
        // Skips this method and Postfix; Harmony wrapper frames are dropped by Plumbing.
        var frames = new System.Diagnostics.StackTrace(2, false).GetFrames() ?? new System.Diagnostics.StackFrame[0];
        string first = null;
        foreach (var frame in frames)
        {
            var type = frame.GetMethod()?.DeclaringType;
            if (type == null || type == typeof(UnifiedPopup)) continue;
            // Any click-handling frame anywhere in the stack means the player asked for the popup,
            // so it is kept.
            if (type.FullName.StartsWith("UnityEngine.EventSystems.ExecuteEvents") ||
                type.FullName.StartsWith("UnityEngine.UI.Button")) return null;
            if (first == null)
            {
                string name = type.Assembly.GetName().Name;
                // Only the first non-plumbing assembly is kept, but the scan goes on to look for
                // click handlers.
                if (!Plumbing(name)) first = name;
            }
        }
        // Popups from the game, Unity or our own assemblies are left open.
        return null == first || first == "assembly_valheim" || first.StartsWith("UnityEngine") || first.StartsWith("Runeheim") ? null : first;
    }

    private static bool Plumbing(string assembly) =>
        assembly == "0Harmony" ||
        assembly == "mscorlib" ||
        assembly == "netstandard" ||
        assembly.StartsWith("MonoMod") ||
        assembly.StartsWith("DMD") ||
        assembly.StartsWith("System") ||
        assembly.StartsWith("HarmonySharedState");
}
