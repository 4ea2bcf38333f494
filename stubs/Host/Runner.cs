// The host's part: the script runner (BepInEx's chainloader and the game's main loop), as a library the console program and the tests use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public class Runner
    {
        public bool Pov;
        public List<string> Mods = new List<string>();
        public string Root;
        public List<string> MissingGuids = new List<string>();
        readonly StringBuilder output = new StringBuilder();
        int logShown;
        bool started;
        GameObject hovered;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public Runner(bool pov = false, IEnumerable<string> mods = null, string root = null)
        {
            Pov = pov; Root = root;
            EngineLoop.EchoErrors = false;
            if (mods != null) Mods.AddRange(mods);
        }

        public static string Run(string[] lines, bool pov = false, IEnumerable<string> mods = null, string root = null)
        {
            Reset();
            var r = new Runner(pov, mods, root);
            foreach (var l in lines) r.Exec(l);
            return r.Output;
        }

        public string Output => output.ToString();
        void Print(string s) { output.Append(s).Append('\n'); Printed?.Invoke(s); }
        public event Action<string> Printed;

        public static void Reset()
        {
            try { new HarmonyLib.Harmony("host.reset").UnpatchAll(); } catch (Exception) { }
            EngineLoop.Reset();
            Chainloader.Reset();
            GUIManager.Reset();
            SynchronizationManager.Instance.Reset();
            lock (BepInEx.Logging.Logger.Lines) BepInEx.Logging.Logger.Lines.Clear();
            try { GameType?.GetMethod("Reset", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null); } catch (Exception) { }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) if (IsMod(asm)) Restart(asm);
        }

        // Plug-ins load once a process: the next run is a new process for them (CydaDor and the other mods' stand-ins; Jotunn resets itself).
        static bool IsMod(Assembly asm)
        {
            var n = asm.GetName().Name;
            if (n == "CydaDor" || n == "CydaDor.Pov") return true;
            if (n == "Jotunn" || n == "Host" || n == "BepInEx" || asm.IsDynamic || !asm.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) return false;
            return TypesOf(asm).Any(t => t.IsDefined(typeof(BepInPlugin), false));
        }

        // Reflection runs a type initializer once only: call it again through a small method.
        static void Rerun(ConstructorInfo cctor)
        {
            var dm = new System.Reflection.Emit.DynamicMethod("rerun", typeof(void), Type.EmptyTypes, cctor.DeclaringType.Module, true);
            var il = dm.GetILGenerator();
            il.Emit(System.Reflection.Emit.OpCodes.Call, cctor);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
            ((Action)dm.CreateDelegate(typeof(Action)))();
        }

        static Type[] TypesOf(Assembly asm) { try { return asm.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } }

        // Static fields start again from their initial values: zeroed, then each type initializer runs again (explicit static constructors last).
        static void Restart(Assembly asm)
        {
            const BindingFlags S = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var inits = new List<ConstructorInfo>();
            foreach (var t in TypesOf(asm))
            {
                if (t.ContainsGenericParameters || t.IsEnum || t.Name.StartsWith("<PrivateImplementationDetails>")) continue;
                try
                {
                    foreach (var f in t.GetFields(S)) if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                    if (t.TypeInitializer != null) inits.Add(t.TypeInitializer);
                }
                catch (Exception) { }
            }
            foreach (var c in inits.OrderBy(c => (c.DeclaringType.Attributes & TypeAttributes.BeforeFieldInit) != 0 ? 0 : 1))
                try { Rerun(c); } catch (Exception) { }
        }

        public void Exec(string line)
        {
            var cmd = line.Trim();
            if (cmd.Length == 0 || cmd.StartsWith("#")) return;
            int sp = cmd.IndexOf(' ');
            string verb = sp < 0 ? cmd : cmd.Substring(0, sp), rest = sp < 0 ? "" : cmd.Substring(sp + 1).Trim();
            var a = rest.Length == 0 ? new string[0] : rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try { Do(verb.ToLowerInvariant(), rest, a); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Print($"! {cmd}: {e.GetType().Name}: {e.Message}");
            }
        }

        void Do(string verb, string rest, string[] a)
        {
            switch (verb)
            {
                case "start": Start(); Settle(); break;
                case "world":
                    if (!started) { Start(); Settle(); }
                    World(rest.Length > 0 ? rest : "TestWorld");
                    Settle();
                    break;
                case "frames": Frames(a.Length > 0 ? int.Parse(a[0], Inv) : 1); break;
                case "key":
                    {
                        var ks = a[0].Split('+').Select(Key).ToArray();
                        foreach (var k in ks) EngineLoop.KeyDown(k);
                        Frames(1);
                        foreach (var k in ks) EngineLoop.KeyUp(k);
                        Frames(1);
                        break;
                    }
                case "hold": EngineLoop.KeyDown(Key(a[0])); Frames(1); break;
                case "release": EngineLoop.KeyUp(Key(a[0])); Frames(1); break;
                case "pad": Pad(a[0]); break;
                case "focus": System.Type.GetType("RuneheimCore.RhPad, RuneheimCore").GetMethod("Focus").Invoke(null, new object[] { Find(rest) }); Frames(1); break;
                case "mouse": EngineLoop.Mouse(new Vector3(F(a[0]), F(a[1]), 0f)); Frames(1); break;
                case "scroll": EngineLoop.Scroll(F(a[0])); if (a.Length > 1) Wheel(Find(string.Join(" ", a.Skip(1))), F(a[0])); Frames(1); break;
                case "drag": Drag(Find(string.Join(" ", a.Take(a.Length - 2))), F(a[a.Length - 2]), F(a[a.Length - 1])); break;
                case "dragto": { var ft = rest.Split(" => "); Drag(Find(ft[0]), 0f, 0f, Find(ft[1])); break; }   // dragto FROM => TO: drag that enters TO and drops there
                case "click": Click(Find(rest), PointerEventData.InputButton.Left); break;
                case "rclick": Click(Find(rest), PointerEventData.InputButton.Right); break;
                case "hover": Hover(Find(rest)); break;
                case "type": TypeText(rest); break;
                case "give": Game("Give", NameAndCount(a, out var n), n); Frames(1); break;
                case "equip": Game("Equip", rest); Frames(1); break;
                case "damage": Game("Damage", F(a[0])); Frames(1); break;
                case "eat": Game("Eat", rest); Frames(1); break;
                case "status": Game("Status", a[0], a.Length > 1 ? F(a[1]) : 0f); Frames(1); break;
                case "open": Game("Open", a[0], a.Length > 1 ? string.Join(" ", a.Skip(1)) : null); Frames(2); break;
                case "close": Game("Close"); Frames(2); break;
                case "enemy": Game("Enemy", NameAndCount(a, out var lv), lv); Frames(1); break;
                case "pin": Game("Pin", a[0], F(a[1]), F(a[2])); Frames(1); break;
                case "ping": Game("Ping", F(a[0]), F(a[1])); Frames(1); break;
                case "server": Game("Server", a[0], a.Length > 1 ? a[1] : ""); Frames(1); break;
                case "look": Game("Look", a[0], string.Join(" ", a.Skip(1))); Frames(1); break;
                case "stock": Game("Stock", NameAndCount(a, out var sn), sn); Frames(1); break;
                case "kill": Game("Kill", a.Length > 0 ? a[0] : ""); Frames(1); break;
                case "hit": Game("Hit", rest); Frames(1); break;
                case "alert": Game("Alert", a.Length > 0 ? a[0] : "alerted"); Frames(1); break;
                case "train": System.Type.GetType("HypnoCode.Dummy.TrainingWindow, ImmersiveTrader").GetMethod("Open").Invoke(null, null); Frames(2); break;   // a training dummy used: ImmersiveTrader's training window opens (or closes)
                case "dungeon": { var pt = Player.m_localPlayer.transform; pt.position = new Vector3(pt.position.x, a.Length > 0 && a[0] == "off" ? 0f : 5000f, pt.position.z); Frames(2); break; }   // into a dungeon ("off": out of it): ImmersiveTrader's clock runs there
                case "hurt":
                    {
                        var c = Player.m_localPlayer.m_hoveringCreature;
                        var hit = new HitData { m_point = c.transform.position }; hit.m_damage.m_damage = F(a[0]); hit.SetAttacker(Player.m_localPlayer);
                        c.Damage(hit); Frames(1);
                        break;
                    }
                case "ship": Ship.s_currentShip = a.Length > 0 && a[0] == "off" ? null : new GameObject("Ship").AddComponent<Ship>(); Frames(1); break;
                case "item":
                    {
                        var it = Player.m_localPlayer.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == a[0]);
                        if (a[1] == "quality") it.m_quality = int.Parse(a[2], Inv); else it.m_customData[a[1]] = a[2];
                        Frames(1);
                        break;
                    }
                case "set": Set(rest); Frames(1); break;
                case "souls":   // souls runes N | souls Talismans|Keepsakes|Spirits ID (Runeheim Souls gives it)
                    var st = System.Type.GetType("RuneheimSouls." + (a[0] == "runes" ? "SoulsData" : a[0]) + ", RuneheimSouls");
                    if (a[0] == "runes") st.GetProperty("Runes").SetValue(null, long.Parse(a[1], Inv)); else st.GetMethod("Give").Invoke(null, new object[] { a[1] });
                    Frames(1);
                    break;
                case "classes": System.Type.GetType("RuneheimSouls.ClassScreen, RuneheimSouls").GetMethod("Toggle").Invoke(null, null); Frames(1); break;   // Runeheim Souls' class screen, opened or closed
                case "admin":
                    bool admin = a.Length == 0 || a[0] != "off";
                    SynchronizationManager.Instance.IsAdmin = admin;
                    System.Type.GetType("RuneheimCore.RhServer, RuneheimCore")?.GetProperty("IsAdmin")?.SetValue(null, admin);
                    break;
                case "dump": Dump(Find(a.Length > 1 && int.TryParse(a[a.Length - 1], out _) ? string.Join(" ", a.Take(a.Length - 1)) : rest), a.Length > 1 && int.TryParse(a[a.Length - 1], out var d) ? d : 1); break;
                case "log":
                    List<string> lines;
                    lock (BepInEx.Logging.Logger.Lines) lines = BepInEx.Logging.Logger.Lines.ToList();
                    foreach (var l in lines.Skip(a.Length > 0 && a[0] == "all" ? 0 : logShown)) Print(l);
                    logShown = lines.Count;
                    break;
                case "echo": Print(rest); break;
                default: throw new ArgumentException("unknown command " + verb);
            }
        }

        void Start()
        {
            if (started) throw new InvalidOperationException("already started");
            started = true;
            Root ??= Path.Combine(Path.GetTempPath(), "cydador-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.SetRoot(Root);
            var es = new GameObject("EventSystem", typeof(EventSystem));
            UnityEngine.Object.DontDestroyOnLoad(es);
            foreach (var (ev, h) in new (string, Delegate)[] { ("WorldRequested", OnWorldRequested), ("LogoutRequested", OnLogoutRequested) })
            {
                var e = GameType?.GetEvent(ev);
                e?.RemoveEventHandler(null, h);
                e?.AddEventHandler(null, h);
            }
            pendingWorld = null; pendingLogout = false;
            Chainloader.Load(PluginTypes(), MissingGuids);
            Frames(1);
            StartScreen();
        }

        static string pendingWorld;
        static bool pendingLogout;
        static readonly Action<string> OnWorldRequested = n => pendingWorld = n ?? "TestWorld";
        static readonly Action OnLogoutRequested = () => pendingLogout = true;

        static void World(string name)
        {
            EngineLoop.LoadScene("main");
            Game("EnterWorld", name);
            Game("WorldGui");
            GUIManager.HostSceneReady();
            Frames(3);
        }

        // A player waits while the game shows a loading step (the plug-in's preload after the start screen and after each world).
        static void Settle()
        {
            var steps = Type.GetType("RuneheimCore.RhLoading, RuneheimCore")?.GetField("Steps")?.GetValue(null) as System.Collections.IList;
            for (int i = 0, seen = 0; steps != null && i < 900 && (steps.Count > 0 || seen == 0 && i < 5); i++) { seen += steps.Count; Frames(1); }
        }

        static void StartScreen()
        {
            EngineLoop.LoadScene("start");
            Game("StartScreen");
            GUIManager.HostSceneReady();
            Frames(3);
        }

        /// <summary>
        /// BepInEx's chainloader finds plug-ins by scanning its plugins folder. Here they come from
        /// a fixed list of assembly names: Jotunn's Main, then RuneheimCore, PathOfValheiman with
        /// --pov, each --mods name, and CydaDor.Plugin at the end.
        /// </summary>
        List<Type> PluginTypes()
        {
            var list = new List<Type> { typeof(Jotunn.Main) };
            var names = new List<string> { "RuneheimCore" };
            if (Pov) names.Add("PathOfValheiman");
            names.AddRange(Mods);
            foreach (var m in names)
            {
                try
                {
                    Assembly asm;
                    try { asm = Assembly.Load(m); }
                    catch (FileNotFoundException) { asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, m + ".dll")); }
                    list.AddRange(Plugins(asm));
                }
                catch (Exception e) { Print($"! no plug-in assembly {m}: {e.Message.Trim()}"); }
            }
            var cyda = Type.GetType("CydaDor.Plugin, CydaDor");
            if (cyda != null) list.Add(cyda);
            else Print("! CydaDor.Plugin is not in the CydaDor assembly");
            return list;
        }

        static IEnumerable<Type> Plugins(Assembly asm)
        {
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
        }

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                EngineLoop.Frame();
                if (GameType?.GetMethod("Tick", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes) is MethodInfo tick) tick.Invoke(null, null);
                if (pendingWorld != null) { var w = pendingWorld; pendingWorld = null; World(w); }
                if (pendingLogout) { pendingLogout = false; StartScreen(); }
            }
        }

        static Type gameType;
        static Type GameType => gameType ??= Type.GetType("GameHost, assembly_valheim");

        static object Game(string method, params object[] args)
        {
            var t = GameType ?? throw new MissingMemberException("GameHost is missing from the game stand-in");
            var m = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.Name == method && x.GetParameters().Length >= args.Length && x.GetParameters().Skip(args.Length).All(p => p.IsOptional))
                ?? throw new MissingMemberException("GameHost." + method + " is missing");
            var ps = m.GetParameters();
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                call[i] = i < args.Length ? (args[i] == null || ps[i].ParameterType.IsInstanceOfType(args[i]) ? args[i] : Convert.ChangeType(args[i], ps[i].ParameterType, Inv)) : ps[i].DefaultValue;
            return m.Invoke(null, call);
        }

        static float F(string s) => float.Parse(s, Inv);
        static string NameAndCount(string[] a, out int n)
        {
            n = 1;
            bool last = a.Length > 1 && int.TryParse(a[a.Length - 1], NumberStyles.Integer, Inv, out n);
            if (!last) n = 1;
            return string.Join(" ", last ? a.Take(a.Length - 1) : a);
        }

        static KeyCode Key(string s)
        {
            if (s.Length == 1 && char.IsDigit(s[0])) s = "Alpha" + s;
            return (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        }

        void Pad(string button)
        {
            if (GameType?.GetMethod("Pad", BindingFlags.Public | BindingFlags.Static) != null) { Game("Pad", button); Frames(1); return; }
            string[] names = { "A", "B", "X", "Y", "LB", "RB", "Back", "Start" };
            int i = Array.FindIndex(names, n => n.Equals(button, StringComparison.OrdinalIgnoreCase));
            var k = i >= 0 ? (KeyCode)Enum.Parse(typeof(KeyCode), "JoystickButton" + i) : Key(button);
            EngineLoop.KeyDown(k); Frames(1); EngineLoop.KeyUp(k); Frames(1);
        }

        /// <summary>
        /// Unlike GameObject.Find, which returns only active objects, this also reaches inactive
        /// children. The first part of the path may match at any depth, with roots tried first and
        /// then a depth-first walk. A part written NAME[n] takes the n-th child of that name,
        /// counted from zero, so "Menu/Item[1]" is the second "Item" under "Menu".
        /// </summary>
        public static GameObject Find(string path)
        {
            path = path.Trim().Trim('/');
            if (path.Length == 0) throw new ArgumentException("no path");
            var parts = path.Split('/');
            var roots = EngineLoop.Roots().ToList();
            foreach (var r in roots)
                if (r.name == parts[0] && Descend(r.transform, parts, 1) is Transform hit) return hit.gameObject;
            var stack = new Stack<Transform>(roots.Select(r => r.transform).Reverse());
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                if (t.name == parts[0] && Descend(t, parts, 1) is Transform hit) return hit.gameObject;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            throw new ArgumentException("no object at " + path);
        }

        static Transform Descend(Transform t, string[] parts, int i)
        {
            if (i == parts.Length) return t;
            string name = parts[i];
            int lb = name.LastIndexOf('['), nth = -1, seen = 0;
            if (lb > 0 && name.EndsWith("]") && int.TryParse(name.Substring(lb + 1, name.Length - lb - 2), out nth)) name = name.Substring(0, lb); else nth = -1;
            for (int c = 0; c < t.childCount; c++)
            {
                var ch = t.GetChild(c);
                if (ch.name != name || nth >= 0 && seen++ != nth) continue;
                if (Descend(ch, parts, i + 1) is Transform hit) return hit;
            }
            return null;
        }

        /// <summary>
        /// Unity's input module fills in the targets and position from a raycast at the pointer.
        /// Here the named object is simply set as enter and press target, and position keeps its
        /// default unless the caller sets it.
        /// </summary>
        static PointerEventData Pointer(GameObject go, PointerEventData.InputButton button)
        {
            var ped = new PointerEventData(EventSystem.current) { button = button };
            ped.pointerEnter = go; ped.pointerPress = go; ped.rawPointerPress = go;
            return ped;
        }

        static void PointAt(GameObject go)
        {
            if (!(go.transform is RectTransform rt)) return;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            EngineLoop.Mouse((c[0] + c[2]) * 0.5f);
        }

        /// <summary>
        /// Events go straight to the named object with no raycast, so a covered object, or one that
        /// is not a raycast target, still gets the click. Unity's input module sends pointerClick
        /// only when the release lands on the handler that took the press. It also changes or
        /// clears the EventSystem selection on press, which is not done here.
        /// </summary>
        void Click(GameObject go, PointerEventData.InputButton button)
        {
            Hover(go, false);
            var ped = Pointer(go, button);
            int b = button == PointerEventData.InputButton.Right ? 1 : 0;
            EngineLoop.MouseButton(b, true);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerDownHandler);
            Frames(1);
            EngineLoop.MouseButton(b, false);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerClickHandler);
            Frames(1);
        }

        /// <summary>
        /// The scroll goes to the named object or its nearest ancestor with a scroll handler. Unity
        /// would send it to whatever a raycast finds under the pointer.
        /// </summary>
        void Wheel(GameObject go, float y)
        {
            Hover(go, false);
            var ped = Pointer(go, PointerEventData.InputButton.Left);
            ped.scrollDelta = new Vector2(0f, y);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.scrollHandler);
        }

        /// <summary>
        /// beginDrag is sent at once on press, without Unity's initializePotentialDrag and drag
        /// threshold. The move takes four equal one-frame steps, so dx 100 moves the pointer 25
        /// pixels a step. Drop is sent only when a target is given. pointerUp comes after endDrag,
        /// where Unity sends pointerUp, then drop, then endDrag.
        /// </summary>
        void Drag(GameObject go, float dx, float dy, GameObject to = null)
        {
            Hover(go, false);
            var ped = Pointer(go, PointerEventData.InputButton.Left);
            Vector2 start = Input.mousePosition;
            ped.position = start;
            EngineLoop.MouseButton(0, true);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerDownHandler);
            ped.dragging = true;
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.beginDragHandler);
            Frames(1);
            for (int i = 1; i <= 4; i++)
            {
                var p = start + new Vector2(dx, dy) * (i / 4f);
                ped.delta = p - ped.position; ped.position = p;
                EngineLoop.Mouse(p);
                ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.dragHandler);
                Frames(1);
            }
            ped.pointerCurrentRaycast = new RaycastResult { gameObject = to };
            if (to != null) { ped.pointerEnter = to; ExecuteEvents.ExecuteHierarchy(to, ped, ExecuteEvents.pointerEnterHandler); ExecuteEvents.ExecuteHierarchy(to, ped, ExecuteEvents.dropHandler); }
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.endDragHandler);
            EngineLoop.MouseButton(0, false);
            ExecuteEvents.ExecuteHierarchy(go, ped, ExecuteEvents.pointerUpHandler);
            Frames(1);
        }

        void Hover(GameObject go, bool frame = true)
        {
            PointAt(go);
            if (hovered != go)
            {
                if (hovered != null)
                    for (var t = hovered.transform; t != null && !go.transform.IsChildOf(t); t = t.parent)
                        ExecuteEvents.Execute(t.gameObject, Pointer(go, PointerEventData.InputButton.Left), ExecuteEvents.pointerExitHandler);
                for (var t = go.transform; t != null && (hovered == null || !hovered.transform.IsChildOf(t)); t = t.parent)
                    ExecuteEvents.Execute(t.gameObject, Pointer(go, PointerEventData.InputButton.Left), ExecuteEvents.pointerEnterHandler);
                hovered = go;
            }
            if (frame) Frames(1);
        }

        static bool Has(string path) { try { Find(path); return true; } catch (ArgumentException) { return false; } }

        void TypeText(string rest)
        {
            int sp = rest.IndexOf(' ');
            // A path with spaces in it: the shortest leading part that names an object is the path.
            while (sp > 0 && !Has(rest.Substring(0, sp))) sp = rest.IndexOf(' ', sp + 1);
            var go = Find(sp < 0 ? rest : rest.Substring(0, sp));
            var text = sp < 0 ? "" : rest.Substring(sp + 1);
            // A closing \n presses Enter in the field once the text is in.
            bool enter = text.EndsWith("\\n");
            if (enter) text = text.Substring(0, text.Length - 2);
            var tmp = go.GetComponentInChildren<TMP_InputField>(true);
            if (tmp != null) { tmp.ActivateInputField(); Frames(1); tmp.text = text; Frames(1); if (enter) { EngineLoop.TypeText("\n"); Frames(1); } return; }
            // A plain InputField only has its text set and is never activated or left. So its
            // onEndEdit does not fire as it would after real typing.
            var field = go.GetComponentInChildren<InputField>(true) ?? throw new ArgumentException("no input field at " + rest);
            field.text = text; Frames(1);
        }

        void Set(string rest)
        {
            int eq = rest.IndexOf('='), slash = eq < 0 ? -1 : rest.LastIndexOf('/', eq);
            if (slash < 0) throw new ArgumentException("set SECTION/KEY=VALUE");
            var def = new ConfigDefinition(rest.Substring(0, slash).Trim(), rest.Substring(slash + 1, eq - slash - 1).Trim());
            var value = rest.Substring(eq + 1).Trim();
            var infos = Chainloader.PluginInfos.Values.Where(i => i.Instance != null).OrderBy(i => i.Metadata.GUID == "welnelix.cydador" ? 0 : 1);
            foreach (var i in infos)
                if (i.Instance.Config.TryGetValue(def, out var e)) { e.SetSerializedValue(value); return; }
            throw new ArgumentException("no config entry " + def);
        }

        void Dump(GameObject go, int depth) => Dump(go.transform, depth, 0);

        void Dump(Transform t, int depth, int level)
        {
            var sb = new StringBuilder(new string(' ', level * 2)).Append(t.name);
            if (!t.gameObject.activeSelf) sb.Append(" (off)");
            else if (!t.gameObject.activeInHierarchy) sb.Append(" (hidden)");
            var tmp = t.GetComponent<TMP_Text>();
            var txt = t.GetComponent<Text>();
            string s = tmp != null ? tmp.text : txt != null ? txt.text : null;
            if (s != null) sb.Append(" \"").Append(s.Replace("\n", "\\n")).Append('"');
            var img = t.GetComponent<Image>();
            if (img != null && img.sprite != null) sb.Append(" sprite=").Append(string.IsNullOrEmpty(img.sprite.name) ? "(unnamed)" : img.sprite.name);
            var g = t.GetComponent<Graphic>();
            if (g != null) sb.Append(" #").Append(ColorUtility.ToHtmlStringRGBA(g.color)).Append(g.enabled ? "" : " (disabled)");
            var cg = t.GetComponent<CanvasGroup>();
            if (cg != null && cg.alpha < 1f) sb.Append(" alpha=").Append(cg.alpha.ToString("0.##", Inv));
            Print(sb.ToString());
            if (level < depth)
                for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth, level + 1);
        }
    }
}
