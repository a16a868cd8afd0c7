// Stand-in for Monocle, the game's engine: scenes, entities, components, colliders, textures, commands and helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Monocle {
    public class Engine {
        /// <summary>
        /// Both calls do nothing in this stub, whereas XNA's GraphicsDevice switches the render
        /// target and clears it.
        /// </summary>
        public class Device { public void SetRenderTarget(object target) { } public void Clear(Color color) { } }
        public class DeviceManager { public Device GraphicsDevice = new Device(); }
        public static Engine Instance = new Engine();
        public static DeviceManager Graphics = new DeviceManager();
        public static Commands Commands = new Commands();
        /// <summary>
        /// DeltaTime stays fixed at one sixtieth of a second and TimeRate is never applied to it,
        /// while Monocle's Engine works DeltaTime out each frame from the elapsed time times
        /// TimeRate.
        /// </summary>
        public static float DeltaTime = 1f / 60f, TimeRate = 1f;
        public static Scene Scene;
        public Device GraphicsDevice => Graphics.GraphicsDevice;
    }

    public class Scene {
        public float TimeActive;
        public EntityList Entities;
        public Tracker Tracker;
        public event Action OnEndOfFrame;
        public Scene() { Entities = new EntityList(this); Tracker = new Tracker(this); }
        public virtual void Update() {
            TimeActive += Engine.DeltaTime;
            Entities.UpdateLists();
            foreach (Entity e in Entities.ToArray()) if (e.Active && e.Scene == this) e.Update();
            Entities.UpdateLists();
        }
        public virtual void AfterUpdate() { Action a = OnEndOfFrame; OnEndOfFrame = null; a?.Invoke(); }
        public virtual void BeforeRender() { }
        public bool OnInterval(float interval) => (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);
    }

    public class EntityList : IEnumerable<Entity> {
        private Scene scene;
        private List<Entity> entities = new List<Entity>(), adding = new List<Entity>(), removing = new List<Entity>();
        public EntityList(Scene scene) { this.scene = scene; }
        public void Add(Entity e) { if (!removing.Remove(e) && !adding.Contains(e) && !entities.Contains(e)) adding.Add(e); }
        public void Remove(Entity e) { if (!adding.Remove(e) && entities.Contains(e) && !removing.Contains(e)) removing.Add(e); }
        public void UpdateLists() {
            List<Entity> added = adding.ToList(), removed = removing.ToList();
            adding.Clear();
            removing.Clear();
            foreach (Entity e in added) { entities.Add(e); e.Added(scene); }
            foreach (Entity e in removed) { entities.Remove(e); e.Removed(scene); }
            foreach (Entity e in added) if (e.Scene == scene) e.Awake(scene);
        }
        public T FindFirst<T>() where T : Entity => entities.OfType<T>().FirstOrDefault();
        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();
        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity : IEnumerable<Component> {
        public Vector2 Position;
        public Scene Scene;
        public ComponentList Components = new ComponentList();
        public bool Active = true, Visible = true, Collidable = true;
        public int Tag;
        public int Depth { get; set; }
        public Collider Collider;
        public Entity() { }
        public Entity(Vector2 position) { Position = position; }
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => Collider?.Width ?? 0f;
        public float Height => Collider?.Height ?? 0f;
        public float Left { get => X + (Collider?.Left ?? 0f); set => X = value - (Collider?.Left ?? 0f); }
        public float Top { get => Y + (Collider?.Top ?? 0f); set => Y = value - (Collider?.Top ?? 0f); }
        public float Right => Left + Width;
        public float Bottom { get => Top + Height; set => Top = value - Height; }
        public float CenterX => Left + Width / 2f;
        public float CenterY => Top + Height / 2f;
        public Vector2 Center => new Vector2(CenterX, CenterY);
        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Awake(Scene scene) { foreach (Component c in Components.ToArray()) c.EntityAwake(); }
        public virtual void Removed(Scene scene) { foreach (Component c in Components.ToArray()) c.EntityRemoved(scene); Scene = null; }
        public virtual void Update() { foreach (Component c in Components.ToArray()) if (c.Active && c.Entity == this) c.Update(); }
        public virtual void Render() { }
        public void Add(Component component) { Components.Add(component); component.Added(this); }
        public void Remove(Component component) { if (Components.Remove(component)) component.Removed(this); }
        public void RemoveSelf() => Scene?.Remove(this);
        public T SceneAs<T>() where T : Scene => Scene as T;
        public void AddTag(int tag) => Tag |= tag;
        public void RemoveTag(int tag) => Tag &= ~tag;
        public bool TagCheck(int tag) => (Tag & tag) != 0;
        public bool CollideCheck(Entity other) => other != this && other.Collidable && Collide.Check(Collider, Position, other.Collider, other.Position);
        public List<Entity> CollideAll<T>() where T : Entity => Scene.Tracker.GetEntities<T>().FindAll(e => CollideCheck(e));
        public bool CollideCheck<T>() where T : Entity => CollideAll<T>().Count > 0;
        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
        public T CollideFirst<T>() where T : Entity => (T)CollideAll<T>().FirstOrDefault();
        public T CollideFirst<T>(Vector2 at) where T : Entity { Vector2 p = Position; Position = at; T r = CollideFirst<T>(); Position = p; return r; }
        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Component {
        public Entity Entity;
        public bool Active, Visible;
        public Component(bool active, bool visible) { Active = active; Visible = visible; }
        public Scene Scene => Entity?.Scene;
        public virtual void Added(Entity entity) => Entity = entity;
        public virtual void Removed(Entity entity) => Entity = null;
        public virtual void EntityRemoved(Scene scene) { }
        public virtual void EntityAwake() { }
        public virtual void Update() { }
        public virtual void Render() { }
        public void RemoveSelf() => Entity?.Remove(this);
        public T SceneAs<T>() where T : Scene => Scene as T;
    }

    public class ComponentList : List<Component> {
        public T Get<T>() where T : Component => this.OfType<T>().FirstOrDefault();
        public IEnumerable<T> GetAll<T>() where T : Component => this.OfType<T>().ToList();
    }

    /// <summary>
    /// Every lookup scans the scene's entities and components by type, so the Tracked attribute has
    /// no effect here; Monocle's Tracker only keeps lists for types marked Tracked.
    /// </summary>
    public class Tracker {
        private Scene scene;
        public Tracker(Scene scene) { this.scene = scene; }
        public T GetEntity<T>() where T : Entity => scene.Entities.FindFirst<T>();
        public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(e => e is T).ToList();
        public List<Component> GetComponents<T>() where T : Component => scene.Entities.SelectMany(e => e.Components).Where(c => c is T).ToList();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute { public TrackedAttribute(bool inherited = false) { } }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute {
        public string Name;
        public CommandAttribute(string name, string help) { Name = name; }
    }

    public class Commands {
        public List<string> Output = new List<string>();
        private Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();
        public void Log(object obj) => Output.Add(obj?.ToString());
        public void Register(Assembly assembly) {
            foreach (MethodInfo m in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                foreach (CommandAttribute a in m.GetCustomAttributes<CommandAttribute>()) commands[a.Name] = m;
        }
        public void Run(string line) { string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); ExecuteCommand(p[0].ToLower(), p.Skip(1).ToArray()); }
        public void ExecuteCommand(string command, string[] args) {
            if (!commands.TryGetValue(command, out MethodInfo m)) { Log("Command '" + command + "' not found"); return; }
            try {
                object[] values = m.GetParameters().Select((p, i) => i < args.Length ? Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)
                    : p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
                m.Invoke(null, values);
            } catch (TargetInvocationException e) { Log(e.InnerException.Message); } catch (Exception e) { Log(e.Message); }
        }
    }

    public abstract class Collider {
        public Vector2 Position;
        public abstract float Width { get; }
        public abstract float Height { get; }
        public virtual float Left => Position.X;
        public virtual float Top => Position.Y;
        public float Right => Left + Width;
        public float Bottom => Top + Height;
    }

    public class Hitbox : Collider {
        private float width, height;
        public Hitbox(float width, float height, float x = 0f, float y = 0f) { this.width = width; this.height = height; Position = new Vector2(x, y); }
        public override float Width => width;
        public override float Height => height;
    }

    public class Circle : Collider {
        public float Radius;
        public Circle(float radius, float x = 0f, float y = 0f) { Radius = radius; Position = new Vector2(x, y); }
        public override float Width => Radius * 2f;
        public override float Height => Radius * 2f;
        public override float Left => Position.X - Radius;
        public override float Top => Position.Y - Radius;
    }

    public class Grid : Collider {
        public VirtualMap<bool> Data;
        public float CellWidth, CellHeight;
        public Grid(float cellWidth, float cellHeight, VirtualMap<bool> solidData) { CellWidth = cellWidth; CellHeight = cellHeight; Data = solidData; }
        public override float Width => Data.Columns * CellWidth;
        public override float Height => Data.Rows * CellHeight;
    }

    public static class Collide {
        public static bool Check(Collider a, Vector2 pa, Collider b, Vector2 pb) {
            if (a == null || b == null) return false;
            if (b is Grid || (b is Circle && !(a is Grid || a is Circle))) return Check(b, pb, a, pa);
            float l = pb.X + b.Left, t = pb.Y + b.Top, r = l + b.Width, bt = t + b.Height;
            if (a is Grid g) {
                Vector2 o = pa + g.Position;
                for (int x = (int)Math.Floor((l - o.X) / g.CellWidth); x < Math.Ceiling((r - o.X) / g.CellWidth); x++)
                    for (int y = (int)Math.Floor((t - o.Y) / g.CellHeight); y < Math.Ceiling((bt - o.Y) / g.CellHeight); y++)
                        if (g.Data[x, y]) return true;
                return false;
            }
            if (a is Circle c) {
                Vector2 o = pa + c.Position;
                if (b is Circle d) return Vector2.Distance(o, pb + d.Position) < c.Radius + d.Radius;
                return Vector2.Distance(o, new Vector2(MathHelper.Clamp(o.X, l, r), MathHelper.Clamp(o.Y, t, bt))) < c.Radius;
            }
            float al = pa.X + a.Left, at = pa.Y + a.Top;
            return al < r && al + a.Width > l && at < bt && at + a.Height > t;
        }
    }

    public class VirtualMap<T> {
        private T[,] data;
        public readonly int Columns, Rows;
        public readonly T EmptyValue;
        public VirtualMap(int columns, int rows, T emptyValue = default) {
            Columns = columns; Rows = rows; EmptyValue = emptyValue; data = new T[columns, rows];
            for (int x = 0; x < columns; x++) for (int y = 0; y < rows; y++) data[x, y] = emptyValue;
        }
        public T this[int x, int y] {
            get => x >= 0 && y >= 0 && x < Columns && y < Rows ? data[x, y] : EmptyValue;
            set { if (x >= 0 && y >= 0 && x < Columns && y < Rows) data[x, y] = value; }
        }
        public VirtualMap<T> Clone() { VirtualMap<T> m = new VirtualMap<T>(Columns, Rows, EmptyValue); m.data = (T[,])data.Clone(); return m; }
    }

    public class MTexture {
        public int Width, Height;
        public MTexture(int width, int height) { Width = width; Height = height; }
    }

    public class Atlas {
        public List<string> Roots = new List<string>();
        private Dictionary<string, MTexture> textures = new Dictionary<string, MTexture>();
        private string Find(string id) => Roots.Select(r => Path.Combine(r, id + ".png")).FirstOrDefault(File.Exists);
        public bool Has(string id) => Find(id) != null;
        /// <summary>
        /// Textures hold only a width and height taken from the file's bytes, with no pixel data,
        /// while Monocle's Atlas loads packed texture pages.
        /// </summary>
        public MTexture this[string id] {
            get {
                if (!textures.TryGetValue(id, out MTexture t)) {
                    string file = Find(id);
                    byte[] b = file == null ? new byte[24] : File.ReadAllBytes(file);
                    textures[id] = t = new MTexture(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
                }
                return t;
            }
        }
        public List<MTexture> GetAtlasSubtextures(string key) {
            List<MTexture> list = new List<MTexture>();
            for (int i = 0; Has(key + i.ToString("00")); i++) list.Add(this[key + i.ToString("00")]);
            return list;
        }
    }

    public class GraphicsComponent : Component {
        public Vector2 Position, Origin, Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;
        public GraphicsComponent(bool active) : base(active, true) { }
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public void SetColor(Color color) => Color = color;
    }

    public class Image : GraphicsComponent {
        public MTexture Texture;
        public Image(MTexture texture) : base(false) { Texture = texture; }
        protected Image(bool active) : base(active) { }
        public float Width => Texture?.Width ?? 0;
        public float Height => Texture?.Height ?? 0;
        public void CenterOrigin() => Origin = new Vector2(Width / 2f, Height / 2f);
    }

    public class Sprite : Image {
        private class Anim { public MTexture[] Frames; public float Delay; public bool Loop; }
        public string Path;
        public bool Animating;
        public string CurrentAnimationID;
        public Action<string> OnFinish;
        private Atlas atlas;
        private Dictionary<string, Anim> anims = new Dictionary<string, Anim>();
        private Anim current;
        private int frame;
        private float timer;
        public Sprite(Atlas atlas, string path) : base(true) { this.atlas = atlas; Path = path; }
        public void AddLoop(string id, string path, float delay) => anims[id] = new Anim { Frames = atlas.GetAtlasSubtextures(Path + path).ToArray(), Delay = delay, Loop = true };
        public void Add(string id, string path, float delay) => anims[id] = new Anim { Frames = atlas.GetAtlasSubtextures(Path + path).ToArray(), Delay = delay };
        /// <summary>
        /// randomizeFrame is ignored here and play always starts at frame 0; Monocle's Sprite
        /// starts on a random frame when it is true.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            if (!restart && CurrentAnimationID == id) return;
            current = anims[id];
            CurrentAnimationID = id;
            frame = 0;
            timer = 0f;
            Animating = current.Frames.Length > 0;
            Texture = Animating ? current.Frames[0] : null;
        }
        public override void Update() {
            if (!Animating || (timer += Engine.DeltaTime) < current.Delay) return;
            timer -= current.Delay;
            if (++frame >= current.Frames.Length) {
                if (current.Loop) frame = 0;
                else { frame--; Animating = false; OnFinish?.Invoke(CurrentAnimationID); }
            }
            Texture = current.Frames[frame];
        }
    }

    public class StateMachine : Component {
        private int state;
        private Func<int>[] updates;
        private Action[] begins;
        public bool Locked;
        public StateMachine(int maxStates = 10) : base(true, false) { updates = new Func<int>[maxStates]; begins = new Action[maxStates]; }
        public int State {
            get => state;
            set { if (Locked || state == value) return; state = value; begins[state]?.Invoke(); }
        }
        /// <summary>
        /// Only update and begin callbacks exist here; Monocle's StateMachine also takes a
        /// coroutine and an end callback per state, and runs the old state's end before the new
        /// begin.
        /// </summary>
        public void SetCallbacks(int state, Func<int> onUpdate, Action begin = null) { updates[state] = onUpdate; begins[state] = begin; }
        public override void Update() { if (updates[state] != null) State = updates[state](); }
        public static implicit operator int(StateMachine s) => s.state;
    }

    public class SineWave : Component {
        public float Frequency, Counter, Value;
        public SineWave(float frequency = 1f, float offset = 0f) : base(true, false) { Frequency = frequency; Counter = offset; }
        public void Randomize() => Counter = Calc.Random.NextFloat(MathHelper.TwoPi);
        public override void Update() => Value = (float)Math.Sin(Counter += MathHelper.TwoPi * Frequency * Engine.DeltaTime);
    }

    public class Coroutine : Component {
        private Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float wait;
        public Coroutine(IEnumerator functionCall) : base(true, false) { stack.Push(functionCall); }
        public override void Update() {
            if ((wait -= Engine.DeltaTime) > 0f) return;
            while (stack.Count > 0) {
                IEnumerator e = stack.Peek();
                if (!e.MoveNext()) { stack.Pop(); continue; }
                if (e.Current is IEnumerator next) { stack.Push(next); continue; }
                if (e.Current is float f) wait = f;
                return;
            }
            RemoveSelf();
        }
    }

    public class Camera {
        public Vector2 Position;
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left => X;
        public float Right => X + 320f;
        public float Top => Y;
        public float Bottom => Y + 180f;
        /// <summary>
        /// The view is fixed at 320 by 180 and the matrix is a bare translation; Monocle's Camera
        /// also applies its origin, zoom and angle.
        /// </summary>
        public Matrix Matrix => Matrix.CreateTranslation(-X, -Y, 0f);
    }

    /// <summary>
    /// Holds only Check and a Pressed edge against the last Update; Monocle's VirtualButton reads
    /// bound keys and buttons and buffers presses.
    /// </summary>
    public class VirtualButton {
        public bool Check;
        private bool last;
        public bool Pressed => Check && !last;
        public void Update() => last = Check;
    }

    public class VirtualIntegerAxis { public int Value; }

    /// <summary>
    /// No GPU target is made here and Width and Height are only stored, while Monocle's
    /// VirtualRenderTarget wraps a real render target.
    /// </summary>
    public class VirtualRenderTarget {
        public int Width, Height;
        public bool IsDisposed;
        public void Dispose() => IsDisposed = true;
        public Rectangle Bounds => new Rectangle(0, 0, Width, Height);
    }

    public static class VirtualContent {
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height) => new VirtualRenderTarget { Width = width, Height = height };
    }

    public class ParticleType { }

    /// <summary>
    /// Emit does nothing here, so no particles appear.
    /// </summary>
    public class ParticleSystem { public void Emit(ParticleType type, Vector2 position) { } }

    /// <summary>
    /// Only the Easer delegate exists here; none of Monocle's easing functions are present.
    /// </summary>
    public static class Ease { public delegate float Easer(float t); }

    public class PixelFontSize {
        public float Size;
        /// <summary>
        /// Every character measures half the size wide here, where Monocle measures each glyph's
        /// own width.
        /// </summary>
        public Vector2 Measure(string text) => new Vector2(text.Length * Size / 2f, Size);
        public Vector2 Measure(char c) => Measure(c.ToString());
    }

    public class PixelFont {
        public PixelFontSize Get(float size) => new PixelFontSize { Size = size };
        /// <summary>
        /// Draws nothing here.
        /// </summary>
        public void DrawOutline(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) { }
    }

    /// <summary>
    /// Every call on this class, the sprite batch included, does nothing here; Monocle's Draw
    /// renders through the XNA SpriteBatch.
    /// </summary>
    public static class Draw {
        public class Batch {
            public void Begin(params object[] args) { }
            public void End() { }
            public void Draw(object texture, Vector2 position, Rectangle? source, Color color, float rotation = 0f, Vector2 origin = default, Vector2 scale = default, Microsoft.Xna.Framework.Graphics.SpriteEffects effects = 0, float depth = 0f) { }
        }
        public static Batch SpriteBatch = new Batch();
        public static void Line(Vector2 start, Vector2 end, Color color) { }
        public static void Circle(Vector2 position, float radius, Color color, int resolution) { }
        public static void Rect(Collider collider, Color color) { }
        public static void Rect(float x, float y, float width, float height, Color color) { }
    }

    public static class Calc {
        public static Random Random = new Random();
        public static Color HexToColor(string hex) {
            uint v = Convert.ToUInt32(hex.TrimStart('#').PadRight(6, '0').Substring(0, 6), 16);
            return new Color((int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }
        public static float Approach(float val, float target, float maxMove) => val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);
        public static Vector2 SafeNormalize(this Vector2 vec, float length = 1f) => vec == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vec) * length;
        public static Vector2 AngleToVector(float angle, float length) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * length;
        public static float Angle(this Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);
        public static float NextFloat(this Random random, float max = 1f) => (float)random.NextDouble() * max;
        public static float NextAngle(this Random random) => random.NextFloat(MathHelper.TwoPi);
        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];
        public static T Choose<T>(this Random random, List<T> choices) => choices[random.Next(choices.Count)];
        public static string ShortGameplayFormat(TimeSpan time) => time.TotalHours >= 1 ? (int)time.TotalHours + ":" + time.ToString(@"mm\:ss") : time.ToString(@"m\:ss\.fff");
    }
}
