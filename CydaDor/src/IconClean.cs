using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace CydaDor;

/// Icons whose art leaves something behind around the rim. A copy of each icon
/// is read back from the GPU and its outermost pixels are faded on the alpha
/// only, never the colour. An icon whose rim is faint all round also gets a
/// soft round fade towards its corners, and near-invisible specks are cleared.
/// When the cleaning would take away too much, the original is kept.
public static class IconClean
{
    // cache[original] = sprite to draw in its place; original stands in when
    // nothing is worth changing, so nothing is asked of an icon twice
    private static readonly Dictionary<Sprite, Sprite> cache = new Dictionary<Sprite, Sprite>();
    /// <summary>
    /// Sprites waiting for an async readback. Get and the warm-up loops never request these again.
    /// </summary>
    private static readonly HashSet<Sprite> pending = new HashSet<Sprite>();

    // icons waiting to be requested: the player's inventory and the ObjectDB's
    // icons, handed out a few per frame
    private static readonly Queue<Sprite> warm = new Queue<Sprite>();
    private static bool warmed;

    /// The sprite to draw for this one: itself while its copy is not ready yet,
    /// or when it has nothing to fix.
    public static Sprite Get(Sprite s)
    {
        if (s == null) return null;
        if (cache.TryGetValue(s, out var clean)) return clean;
        if (!pending.Contains(s)) Request(s);
        // Request may already have filled the cache: too small or large, or read back
        // synchronously.
        return cache.TryGetValue(s, out clean) ? clean : s;
    }

