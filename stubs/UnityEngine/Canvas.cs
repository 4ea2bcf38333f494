// Stand-in for the game engine (UnityEngine): Canvas, CanvasGroup, Camera, RectTransformUtility, renderers.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static event WillRenderCanvases preWillRenderCanvases;
        static bool s_Raising;
        internal static void RaiseWillRender() { if (s_Raising) return; s_Raising = true; try { EngineLoop.Safe(preWillRenderCanvases); EngineLoop.Safe(willRenderCanvases); } finally { s_Raising = false; } }
        internal static void ResetAll() { willRenderCanvases = null; preWillRenderCanvases = null; }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        float m_Scale = 1f;
        public float scaleFactor { get => m_Scale; set => m_Scale = value <= 0 ? 1f : value; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas => rootCanvas == this;
        public Canvas rootCanvas { get { Canvas r = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null && c.enabled) r = c; } return r; } }
    }
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }
        internal static void ResetAll() { onPreCull = onPreRender = onPostRender = null; current = null; RenderTexture.active = null; }
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => m_Aspect > 0 ? m_Aspect : (float)pixelWidth / Math.Max(1, pixelHeight); set => m_Aspect = value; }
        float m_Aspect;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// Unlike Unity's Camera.Render, which draws the camera's view into its target, this stub
        /// draws nothing: it only makes this camera current, raises onPreCull, onPreRender and
        /// onPostRender in that order, and then restores the previous current camera.
        /// </summary>
        public void Render() { var p = current; current = this; EngineLoop.Safe(onPreCull, this); EngineLoop.Safe(onPreRender, this); EngineLoop.Safe(onPostRender, this); current = p; }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p); float z = l.z;
            if (orthographic) return new Vector3((l.x / (orthographicSize * aspect) + 1) * 0.5f * pixelWidth, (l.y / orthographicSize + 1) * 0.5f * pixelHeight, z);
            float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2); if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3((l.x * f / aspect / z + 1) * 0.5f * pixelWidth, (l.y * f / z + 1) * 0.5f * pixelHeight, l.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float nx = s.x / pixelWidth * 2 - 1, ny = s.y / pixelHeight * 2 - 1;
            if (orthographic) return transform.TransformPoint(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, s.z));
            float f = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return transform.TransformPoint(new Vector3(nx * f * aspect * s.z, ny * f * s.z, s.z));
        }
    }
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        /// <summary>
        /// This stub always returns true. With a camera, it takes the screen point at the depth of
        /// the rect's pivot along the camera's forward axis. Unity instead intersects the camera
        /// ray with the rect's plane, and it returns false when the ray misses that plane.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            if (cam == null) { var l = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0)); l.z = 0; worldPoint = rect.TransformPoint(l); return true; }
            worldPoint = cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, Math.Abs(cam.transform.InverseTransformPoint(rect.position).z))); return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w); return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var l) && rect.rect.Contains(l);
    }
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }
}
