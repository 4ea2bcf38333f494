using HarmonyLib;
using RuneheimCore;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace CydaDor
{
    // A camera and a character model, drawn into a texture the game shows on an image.
    // The preview is a copy of the local player's equipped visual, placed in a spot
    // nothing else touches.
    public class PlayerPreview : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the last one created wins.
        /// </summary>
        public static PlayerPreview Instance;

        // Where the copy stands: high above the player, so nothing of the world is drawn
        private Vector3 Spot => src != null ? src.transform.position + Vector3.up * 300f : new Vector3(0f, 2000f, 0f);

        /// <summary>
        /// In screen pixels; times PixelScale it gives the texture size.
        /// </summary>
        public static Vector2 ViewSize = new Vector2(170f, 340f);
        private bool drawn;     // set by MarkDrawn at the target texture's post render; the image
                                // shows only once a picture actually exists in it

        // True once someone has looked this frame (an open panel that includes the player)
        public static bool Wanted;

        // Turn of the copy, in degrees around up
        public static float Yaw;

        // Orthographic picture with no downward tilt, centred at PovPos and PovSize high.
        // Set fresh each frame like Wanted.
        public static bool PovFrame;
        public static Vector2 PovPos;
        public static float PovSize = 1.3f;

        // Solid backdrop for windows that ask for one, reset each frame like Wanted
        public static Color? PlainBackdrop;
        public static readonly Color Backdrop = new Color(0.045f, 0.045f, 0.052f, 1f);
        // Picture aspect last fitted to the backdrop (negative: nothing fitted yet)
        private float backdropAspect = -1f;
        // Size and pixel scale the texture was made for; PixelScale is texels per screen pixel
        private Vector2 rtFor;
        private float rtScaleFor;
        /// <summary>
        /// Zero or less means 4 texels per pixel in MakeTexture.
        /// </summary>
        public static float PixelScale;

        private GameObject clone;       // copy of the equipped visual, out of gameplay
        private GameObject holder;      // inactive parent so the copy's parts start disabled
        private Camera cam;
        private Light keyLight, rimLight;
        private RenderTexture rt;
        private Player src;
        private string look = "";
        private bool wantedLast;

        private int settleFrames;
        private bool clothReset;
        private const int SettleFrames = 45;
        private Animator srcAnim, dstAnim;
        private bool soulsMirrored;

        private static readonly HarmonyLib.AccessTools.FieldRef<Character, GameObject> Visual =
            RhSafe.FieldRef<Character, GameObject>("m_visual");

        // The fields that decide what is equipped
        private static readonly string[] LookFields = {
            "m_modelIndex", "m_skinColor", "m_hairColor", "m_currentHairItemHash", "m_currentBeardItemHash",
            "m_currentHelmetItemHash", "m_currentChestItemHash", "m_currentLegItemHash", "m_currentShoulderItemHash",
            "m_currentShoulderItemVariant", "m_currentUtilityItemHash", "m_currentTrinketItemHash",
            "m_currentLeftItemHash", "m_currentRightItemHash", "m_currentLeftBackItemHash", "m_currentRightBackItemHash" };
        private static FieldInfo[] lookFields;

        public static RenderTexture Texture => Instance != null ? Instance.rt : null;

        // True once the camera has drawn the copy into the texture, so the image never shows
        // an empty target
        public static bool Ready => Instance != null && Instance.rt != null && Instance.rt.IsCreated() && Instance.drawn;

        private void Awake() { Instance = this; }

        private void LateUpdate()
        {
            // The old picture texture lives a couple of frames so rows holding it can let go first
            if (oldRt != null && Time.frameCount - oldRtFrame > 2)
            {
                // A texture parked at frame F is freed from frame F+3 on.
                FreeOld();
            }

            Player player = Player.m_localPlayer;
            bool want = Wanted && player != null && !player.IsDead();
            // Cleared on read, so a panel must ask every frame; a frame with no request hides the
            // preview.
            Wanted = false;
            bool pov = PovFrame;
            PovFrame = false;
            Color? plain = PlainBackdrop;
            PlainBackdrop = null;

            if (!want)
            {
                if (wantedLast)
                {
                    SetActive(false);
                }
                wantedLast = false;
                return;
            }

            // A different local player starts with an empty look, which forces a new copy below.
            if (src != Player.m_localPlayer)
            {
                src = Player.m_localPlayer;
                look = "";      // new character, new look
            }
            if (cam == null)
            {
                // Must come before MakeTexture, which assigns the camera's target.
                BuildRig();     // first want
            }
            // rtFor starts at zero size, so the first want always makes a texture.
            if (rtFor != ViewSize || rtScaleFor != PixelScale)
            {
                MakeTexture();      // size or pixel scale changed: fresh picture
            }

            // Gear changed: a new copy
            string now = Look();
            if (clone == null || now != look)
            {
                look = now;
                // If the visual is missing, clone stays null and the copy is tried again every
                // frame.
                MakeCopy();
            }
            if (clone == null)
            {
                return;
            }
            // Enabled only on the change from hidden to shown; MakeCopy sets a new copy's active
            // state itself.
            if (!wantedLast)
            {
                SetActive(true);
            }
            wantedLast = true;

            // RuneheimSouls' effects are mirrored onto each new copy once
            if (!soulsMirrored)
            {
                // MakeCopy sets this back to false, so each new copy gets one mirroring attempt.
                soulsMirrored = true;
                SoulsMirror();
            }

            Vector3 spot = Spot;
            clone.transform.position = spot;
            clone.transform.rotation = Quaternion.Euler(0f, 180f + Yaw, 0f); // untouched pose faces +z: away from the camera

            if (clothReset)
            {
                clothReset = false;
                foreach (var cloth in clone.GetComponentsInChildren<Cloth>(true))
                {
                    cloth.ClearTransformMotion();
                }
            }

            if (pov)
            {
                cam.orthographic = true;
                // At least 0.05, so a zero or negative PovSize still gives a valid orthographic
                // size.
                cam.orthographicSize = Mathf.Max(0.05f, PovSize);
                // With no rotation the camera looks along +z at the copy from 6.8 in front; PovPos
                // shifts the picture sideways and up.
                cam.transform.SetPositionAndRotation(spot + new Vector3(PovPos.x, PovPos.y, -6.8f), Quaternion.identity);
            }
            else
            {
                cam.orthographic = false;
                // 6.8 back and 1 up, aimed 0.95 up: a near-level view. The backdrop about 10 away
                // stays inside the far plane at 12.
                cam.transform.position = spot + new Vector3(0f, 1f, -6.8f);
                cam.transform.LookAt(spot + new Vector3(0f, 0.95f, 0f));
            }
            cam.backgroundColor = plain ?? Backdrop;    // solid backdrop when a window asks for one
            // Must be set before PlaceBackdrop, which reads it.
            plainNow = plain != null;
            // Key light in front and above, rim light behind
            keyLight.transform.position = spot + new Vector3(-1.2f, 2.2f, -2.4f);
            rimLight.transform.position = spot + new Vector3(1.6f, 2f, 1.8f);
            PlaceBackdrop(spot);

            // While Eldenheim's controller drives, the copy's animator is off and the source's
            // bones are copied; otherwise the copy's animator follows the source's parameters.
            if (EldenheimDrives())
            {
                if (dstAnim != null && dstAnim.enabled)
                {
                    // Switched off so the animator does not overwrite the copied bones before the
                    // render.
                    dstAnim.enabled = false;
                }
                CopyBones();
            }
            else
            {
                if (dstAnim != null && !dstAnim.enabled)
                {
                    dstAnim.enabled = true;
                }
                MirrorAnimator();
            }
        }

        // True while Eldenheim's controller is installed and active, read by reflection
        private static FieldInfo ehLocal;
        private static PropertyInfo ehActive;
        private static bool ehLooked;
        private static bool EldenheimDrives()
        {
            if (!ehLooked)
            {
                // Set before the lookup, so a missing controller type is searched for only once; a
                // controller that loads later is not seen.
                ehLooked = true;
                System.Type t = EldenheimKeys.EngineType("Controller");
                if (t != null)
                {
                    ehLocal = AccessTools.Field(t, "Local");
                    ehActive = AccessTools.Property(t, "Active");
                }
            }
            if (ehLocal == null || ehActive == null)
            {
                return false;
            }
            try
            {
                object st = ehLocal.GetValue(null);
                // Any reflection failure, including an Active that is not a bool, counts as not
                // driving.
                return st != null && (bool)ehActive.GetValue(st);
            }
            catch
            {
                return false;
            }
        }

        // Pairs the copy's bones to the source's by name, parent to child, once per copy
        private Transform[] boneSrc, boneDst;
        private struct BonePairs { public List<Transform> src; public List<Transform> dst; }

        private void PairBones(GameObject visual)
        {
            BonePairs pairs = new BonePairs { src = new List<Transform>(), dst = new List<Transform>() };
            if (visual != null && clone != null)
            {
                PairChildren(visual.transform, clone.transform, ref pairs);
            }
            boneSrc = pairs.src.ToArray();
            boneDst = pairs.dst.ToArray();
        }

        // Copies the source's local bone transforms onto the copy, then levels the feet
        private void CopyBones()
        {
            if (boneSrc == null)
            {
                return;
            }
            for (int i = 0; i < boneSrc.Length; i++)
            {
                Transform s = boneSrc[i], d = boneDst[i];
                if (s == null || d == null)
                {
                    continue;
                }
                d.localPosition = s.localPosition;
                d.localRotation = s.localRotation;
                d.localScale = s.localScale;
            }
            LevelFeet();
        }

        private Transform upL, legL, footL, upR, legR, footR;

        private static void PairChildren(Transform a, Transform b, ref BonePairs p)
        {
            for (int i = 0; i < b.childCount; i++)
            {
                Transform c = b.GetChild(i);
                // Each child of the copy is matched to the source child of the same name under the
                // paired parent. A child with no match is dropped together with its whole subtree.
                Transform p2 = a.Find(c.name);
                if (p2 == null)
                {
                    continue;
                }
                // Both lists grow together, so index i of each always names one pair.
                p.src.Add(p2);
                p.dst.Add(c);
                PairChildren(p2, c, ref p);
            }
        }

        // Three bones from hip to foot on each side
        private void FindLegs()
        {
            upL = legL = footL = upR = legR = footR = null;
            if (clone == null)
            {
                return;
            }
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                // Matched by the end of the name. If several transforms share an ending, the last
                // one in hierarchy order is kept.
                if (n.EndsWith("LeftUpLeg")) upL = t;
                else if (n.EndsWith("LeftLeg")) legL = t;
                else if (n.EndsWith("LeftFoot")) footL = t;
                else if (n.EndsWith("RightUpLeg")) upR = t;
                else if (n.EndsWith("RightLeg")) legR = t;
                else if (n.EndsWith("RightFoot")) footR = t;
            }
        }

        // When one foot is higher than the other by more than a centimetre, that leg is bent by
        // two-bone IK so its foot comes down to the lower foot's height, keeping its rotation.
        private void LevelFeet()
        {
            // The legs are searched again only when a foot is missing.
            if (footL == null || footR == null)
            {
                FindLegs();
            }
            if (upL == null || legL == null || footL == null || upR == null || legR == null || footR == null)
            {
                return;
            }
            Transform root = clone.transform;
            // Heights are taken in the copy's root space, so the copy's yaw and world height do
            // not matter.
            float hl = root.InverseTransformPoint(footL.position).y;
            float hr = root.InverseTransformPoint(footR.position).y;
            // 0.01 is one centimetre.
            if (Mathf.Abs(hl - hr) < 0.01f)
            {
                return; // level enough: leave it
            }

            Transform upper, mid, foot;
            if (hl > hr) { upper = upL; mid = legL; foot = footL; }     // left foot is the higher one
            else { upper = upR; mid = legR; foot = footR; }             // right foot is the higher one

            // The target is the foot's own place brought down to the lower foot's height
            Vector3 target = root.InverseTransformPoint(foot.position);
            // The higher foot moves straight down in root space and keeps its forward and sideways
            // place.
            target.y = Mathf.Min(hl, hr);
            Quaternion soleWas = foot.rotation;
            TwoBoneIK(upper, mid, foot, root.TransformPoint(target));
            foot.rotation = soleWas;        // so the toes keep pointing where the walk points them
        }

        // Two-bone IK: both joints turn about the limb's current bend axis to the angles the
        // law of cosines gives for the reach, then the upper bone swings toward the target.
        // The reach is kept a millimetre short of straight.
        private static void TwoBoneIK(Transform a, Transform b, Transform c, Vector3 target)
        {
            float l1 = (b.position - a.position).magnitude;     // thigh
            float l2 = (c.position - b.position).magnitude;     // shank
            // The reach is clamped between 1 mm and 1 mm short of the full leg. This keeps d above
            // zero for the divisions below and the cosines inside the arccos range.
            float d = Mathf.Clamp((target - a.position).magnitude, 1e-3f, l1 + l2 - 1e-3f);

            Vector3 forward = (c.position - a.position).normalized;     // the limb as it is now
            Vector3 kneeFwd = (b.position - a.position).normalized;
            Vector3 kneeToHip = (a.position - b.position).normalized;
            Vector3 tipFwd = (c.position - b.position).normalized;
            Vector3 goal = (target - a.position).normalized;

            float e1 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(forward, kneeFwd), -1f, 1f));     // current angle at the hip and at the knee
            // e2 is the inside angle at the knee, between knee-to-hip and knee-to-foot: the same
            // angle cos2 describes.
            float e2 = Mathf.Acos(Mathf.Clamp(Vector3.Dot(kneeToHip, tipFwd), -1f, 1f));
            // Angle between the limb as it is now and the direction to the target, used for the
            // swing.
            float have = Mathf.Acos(Mathf.Clamp(Vector3.Dot(forward, goal), -1f, 1f));

            // Angles the two bones want for the measured reach: the law of cosines
            float cos1 = Mathf.Clamp((l2 * l2 - l1 * l1 - d * d) / (-2f * l1 * d), -1f, 1f);
            float cos2 = Mathf.Clamp((d * d - l1 * l1 - l2 * l2) / (-2f * l1 * l2), -1f, 1f);
            // Example: a thigh and shank of 0.5 each and a reach of 0.8 give cos1 = 0.8, about
            // 36.9° at the hip, and cos2 = −0.28, about 106.3° inside the knee.
            float want1 = Mathf.Acos(cos1);
            float want2 = Mathf.Acos(cos2);

            Vector3 axis = Vector3.Cross(forward, kneeFwd);     // bends through the plane of the current limb
            Vector3 lift = Vector3.Cross(forward, goal);        // swings the limb onto the goal
            if (axis.sqrMagnitude < 1e-8f) return; // straight limb: nothing to bend in

            axis.Normalize();
            // Each bone turns about the common axis, carried into the bone's own space
            Quaternion fix1 = Quaternion.AngleAxis((want1 - e1) * Mathf.Rad2Deg, Quaternion.Inverse(a.rotation) * axis);
            Quaternion fix2 = Quaternion.AngleAxis((want2 - e2) * Mathf.Rad2Deg, Quaternion.Inverse(b.rotation) * axis);

            Quaternion swing = lift.sqrMagnitude > 1e-8f
                ? Quaternion.AngleAxis(have * Mathf.Rad2Deg, Quaternion.Inverse(a.rotation) * lift.normalized)
                : Quaternion.identity;
            // Both turns act in the hip's local frame, the bend first and then the swing. The knee
            // only bends.
            a.localRotation = a.localRotation * fix1 * swing;
            b.localRotation = b.localRotation * fix2;
        }

        // VisEquipment's fields holding the instances of worn pieces
        private static readonly string[] WornInstanceFields = {
            "m_helmetItemInstance", "m_chestItemInstances", "m_legItemInstances",
            "m_shoulderItemInstances", "m_utilityItemInstances", "m_trinketItemInstances",
            "m_leftItemInstance", "m_rightItemInstance", "m_leftBackItemInstance", "m_rightBackItemInstance" };

        // The copy's counterparts of the source's equipment mounts and worn instances, found by
        // their path under the visual: particle systems under them are the gear's own effects
        private List<Transform> WeaponRoots(GameObject visual)
        {
            List<Transform> roots = new List<Transform>();
            VisEquipment ve = src != null ? src.GetComponent<VisEquipment>() : null;
            if (ve == null || visual == null || clone == null)
            {
                return roots;
            }
            List<Transform> all = new List<Transform> { ve.m_rightHand, ve.m_leftHand, ve.m_backShield, ve.m_backMelee, ve.m_backTwohandedMelee, ve.m_backBow, ve.m_backTool, ve.m_backAtgeir };
            foreach (string f in WornInstanceFields)
            {
                // A field that does not resolve, or holds neither a GameObject nor a list, adds
                // nothing.
                object o = AccessTools.Field(typeof(VisEquipment), f)?.GetValue(ve);
                GameObject go = o as GameObject;
                if (go != null)
                {
                    all.Add(go.transform);
                    continue;
                }
                List<GameObject> gos = o as List<GameObject>;
                if (gos != null)
                {
                    foreach (GameObject g in gos)
                    {
                        if (g != null)
                        {
                            all.Add(g.transform);
                        }
                    }
                }
            }
            foreach (Transform n in all)
            {
                // Only mounts under the visual have a counterpart in the copy.
                if (n == null || !n.IsChildOf(visual.transform))
                {
                    continue;
                }
                List<string> path = new List<string>();
                // Names from the mount up to the visual, joined with '/' so Transform.Find can
                // walk the same path under the copy.
                for (Transform t = n; t != visual.transform; t = t.parent)
                {
                    path.Insert(0, t.name);
                }
                Transform mirror = clone.transform.Find(string.Join("/", path));
                if (mirror != null)
                {
                    roots.Add(mirror);
                }
            }
            return roots;
        }

        // For the first SettleFrames frames the copy's animator is driven toward the source's
        // state; after that it is switched off.
        private void HoldStill()
        {
            if (dstAnim == null)
            {
                dstAnim = clone.GetComponentInChildren<Animator>();
            }
            if (dstAnim == null)
            {
                return;
            }

            if (settleFrames < SettleFrames)
            {
                if (srcAnim == null)
                {
                    GameObject v = Visual.Invoke(src);
                    srcAnim = (v != null ? v.GetComponentInChildren<Animator>() : null);
                }
                foreach (var p in dstAnim.parameters)
                {
                    string pn = p.name.ToLowerInvariant();
                    if (p.type == AnimatorControllerParameterType.Bool)
                    {
                        dstAnim.SetBool(p.nameHash, pn.Contains("ground"));
                    }
                    else if (p.type == AnimatorControllerParameterType.Float)
                    {
                        dstAnim.SetFloat(p.nameHash, pn.Contains("state") && srcAnim != null ? srcAnim.GetFloat(p.nameHash) : 0f);
                    }
                    else if (p.type == AnimatorControllerParameterType.Int)
                    {
                        bool state = pn.Contains("state") || pn.Contains("weapon") || pn.Contains("equip");
                        dstAnim.SetInteger(p.nameHash, state && srcAnim != null ? srcAnim.GetInteger(p.nameHash) : 0);
                    }
                }
                if (!dstAnim.enabled)
                {
                    dstAnim.enabled = true;
                }
                // On the first frame a plainly standing source's states are copied outright
                if (settleFrames == 0 && srcAnim != null && PlayerIsPlain())
                {
                    for (int li = 0; li < srcAnim.layerCount && li < dstAnim.layerCount; li++)
                    {
                        AnimatorStateInfo si = srcAnim.GetCurrentAnimatorStateInfo(li);
                        dstAnim.Play(si.fullPathHash, li, si.normalizedTime % 1f);
                    }
                }
                settleFrames++;
            }
            else if (dstAnim.enabled)
            {
                dstAnim.enabled = false;
            }
        }

        // True when the player stands plainly on the ground: not sitting, attached, emoting,
        // crouching or swimming, and no emote, sit, attach or sleep flag set in its animator
        private bool PlayerIsPlain()
        {
            if (src == null || src.IsSitting() || src.IsAttached() || src.InEmote() || src.IsCrouching() ||
                src.IsSwimming() || !src.IsOnGround())
            {
                return false;
            }
            foreach (var p in srcAnim.parameters)
            {
                if (p.type != AnimatorControllerParameterType.Bool)
                {
                    continue;
                }
                string pn = p.name.ToLowerInvariant();
                if ((pn.Contains("emote") || pn.Contains("sit") || pn.Contains("attach") || pn.Contains("sleep")) &&
                    srcAnim.GetBool(p.nameHash))
                {
                    return false;
                }
            }
            return true;
        }

        // The copy's animator takes every parameter and the upper layers' weights of the source's
        private void MirrorAnimator()
        {
            if (src == null || clone == null)
            {
                return;
            }
            if (srcAnim == null)
            {
                GameObject v = Visual.Invoke(src);
                srcAnim = (v != null ? v.GetComponentInChildren<Animator>() : null);
            }
            if (dstAnim == null)
            {
                dstAnim = clone.GetComponentInChildren<Animator>();
            }
            // Does nothing while the copy's animator is disabled, which is the case whenever
            // Eldenheim drives.
            if (srcAnim == null || dstAnim == null || !dstAnim.isActiveAndEnabled)
            {
                return;
            }
            // Only float, int and bool parameters are copied; triggers are not.
            foreach (var p in srcAnim.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Float)
                {
                    dstAnim.SetFloat(p.nameHash, srcAnim.GetFloat(p.nameHash));
                }
                else if (p.type == AnimatorControllerParameterType.Int)
                {
                    dstAnim.SetInteger(p.nameHash, srcAnim.GetInteger(p.nameHash));
                }
                else if (p.type == AnimatorControllerParameterType.Bool)
                {
                    dstAnim.SetBool(p.nameHash, srcAnim.GetBool(p.nameHash));
                }
            }
            // Layer 0 is skipped: the base layer's weight is always one in Unity.
            for (int li = 1; li < srcAnim.layerCount && li < dstAnim.layerCount; li++)
            {
                dstAnim.SetLayerWeight(li, srcAnim.GetLayerWeight(li));
            }
        }

        // RuneheimSouls' preview hooks, looked up by name once: MirrorPreview carries its
        // effects from a visual onto the copy, PreviewSignature changes with those effects.
        private static MethodInfo soulsMirror;
        private static System.Func<GameObject, int> soulsSig;
        private static bool soulsLooked;
        private static void LookSouls()
        {
            if (soulsLooked)
            {
                return;
            }
            // Set first, so a missing RuneheimSouls is looked up only once.
            soulsLooked = true;
            System.Type t = AccessTools.TypeByName("RuneheimSouls.WeaponAuras");
            if (t == null)
            {
                return;
            }
            soulsMirror = AccessTools.Method(t, "MirrorPreview", new System.Type[] { typeof(GameObject), typeof(GameObject) });
            MethodInfo sig = AccessTools.Method(t, "PreviewSignature", new System.Type[] { typeof(GameObject) });
            if (sig != null)
            {
                // The delegate binds only to a static method taking a GameObject and returning
                // int. If it cannot, soulsSig stays null and the signature reads 0.
                try { soulsSig = (System.Func<GameObject, int>)System.Delegate.CreateDelegate(typeof(System.Func<GameObject, int>), sig); }
                catch (System.Exception ex) { RhSafe.Swallowed(ex); }
            }
        }

        private void SoulsMirror()
        {
            LookSouls();
            if (soulsMirror == null || clone == null || src == null)
            {
                return;
            }
            GameObject vis = Visual.Invoke(src);
            if (vis == null)
            {
                return;
            }
            // A failure is handed to RhSafe.Swallowed, and the copy is left without the effects.
            try { soulsMirror.Invoke(null, new object[] { vis, clone }); }
            catch (System.Exception ex) { RhSafe.Swallowed(ex); }
        }

        // RuneheimSouls' effect signature of the source's visual (0 without it)
        private int SoulsSignature()
        {
            LookSouls();
            if (soulsSig == null || src == null)
            {
                return 0;
            }
            GameObject vis = Visual.Invoke(src);
            if (vis == null)
            {
                return 0;
            }
            try { return soulsSig(vis); }
            catch (System.Exception ex) { RhSafe.Swallowed(ex); return 0; }
        }

        private void SetActive(bool on)
        {
            if (clone != null) clone.SetActive(on);
            if (cam != null) cam.enabled = on;
        }

        // Gear signature of the source: a string-joined reflection compare once per frame is
        // far cheaper than copying the model for nothing
        private string Look()
        {
            VisEquipment ve = src != null ? src.GetComponent<VisEquipment>() : null;
            if (ve == null)
            {
                return "";
            }
            // Resolved once; names that do not resolve are left out.
            if (lookFields == null)
            {
                var list = new List<FieldInfo>();
                foreach (string n in LookFields)
                {
                    FieldInfo fi = AccessTools.Field(typeof(VisEquipment), n);
                    if (fi != null) list.Add(fi);
                }
                lookFields = list.ToArray();
            }
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo fi in lookFields)
            {
                // The '|' separator keeps neighbouring values apart, so 1 and 23 never read the
                // same as 12 and 3.
                sb.Append(fi.GetValue(ve)).Append('|');
            }
            // Souls' effects, which the fields cannot see
            return sb.Append(SoulsSignature()).ToString();
        }

        // Pieces carrying a MagicaCloth component get their skinned meshes replaced by copies of
        // the original item meshes (or of the current ones), with the bone weights repaired
        private static void FreezeMagicaCloth(GameObject copy)
        {
            // A set, so a piece holding several cloth components is processed once.
            HashSet<Transform> pieces = new HashSet<Transform>();
            foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || !mb.GetType().Name.StartsWith("MagicaCloth"))
                {
                    continue;
                }
                Transform piece = mb.transform;
                // Up to this object's child of the model
                while (piece.parent != null && piece.parent != copy.transform)
                {
                    piece = piece.parent;
                }
                pieces.Add(piece);
            }
            foreach (Transform piece in pieces)
            {
                foreach (SkinnedMeshRenderer r in piece.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null)
                    {
                        continue;
                    }
                    // Instantiated, so the reweighting changes a private mesh and never the
                    // prefab's or the source's shared one. The prefab's original is preferred over
                    // the copy's current mesh.
                    Mesh frozen = UnityEngine.Object.Instantiate(OriginalMesh(r.sharedMesh.name) ?? r.sharedMesh);
                    RehomeWeights(frozen, r.bones);
                    r.sharedMesh = frozen;
                }
            }
        }

        private static readonly Dictionary<string, Mesh> originals = new Dictionary<string, Mesh>();

        // A readable mesh of the same name on one of ObjectDB's item prefabs, cached per name
        private static Mesh OriginalMesh(string runtimeName)
        {
            // Instantiated meshes carry "(Clone)" in their name; it is stripped to match the
            // prefab mesh's name.
            string wanted = runtimeName.Replace("(Clone)", "").Trim();
            Mesh m;
            if (originals.TryGetValue(wanted, out m))
            {
                return m;
            }
            m = null;
            if (ObjectDB.instance != null)
            {
                foreach (GameObject p in ObjectDB.instance.m_items)
                {
                    if (p == null)
                    {
                        continue;
                    }
                    foreach (SkinnedMeshRenderer r in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        // Only readable meshes qualify, since their weights are read and
                        // rewritten.
                        if (r.sharedMesh != null && r.sharedMesh.name == wanted && r.sharedMesh.isReadable)
                        {
                            m = r.sharedMesh;
                            break;
                        }
                    }
                    if (m != null) break;
                }
            }
            // Misses are cached as null too, so a name that was not found is never searched again.
            originals[wanted] = m;
            return m;
        }

        // Every vertex whose weights on live bones do not sum to one gets the remainder on the
        // head bone (or the first live bone); a vertex with no weight at all rides that bone
        // alone. Returns the number of vertices changed.
        private static int RehomeWeights(Mesh mesh, Transform[] bones)
        {
            // A slot counts only when its index lies inside the bones array and that bone still
            // exists.
            bool Ok(int r) { return r >= 0 && r < bones.Length && bones[r] != null; }
            if (!mesh.isReadable || bones == null || bones.Length == 0)
            {
                return 0;
            }
            // anchor is the first bone whose name contains "head" in any case; fallback is the
            // first live bone of all.
            int anchor = -1, fallback = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                if (fallback < 0)
                {
                    fallback = i;
                }
                if (anchor < 0 && bones[i].name.ToLowerInvariant().Contains("head"))
                {
                    anchor = i;
                }
            }
            if (anchor < 0)
            {
                anchor = fallback; // no head among them: any live bone beats an empty rig
            }
            if (anchor < 0)
            {
                // No live bone at all: nothing can take the weight, so the mesh is left as it is.
                return 0;
            }
            BoneWeight[] ws = mesh.boneWeights; // the property copies the array: read once
            if (ws.Length == 0)
            {
                return 0;
            }
            int fixedN = 0;
            for (int i = 0; i < ws.Length; i++)
            {
                BoneWeight w = ws[i];
                float w0 = Ok(w.boneIndex0) ? w.weight0 : 0f;
                float w1 = Ok(w.boneIndex1) ? w.weight1 : 0f;
                float w2 = Ok(w.boneIndex2) ? w.weight2 : 0f;
                float w3 = Ok(w.boneIndex3) ? w.weight3 : 0f;
                float sum = w0 + w1 + w2 + w3;
                // The 0.001 tolerance leaves alone vertices whose weights are only off by
                // rounding.
                if (sum >= 0.999f)
                {
                    continue;
                }
                fixedN++;
                if (sum < 0.001f)
                {
                    // No live weight at all: the vertex follows the anchor alone.
                    ws[i] = new BoneWeight { boneIndex0 = anchor, weight0 = 1f };
                    continue;
                }
                // Example: weights of 0.6 on a live bone and 0.3 on a destroyed one count as 0.6,
                // so 0.4 goes to the anchor and the vertex sums to 1 again.
                float remainder = 1f - sum;
                BoneWeight n = new BoneWeight
                {
                    boneIndex0 = w.boneIndex0, weight0 = w0,
                    boneIndex1 = w.boneIndex1, weight1 = w1,
                    boneIndex2 = w.boneIndex2, weight2 = w2,
                    boneIndex3 = w.boneIndex3, weight3 = w3,
                };
                // The remainder goes into the first slot that is dead or carries no weight.
                if (!Ok(n.boneIndex0) || w0 == 0f) { n.boneIndex0 = anchor; n.weight0 = remainder; }
                else if (!Ok(n.boneIndex1) || w1 == 0f) { n.boneIndex1 = anchor; n.weight1 = remainder; }
                else if (!Ok(n.boneIndex2) || w2 == 0f) { n.boneIndex2 = anchor; n.weight2 = remainder; }
                else { n.boneIndex3 = anchor; n.weight3 = remainder; }
                // Any slot still pointing at a missing bone is moved to the anchor with zero
                // weight, so no slot refers to a missing bone.
                if (!Ok(n.boneIndex0)) { n.boneIndex0 = anchor; n.weight0 = 0f; }
                if (!Ok(n.boneIndex1)) { n.boneIndex1 = anchor; n.weight1 = 0f; }
                if (!Ok(n.boneIndex2)) { n.boneIndex2 = anchor; n.weight2 = 0f; }
                if (!Ok(n.boneIndex3)) { n.boneIndex3 = anchor; n.weight3 = 0f; }
                ws[i] = n;
            }
            mesh.boneWeights = ws; // one array assignment
            return fixedN;
        }

        // A brand new copy each time the look changes, built under an inactive holder so
        // none of its parts run before it has been stripped of gameplay
        private void MakeCopy()
        {
            if (clone != null)
            {
                // Destroy is deferred to the end of the frame. clone is cleared at once, so
                // nothing below touches the old copy.
                UnityEngine.Object.Destroy(clone);
            }
            clone = null;
            GameObject vis = (src != null ? Visual.Invoke(src) : null);
            if (vis == null)
            {
                return;
            }
            if (holder == null)
            {
                holder = new GameObject("CydaDor_PreviewHolder");
                holder.SetActive(false);
            }
            // Under the inactive holder every part of the copy stays asleep until stripping is
            // done.
            clone = UnityEngine.Object.Instantiate(vis, holder.transform);
            clone.name = "CydaDor_PlayerPreview";
            srcAnim = dstAnim = null;
            settleFrames = 0;
            // Must run before anything is stripped from the copy. Blocks are paired by renderer
            // order, and removing the RS_meshfx objects would change the count and shift the
            // pairing.
            CopyPropertyBlocks(vis, clone);
            // Runs while the MagicaCloth components still exist, because pieces are found by those
            // components' type names and all scripts are destroyed a few steps later.
            FreezeMagicaCloth(clone);
            soulsMirrored = false;
            // DestroyImmediate, so the searches below, the bone pairing included, never see these
            // objects.
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                // Effects RuneheimSouls put on the source are mirrored onto the copy separately
                if (t != null && t.name.StartsWith("RS_meshfx")) UnityEngine.Object.DestroyImmediate(t.gameObject);
            }
            // Destroyed at once rather than deferred: the copy is activated at the end of this
            // method, and any script still present then would run its Awake and OnEnable on a live
            // object.
            foreach (MonoBehaviour mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(mb);
            }
            foreach (Collider col in clone.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.Destroy(col);
            }
            foreach (Joint joint in clone.GetComponentsInChildren<Joint>(true))
            {
                UnityEngine.Object.Destroy(joint);
            }
            foreach (Rigidbody rb in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.Destroy(rb);
            }
            foreach (LODGroup g in clone.GetComponentsInChildren<LODGroup>(true))
            {
                // With the group off, the camera's distance no longer switches the copy's
                // renderers.
                g.enabled = false;
            }
            foreach (SkinnedMeshRenderer smr in clone.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Bounds are recomputed every frame, so changing poses never leave the skinned
                // meshes culled on stale bounds.
                smr.updateWhenOffscreen = true;
            }
            foreach (GlobalWind wind in clone.GetComponentsInChildren<GlobalWind>(true))
            {
                UnityEngine.Object.DestroyImmediate(wind);
            }
            // Cloth simulation is frozen on the copy
            foreach (Cloth cloth in clone.GetComponentsInChildren<Cloth>(true))
            {
                cloth.enabled = false;
            }
            clothReset = false;
            List<Transform> weapons = WeaponRoots(vis);
            List<ParticleSystem> pss = new List<ParticleSystem>(clone.GetComponentsInChildren<ParticleSystem>(true));
            foreach (ParticleSystem ps in pss)
            {
                // No equipped piece of the copy parents the emitter: it is not the gear's own effect
                if (!weapons.Exists(w => ps.transform.IsChildOf(w)))
                {
                    ps.gameObject.SetActive(false);
                    continue;
                }
                // World-space particles would be left behind where the copy stood; local space
                // keeps them on the gear
                ParticleSystem.MainModule pm = ps.main;
                if (pm.simulationSpace == ParticleSystemSimulationSpace.World)
                {
                    pm.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                // Unscaled time keeps the effects moving while the game's time scale is zero.
                pm.useUnscaledTime = true;
                if (!ps.isPlaying)
                {
                    ps.Play(false);
                }
            }

            // Paired after stripping, so no bone of a removed effect object is paired.
            PairBones(vis);
            FindLegs();
            foreach (Animator a in clone.GetComponentsInChildren<Animator>(true))
            {
                // Unscaled for the same reason. No events reach the stripped scripts, and root
                // motion cannot move the copy off its spot.
                a.updateMode = AnimatorUpdateMode.UnscaledTime;
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                a.keepAnimatorStateOnDisable = true;
                a.fireEvents = false;
                a.applyRootMotion = false;
                // Rebuilt against this instance's hierarchy.
                a.Rebind();                 // start clean against this instance
            }
            clone.transform.localScale = Vector3.one;
            // Detached with its world position kept; the holder stays inactive and is reused for
            // the next copy.
            clone.transform.SetParent(null, true);
            // Active only if the preview is showing now; on a first want LateUpdate turns it on
            // right after.
            clone.SetActive(wantedLast);
        }

        // Instantiate does not carry the renderers' MaterialPropertyBlocks, where the game puts
        // the hair colour; copied over by renderer order
        private static void CopyPropertyBlocks(GameObject from, GameObject to)
        {
            Renderer[] src = from.GetComponentsInChildren<Renderer>(true);
            Renderer[] dst = to.GetComponentsInChildren<Renderer>(true);
            if (src.Length != dst.Length)
            {
                Plugin.Log.LogWarning("Preview: renderer count differs, hair color not copied");
                return;
            }
            // One block is reused; GetPropertyBlock overwrites its contents each time.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            for (int i = 0; i < src.Length; i++)
            {
                // Renderers without a block keep the copy's defaults.
                if (src[i] == null || dst[i] == null || !src[i].HasPropertyBlock())
                {
                    continue;
                }
                src[i].GetPropertyBlock(block);
                dst[i].SetPropertyBlock(block);
            }
        }

        private void BuildRig()
        {
            GameObject camGo = new GameObject("CydaDor_PreviewCamera");
            cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Backdrop;
            cam.fieldOfView = 24f; // narrower FOV flattens the perspective, nearer to an orthographic portrait
            cam.nearClipPlane = 0.3f;
            // Leaves room for the backdrop about 10 away.
            cam.farClipPlane = 12f;
            cam.depth = -50f;
            cam.renderingPath = RenderingPath.DeferredShading;
            cam.allowHDR = false;
            // MSAA stays off: deferred shading does not use it.
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            // The UI layer is left out, so no interface ends up in the picture.
            cam.cullingMask = ~LayerMask.GetMask("UI");
            cam.enabled = false;        // enabled only while wanted
            // onPostRender fires for every camera; MarkDrawn keeps only this one.
            Camera.onPostRender += MarkDrawn;   // shows once a render reached the target texture

            keyLight = MakeLight("Key", 1.3f, new Color(1f, 0.93f, 0.82f));
            rimLight = MakeLight("Rim", 0.9f, new Color(0.75f, 0.82f, 1f));
        }

        // Unlit texture quad behind the model, shown only while the preview camera renders
        private MeshRenderer backdrop;
        private Material backdropMat;
        private Texture2D backdropTex;

        // The quad's distance behind the model's pivot
        private const float BackdropBehind = 3.2f;

        private void BuildBackdrop()
        {
            // First unlit shader found
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Texture");
            if (shader == null)
            {
                Plugin.Log.LogWarning("Preview: no unlit shader for the background");
                return;
            }
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "CydaDor_PreviewBackdrop";
            Collider c = go.GetComponent<Collider>();
            // Removed at once, so the quad never takes part in physics.
            if (c != null) UnityEngine.Object.DestroyImmediate(c);
            backdrop = go.GetComponent<MeshRenderer>();
            // The 0.9 grey tint dims the art slightly.
            backdropMat = new Material(shader) { color = new Color(0.9f, 0.9f, 0.9f, 1f) };
            backdrop.sharedMaterial = backdropMat;
            backdrop.shadowCastingMode = ShadowCastingMode.Off;
            backdrop.receiveShadows = false;
            backdrop.enabled = false;
            // Both events fire for every camera, so the quad is drawn only during this camera's
            // render.
            Camera.onPreCull += ShowBackdropFor;
            Camera.onPostRender += HideBackdropAfter;
        }

        // Old picture texture, released and destroyed a few frames after it stopped being
        // this camera's target
        private RenderTexture oldRt;
        private int oldRtFrame;

        private void FreeOld()
        {
            if (oldRt != null)
            {
                oldRt.Release();
                UnityEngine.Object.Destroy(oldRt);
                oldRt = null;
            }
        }

        // Marks the picture as existing once this camera has rendered the copy into the current target
        private void MarkDrawn(Camera c)
        {
            if (c == cam && cam != null && cam.targetTexture == rt && clone != null)
            {
                drawn = true;
            }
        }

        private void ShowBackdropFor(Camera c)
        {
            if (backdrop != null)
            {
                backdrop.enabled = (c == cam && backdropTex != null);
            }
        }

        private void HideBackdropAfter(Camera c)
        {
            if (backdrop != null && c == cam)
            {
                backdrop.enabled = false;
            }
        }

        private void PlaceBackdrop(Vector3 spot)
        {
            if (backdrop == null)
            {
                BuildBackdrop();
            }
            if (backdrop == null)
            {
                return;
            }
            // plainNow is set in LateUpdate just before this call; a plain backdrop drops the
            // painted art.
            Texture2D pic = (PreviewBackdrop.On.Value && !plainNow) ? PreviewBackdrop.Texture(PreviewBackdrop.Current) : null;
            // Kept at least 0.1, so a degenerate aspect never shrinks the quad's width to nothing.
            float vpAspect = Mathf.Max(0.1f, cam.aspect);
            if (pic != backdropTex)
            {
                backdropTex = pic;
                backdropMat.mainTexture = pic;
                backdropAspect = -1f;   // fit recomputed below
            }
            if (pic == null)
            {
                return;
            }

            // Aspect fill: the art fills the box and the surplus side is cropped, centred
            // across and kept more toward the lower part up and down. Recomputed only when
            // the aspect changes.
            if (!Mathf.Approximately(vpAspect, backdropAspect))
            {
                backdropAspect = vpAspect;
                float imgAspect = (float)pic.width / Mathf.Max(1, pic.height);
                Vector2 scale = Vector2.one, offset = Vector2.zero;
                // Example: a 0.5 box over 16:9 art (1.78) shows 0.28 of the art's width, offset
                // 0.36 from each side.
                if (vpAspect < imgAspect)
                {
                    // Box narrower than the art: the sides crop evenly
                    scale.x = vpAspect / imgAspect;
                    offset.x = (1f - scale.x) / 2f;
                }
                else
                {
                    // Box squatter than the art: top and bottom crop
                    scale.y = imgAspect / vpAspect;
                    // 0.3 of the surplus is cut from the bottom and 0.7 from the top. For a 2.0
                    // box over square art, 0.15 goes from the bottom and 0.35 from the top.
                    offset.y = (1f - scale.y) * 0.3f;
                }
                backdropMat.mainTextureScale = scale;
                backdropMat.mainTextureOffset = offset;
            }

            // The quad is on the camera's line to the pivot, and its extent is computed so the
            // frustum at its plane is covered with a little to spare
            Vector3 pivot = spot + new Vector3(0f, 0.95f, 0f);
            Vector3 camPos = cam.transform.position;
            Vector3 dir = (pivot - camPos).normalized;
            float dist = Vector3.Distance(camPos, pivot) + BackdropBehind;
            // Example: the default view puts the pivot about 6.8 away, so dist is about 10.0. With
            // a 24° field this gives a height of 2 × 10 × tan 12° × 1.02 ≈ 4.34, and a width of
            // 2.17 at aspect 0.5.
            float height = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            Transform q = backdrop.transform;
            q.position = camPos + dir * dist;
            q.rotation = Quaternion.LookRotation(dir, Vector3.up);
            q.localScale = new Vector3(height * vpAspect, height, 1f);
        }

        // New target texture for the current view size and pixel scale; the old one is freed
        // a few frames later
        private void MakeTexture()
        {
            rtFor = ViewSize;
            rtScaleFor = PixelScale;
            if (rt != null)
            {
                // The camera lets go of the old target before it is parked. FreeOld first frees
                // any texture still parked, so at most one waits.
                cam.targetTexture = null;
                FreeOld();
                oldRt = rt;
                oldRtFrame = Time.frameCount;
            }

            // View size times the pixel scale (4 when unset), at most 2048 on the longer side
            float s = Mathf.Min(PixelScale > 0f ? PixelScale : 4f, 2048f / Mathf.Max(1f, Mathf.Max(ViewSize.x, ViewSize.y)));
            // Example: a 170 by 340 view with no pixel scale gives s = 4 and a 680 by 1360
            // texture. A scale of 8 is capped at 2048/340 ≈ 6.02, giving 1024 by 2048. Each side
            // is at least 64.
            int w = Mathf.Max(64, Mathf.RoundToInt(ViewSize.x * s));
            int h = Mathf.Max(64, Mathf.RoundToInt(ViewSize.y * s));
            // Ready stays false until this camera has rendered into the new texture.
            drawn = false;
            // DontUnloadUnusedAsset keeps Resources.UnloadUnusedAssets from unloading it.
            rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = "CydaDor_PreviewRT",
                antiAliasing = 1,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            cam.targetTexture = rt;
            // The aspect follows the texture, so the perspective and the backdrop fit match its
            // pixels.
            cam.aspect = (float)w / h;
        }

        private bool plainNow;

        private static Light MakeLight(string name, float intensity, Color color)
        {
            GameObject go = new GameObject("CydaDor_Preview" + name + "Light");
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            // Range 7 covers the copy from both lights, which stand about 3.5 and 3.1 from its
            // pivot.
            l.range = 7f;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            return l;
        }

        private void OnDestroy()
        {
            if (clone != null)
            {
                UnityEngine.Object.Destroy(clone);
            }
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
            }
            if (cam != null)
            {
                UnityEngine.Object.Destroy(cam.gameObject);
            }
            if (keyLight != null)
            {
                UnityEngine.Object.Destroy(keyLight.gameObject);
            }
            if (rimLight != null)
            {
                UnityEngine.Object.Destroy(rimLight.gameObject);
            }
            // The camera events are static; unless removed, they keep calling into this destroyed
            // component.
            Camera.onPreCull -= ShowBackdropFor;
            Camera.onPostRender -= HideBackdropAfter;
            Camera.onPostRender -= MarkDrawn;
            if (backdrop != null)
            {
                UnityEngine.Object.Destroy(backdrop.gameObject);
            }
            if (backdropMat != null)
            {
                UnityEngine.Object.Destroy(backdropMat);
            }
            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.Destroy(rt);
            }
            FreeOld();
            // Cleared only when no newer preview has taken the slot.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