    private static void Request(Sprite s)
    {
        var tex = s.texture;
        var r = s.textureRect;
        int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
        // 4 to 1024 pixels a side. Clean reads a ring two pixels in, which needs at least 4.
        // Skipped icons are cached as themselves.
        if (tex == null || w < 4 || h < 4 || w > 1024 || h > 1024) { cache[s] = s; return; }
        using (Perf.Time("iconclean"))
        {
            // This must be released on every path: in the finally below, or in the readback
            // callback.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Copies only the sprite's rectangle out of its atlas. A 64×64 rect at (128,0) in a
            // 256×256 atlas gives scale (0.25,0.25) and offset (0.5,0).
            Graphics.Blit(tex, rt, new Vector2(r.width / tex.width, r.height / tex.height), new Vector2(r.x / tex.width, r.y / tex.height));
            if (!SystemInfo.supportsAsyncGPUReadback)
            {
                // The previously active target is put back in finally, even if reading fails.
                var prev = RenderTexture.active;
                try
                {
                    RenderTexture.active = rt;
                    var read = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                    read.ReadPixels(new Rect(0f, 0f, w, h), 0, 0, false);
                    var px = read.GetPixels32();
                    UnityEngine.Object.Destroy(read);
                    Finish(s, px, w, h);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Icon clean " + s.name + ": " + e.Message); cache[s] = s; }
                finally { RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt); }
                return;
            }
            // Marked pending before the request, so calls made before the callback do not request
            // it twice.
            pending.Add(s);
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
            {
                pending.Remove(s);
                try
                {
                    // The sprite may have been destroyed meanwhile. It is then not cached at all.
                    if (req.hasError || s == null) { if (s != null) cache[s] = s; return; }
                    using (Perf.Time("iconclean")) Finish(s, req.GetData<Color32>().ToArray(), w, h);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Icon clean " + (s != null ? s.name : "?") + ": " + e.Message);
                    if (s != null) cache[s] = s;
                }
                finally { RenderTexture.ReleaseTemporary(rt); }
            });
        }
    }

    // an icon that is nearly empty, or that would lose more than a fifth of its
    // coverage, keeps its original
    private static void Finish(Sprite s, Color32[] px, int w, int h)
    {
        long before = 0;
        foreach (var p in px) before += p.a;
        // Below an average alpha of 1/40 the icon is nearly empty. A 64×64 icon needs a total
        // above 26112.
        if (before < (long)w * h * 255 / 40) { cache[s] = s; return; }
        Clean(px, w, h);
        long after = 0;
        foreach (var p in px) after += p.a;
        // Cleaning that removes more than 20% of total alpha is thrown away.
        if (after < before * 0.8f) { cache[s] = s; return; }
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "rhui_icon_" + s.name
        };
        tex.SetPixels32(px);
        // No mipmaps, and the CPU copy is released. The texture is no longer readable.
        tex.Apply(false, true);
        cache[s] = Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), s.pixelsPerUnit);
    }

    private static void Clean(Color32[] px, int w, int h)
    {
        // sample a ring two pixels in from the edge
        float edgeSum = 0f;
        int edgeN = 0, solid = 0, visible = 0;
        void Edge(Color32 x)
        {
            edgeSum += x.a;
            edgeN++;
            if (x.a > 200) solid++;
            if (x.a > 100) visible++;
        }
        // Rows 2 and h-3, columns 2 and w-3. Corners are counted twice, so edgeN is 2w+2h.
        for (int x = 0; x < w; x++) { Edge(px[2 * w + x]); Edge(px[(h - 3) * w + x]); }
        for (int y = 0; y < h; y++) { Edge(px[y * w + 2]); Edge(px[y * w + w - 3]); }
        bool busyEdge = visible > edgeN * 0.15f;

        // a faint haze all round: fade it out towards the corners
        if (edgeSum / edgeN / 255f > 0.015f && solid == 0 && !busyEdge)
        {
            float cx = (w - 1) / 2f, cy = (h - 1) / 2f, radius = Mathf.Min(w, h) / 2f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Distance in units of half the shorter side. 0.835 gives t=0.5 and keeps 75%
                    // of alpha. Beyond 1.05 nothing is kept.
                    float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) / radius;
                    float t = Mathf.InverseLerp(0.62f, 1.05f, dist);
                    float keep = 1f - t * t;
                    int i = y * w + x;
                    px[i].a = (byte)Mathf.RoundToInt(px[i].a * keep);
                }
        }

        // near-invisible specks go softly
        for (int i = 0; i < px.Length; i++)
        {
            float a = px[i].a / 255f;
            // Below 0.025 alpha goes to zero. From 0.025 up to 0.08 it is scaled by a smoothstep,
            // so 0.0525 becomes about 0.026. Higher alphas are untouched.
            if (a < 0.08f)
                px[i].a = (byte)Mathf.RoundToInt(a * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.025f, 0.08f, a)) * 255f);
        }

        // the outer band fades towards the edge; opaque pixels keep all but the outermost two
        int band = busyEdge ? 2 : Mathf.Max(3, Mathf.RoundToInt(Mathf.Min(w, h) * 0.08f));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int d = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                if (d >= band) continue;
                int i = y * w + x;
                // Alpha times d/band: with band 5, the border row goes to 0 and the next to a
                // fifth. Pixels above 200 are touched only on the outer two rows.
                if (px[i].a <= 200 || d < 2) px[i].a = (byte)(px[i].a * d / band);
            }
    }

    /// Fills the queue once (inventory, then every item's first icon) and
    /// requests up to two icons a frame, with at most four in flight.
    public static void WarmTick()
    {
        var player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        if (!warmed)
        {
            warmed = true;
            // The inventory goes in first, so icons the player sees are requested first.
            foreach (var item in player.GetInventory().GetAllItems()) Enqueue(item.GetIcon());
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null) continue;
                if (drop.m_itemData?.m_shared?.m_icons != null && drop.m_itemData.m_shared.m_icons.Length != 0)
                    Enqueue(drop.m_itemData.m_shared.m_icons[0]);
            }
        }
        // In-flight counts only async readbacks. Synchronous ones finish before the next request.
        for (int i = 0; i < 2 && warm.Count > 0 && pending.Count < 4; i++)
        {
            var s = warm.Dequeue();
            // Duplicates in the queue are dropped here rather than when queued.
            if (s != null && !cache.ContainsKey(s) && !pending.Contains(s)) Request(s);
        }
    }

    private static void Enqueue(Sprite s)
    {
        if (s != null) warm.Enqueue(s);
    }

    /// Queues every icon of every item, then the player's inventory.
    public static void WarmAll()
    {
        if (ObjectDB.instance != null)
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                var icons = drop?.m_itemData?.m_shared?.m_icons;
                if (icons != null) foreach (var icon in icons) Enqueue(icon);
            }
        var player = Player.m_localPlayer;
        if (player != null)
        {
            // warmed is set only with a player present. Otherwise WarmTick later queues the
            // inventory and first icons again, and those repeats are dropped at dequeue.
            warmed = true;
            foreach (var item in player.GetInventory().GetAllItems()) Enqueue(item.GetIcon());
        }
    }

    /// icons still queued or being read back
    public static int Busy => warm.Count + pending.Count;

    /// <summary>
    /// Same draining as WarmTick, with the caller's limits. It never fills the queue.
    /// </summary>
    public static void WarmStep(int perFrame, int inFlight)
    {
        for (int i = 0; i < perFrame && warm.Count > 0 && pending.Count < inFlight; i++)
        {
            var s = warm.Dequeue();
            if (s != null && !cache.ContainsKey(s) && !pending.Contains(s)) Request(s);
        }
    }
}
