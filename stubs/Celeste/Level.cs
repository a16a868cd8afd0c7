// Stand-in for Celeste's level, map data (read from a JSON element tree), session, tiles, backdrops and game-wide state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Monocle;

namespace Celeste {
    internal static class Val {
        public static string Str(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
        public static bool Bool(object v) => v is bool b ? b : bool.Parse(Str(v));
        public static float Float(object v) => float.Parse(Str(v), CultureInfo.InvariantCulture);
        public static int Int(object v) => v is int i ? i : (int)Float(v);
    }

    public static class BinaryPacker {
        public class Element {
            public string Name;
            public Dictionary<string, object> Attributes = new Dictionary<string, object>();
            public List<Element> Children = new List<Element>();
            public bool HasAttr(string name) => Attributes.ContainsKey(name);
            public string Attr(string name, string defaultValue = "") => HasAttr(name) ? Val.Str(Attributes[name]) : defaultValue;
            public bool AttrBool(string name, bool defaultValue = false) => HasAttr(name) ? Val.Bool(Attributes[name]) : defaultValue;
            public float AttrFloat(string name, float defaultValue = 0f) => HasAttr(name) ? Val.Float(Attributes[name]) : defaultValue;
            public int AttrInt(string name, int defaultValue = 0) => HasAttr(name) ? Val.Int(Attributes[name]) : defaultValue;
            public Element Child(string name) => Children.Find(c => c.Name == name);
        }
        /// <summary>
        /// Parses JSON here, where Celeste's BinaryPacker decodes its binary map format; the
        /// element tree that comes back has the same Name, Attributes and Children shape.
        /// </summary>
        public static Element FromJson(string json) => Read(JsonDocument.Parse(json).RootElement);
        private static Element Read(JsonElement j) {
            Element e = new Element { Name = j.GetProperty("name").GetString() };
            if (j.TryGetProperty("attributes", out JsonElement a))
                foreach (JsonProperty p in a.EnumerateObject())
                    e.Attributes[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()
                        : p.Value.ValueKind == JsonValueKind.Number ? (p.Value.TryGetInt32(out int i) ? i : p.Value.GetSingle()) : p.Value.GetBoolean();
            if (j.TryGetProperty("children", out JsonElement c)) foreach (JsonElement k in c.EnumerateArray()) e.Children.Add(Read(k));
            return e;
        }
    }

    public struct EntityID {
        public string Level;
        public int ID;
        public EntityID(string level, int entityId) { Level = level; ID = entityId; }
    }

    public class EntityData {
        public int ID, Width, Height;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public Dictionary<string, object> Values;
        public bool Has(string key) => Values != null && Values.ContainsKey(key);
        public string Attr(string key, string defaultValue = "") => Has(key) ? Val.Str(Values[key]) : defaultValue;
        public bool Bool(string key, bool defaultValue = false) => Has(key) ? Val.Bool(Values[key]) : defaultValue;
        public float Float(string key, float defaultValue = 0f) => Has(key) ? Val.Float(Values[key]) : defaultValue;
        public int Int(string key, int defaultValue = 0) => Has(key) ? Val.Int(Values[key]) : defaultValue;
        public T Enum<T>(string key, T defaultValue = default) where T : struct => Has(key) && System.Enum.TryParse(Attr(key), true, out T v) ? v : defaultValue;
    }

    public class LevelData {
        public string Name, Solids = "", Bg = "";
        public Rectangle Bounds;
        public List<EntityData> Entities = new List<EntityData>(), Triggers = new List<EntityData>();
        public List<Vector2> Spawns = new List<Vector2>();
        public List<DecalData> FgDecals = new List<DecalData>(), BgDecals = new List<DecalData>();
        public Vector2 Position => new Vector2(Bounds.X, Bounds.Y);
        public Rectangle TileBounds => new Rectangle(Bounds.X / 8, Bounds.Y / 8, Bounds.Width / 8, Bounds.Height / 8);
        public LevelData(BinaryPacker.Element e) {
            Name = e.Attr("name");
            Bounds = new Rectangle(e.AttrInt("x"), e.AttrInt("y"), e.AttrInt("width"), e.AttrInt("height"));
            foreach (BinaryPacker.Element c in e.Children) {
                if (c.Name == "solids") Solids = c.Attr("innerText");
                else if (c.Name == "bg") Bg = c.Attr("innerText");
                else if (c.Name.EndsWith("decals"))
                    foreach (BinaryPacker.Element d in c.Children)
                        (c.Name == "fgdecals" ? FgDecals : BgDecals).Add(new DecalData { Texture = d.Attr("texture").Replace(".png", ""), Position = new Vector2(d.AttrFloat("x"), d.AttrFloat("y")), Scale = new Vector2(d.AttrFloat("scaleX", 1f), d.AttrFloat("scaleY", 1f)) });
                else if (c.Name == "entities" || c.Name == "triggers")
                    foreach (BinaryPacker.Element en in c.Children) {
                        EntityData d = new EntityData {
                            Name = en.Name, Level = this, ID = en.AttrInt("id"), Position = new Vector2(en.AttrFloat("x"), en.AttrFloat("y")),
                            Width = en.AttrInt("width"), Height = en.AttrInt("height"), Values = en.Attributes
                        };
                        if (en.Name == "player") Spawns.Add(Position + d.Position);
                        else (c.Name == "entities" ? Entities : Triggers).Add(d);
                    }
            }
        }
    }

    public class MapData {
        public BinaryPacker.Element Data, Foreground, Background;
        public List<LevelData> Levels = new List<LevelData>();
        private Dictionary<string, LevelData> levelsByName = new Dictionary<string, LevelData>();
        public Rectangle Bounds;
        public Rectangle TileBounds => new Rectangle(Bounds.X / 8, Bounds.Y / 8, Bounds.Width / 8, Bounds.Height / 8);
        public MapData(BinaryPacker.Element data) {
            Data = data;
            foreach (BinaryPacker.Element e in data.Children) {
                if (e.Name == "levels")
                    foreach (BinaryPacker.Element l in e.Children) {
                        LevelData ld = new LevelData(l);
                        Levels.Add(ld);
                        levelsByName[ld.Name] = ld;
                        Bounds = Levels.Count == 1 ? ld.Bounds : Rectangle.Union(Bounds, ld.Bounds);
                    }
                else if (e.Name == "Style") { Foreground = e.Child("Foregrounds"); Background = e.Child("Backgrounds"); }
            }
        }
        public LevelData Get(string levelName) => levelsByName.TryGetValue(levelName, out LevelData l) ? l : null;
        public LevelData GetAt(Vector2 at) => Levels.Find(l => l.Bounds.Contains(at));
        public VirtualMap<char> Tiles(bool bg) {
            Rectangle tb = TileBounds;
            VirtualMap<char> map = new VirtualMap<char>(tb.Width, tb.Height, '0');
            foreach (LevelData l in Levels) {
                string[] rows = (bg ? l.Bg : l.Solids).Replace("\r", "").Split('\n');
                for (int y = 0; y < rows.Length && y < l.TileBounds.Height; y++)
                    for (int x = 0; x < rows[y].Length && x < l.TileBounds.Width; x++) map[l.TileBounds.X - tb.X + x, l.TileBounds.Y - tb.Y + y] = rows[y][x];
            }
            return map;
        }
        public List<Backdrop> CreateBackdrops(BinaryPacker.Element styles) {
            List<Backdrop> list = new List<Backdrop>();
            foreach (BinaryPacker.Element child in styles?.Children ?? new List<BinaryPacker.Element>()) {
                Backdrop b = Everest.Events.Level.LoadBackdrop(this, child, styles);
                if (b == null) continue;
                foreach (string tag in child.Attr("tag").Split(',', StringSplitOptions.RemoveEmptyEntries)) b.Tags.Add(tag);
                list.Add(b);
            }
            return list;
        }
    }

    public class Session {
        public MapData MapData;
        public string Level, ColorGrade;
        public AreaKey Area;
        public Vector2? RespawnPoint;
        public int Deaths, DeathsInCurrentLevel;
        public HashSet<string> Flags = new HashSet<string>();
        /// <summary>
        /// Takes the map directly and starts in its first level, while Celeste's Session is built
        /// from an AreaKey.
        /// </summary>
        public Session(MapData map) { MapData = map; Level = map.Levels[0].Name; ColorGrade = map.Data.Attr("colorGrade", null); }
        public LevelData LevelData => MapData.Get(Level);
        public bool GetFlag(string flag) => Flags.Contains(flag);
        public void SetFlag(string flag, bool setTo = true) { if (setTo) Flags.Add(flag); else Flags.Remove(flag); }
    }

    public class Level : Scene {
        /// <summary>
        /// Only these six entity names load in this stub, and LoadLevel skips any other name, where
        /// Celeste and Everest load a far larger set of entities.
        /// </summary>
        public static Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> EntityLoaders = new Dictionary<string, Func<EntityData, Vector2, EntityID, Entity>> {
            ["refill"] = (d, o, id) => new Refill(d, o),
            ["spinner"] = (d, o, id) => new CrystalStaticSpinner(d.Position + o, d.Bool("attachToSolid"), d.Enum("color", CrystalColor.Blue)),
            ["glider"] = (d, o, id) => new Glider(d, o),
            ["spring"] = (d, o, id) => new Spring(d.Position + o, Spring.Orientations.Floor, true),
            ["seekerBarrier"] = (d, o, id) => new SeekerBarrier(d, o),
            ["dashBlock"] = (d, o, id) => new DashBlock(d, o)
        };
        public Session Session;
        public Camera Camera = new Camera();
        public bool Frozen, InCutscene;
        public ParticleSystem ParticlesBG = new ParticleSystem();
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public BackdropRenderer Foreground = new BackdropRenderer(), Background = new BackdropRenderer();
        public VirtualMap<char> SolidsData, BgData;
        public SolidTiles SolidTiles;
        public BackgroundTiles BgTiles;
        public Point LevelSolidOffset;
        public ScreenWipe Wipe;
        public HiresSnow HiresSnow = new HiresSnow();
        public float Zoom = 1f, ZoomTarget = 1f, ShakeTimer;
        public Vector2 ZoomFocusPoint;
        private string lastColorGrade;
        private float colorGradeEase = 1f, colorGradeEaseSpeed = 1f;
        public Level(Session session) { Session = session; lastColorGrade = session.ColorGrade; }
        public Rectangle Bounds => Session.LevelData.Bounds;
        public Vector2 DefaultSpawnPoint => GetSpawnPoint(new Vector2(Bounds.Left, Bounds.Bottom));
        public Vector2 GetSpawnPoint(Vector2 from) => Session.LevelData.Spawns.OrderBy(s => Vector2.DistanceSquared(s, from)).DefaultIfEmpty(from).First();

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            MapData map = Session.MapData;
            LevelData ld = Session.LevelData;
            Rectangle tb = map.TileBounds;
            LevelSolidOffset = new Point(ld.TileBounds.X - tb.X, ld.TileBounds.Y - tb.Y);
            if (SolidsData == null) {
                Add(SolidTiles = new SolidTiles(new Vector2(tb.X, tb.Y) * 8f, SolidsData = map.Tiles(false)));
                Add(BgTiles = new BackgroundTiles(new Vector2(tb.X, tb.Y) * 8f, BgData = map.Tiles(true)));
                Foreground.Backdrops = map.CreateBackdrops(map.Foreground);
                Background.Backdrops = map.CreateBackdrops(map.Background);
            }
            Vector2 spawn = (Session.RespawnPoint ??= DefaultSpawnPoint);
            foreach (DecalData d in ld.FgDecals) Add(new Decal(d.Texture, ld.Position + d.Position, d.Scale, -10500));
            foreach (DecalData d in ld.BgDecals) Add(new Decal(d.Texture, ld.Position + d.Position, d.Scale, 9000));
            if (ld.Entities.Exists(d => d.Name == "cassetteBlock") && Tracker.GetEntity<CassetteBlockManager>() == null) Add(new CassetteBlockManager());
            foreach (EntityData d in ld.Entities.Concat(ld.Triggers))
                if (EntityLoaders.TryGetValue(d.Name, out var load) && load(d, ld.Position, new EntityID(ld.Name, d.ID)) is Entity e) Add(e);
            if (playerIntro != Player.IntroTypes.Transition) Add(new Player(spawn));
            Entities.UpdateLists();
            Player player = Tracker.GetEntity<Player>();
            if (player != null) Camera.Position = player.CameraTarget;
            Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
        }

        public void UnloadLevel() {
            foreach (Entity e in Entities) if (!e.TagCheck(Tags.Global)) e.RemoveSelf();
            Entities.UpdateLists();
        }

        public void Reload() { UnloadLevel(); LoadLevel(Player.IntroTypes.Respawn); }

        public void TransitionTo(LevelData next, Vector2 direction) {
            foreach (Entity e in Entities) if (!e.TagCheck(Tags.Persistent | Tags.Global)) e.RemoveSelf();
            Entities.UpdateLists();
            Session.Level = next.Name;
            Session.RespawnPoint = GetSpawnPoint(Tracker.GetEntity<Player>().Position);
            LoadLevel(Player.IntroTypes.Transition);
            Everest.Events.Level.TransitionTo(this, next, direction);
        }

        public override void Update() {
            if (!Frozen) base.Update();
            Foreground.Update(this);
            Background.Update(this);
            if (colorGradeEase < 1f && (colorGradeEase = Calc.Approach(colorGradeEase, 1f, colorGradeEaseSpeed * Engine.DeltaTime)) >= 1f) lastColorGrade = Session.ColorGrade;
            ShakeTimer = Math.Max(0f, ShakeTimer - Engine.DeltaTime);
            Audio.Update(Engine.DeltaTime);
            Player player = Tracker.GetEntity<Player>();
            if (player == null || player.Dead) return;
            Rectangle b = Bounds;
            if (!b.Contains(player.Center)) {
                LevelData next = Session.MapData.GetAt(player.Center);
                // The room changes at once in the same frame here, with no transition routine or
                // camera pan as in Celeste.
                if (next != null) TransitionTo(next, player.Center.X >= b.Right ? Vector2.UnitX : player.Center.X < b.Left ? -Vector2.UnitX : player.Center.Y >= b.Bottom ? Vector2.UnitY : -Vector2.UnitY);
                else if (player.Top > b.Bottom) player.Die(Vector2.Zero);
                else player.X = MathHelper.Clamp(player.X, b.Left + 4f, b.Right - 4f);
            }
            Camera.Position = player.CameraTarget;
        }

        /// <summary>
        /// Only the displacement pass runs here; Celeste's Level.BeforeRender also prepares
        /// lighting, bloom and backdrops.
        /// </summary>
        public override void BeforeRender() => Displacement.BeforeRender(this);
        public bool InsideCamera(Vector2 position, float expand = 0f) => position.X >= Camera.Left - expand && position.X < Camera.Right + expand && position.Y >= Camera.Top - expand && position.Y < Camera.Bottom + expand;
        public void Shake(float time = 0.3f) => ShakeTimer = Math.Max(ShakeTimer, time);
        public void SnapColorGrade(string next) { lastColorGrade = Session.ColorGrade = next; colorGradeEase = 1f; }
        public void NextColorGrade(string next, float speed = 1f) { colorGradeEase = 0f; colorGradeEaseSpeed = speed; Session.ColorGrade = next; }
        public void ResetZoom() { Zoom = ZoomTarget = 1f; ZoomFocusPoint = new Vector2(160f, 90f); }
        public void ZoomSnap(Vector2 screenSpaceFocusPoint, float zoom) { ZoomFocusPoint = screenSpaceFocusPoint; Zoom = ZoomTarget = zoom; }
        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            float from = Zoom;
            ZoomFocusPoint = screenSpaceFocusPoint;
            ZoomTarget = zoom;
            for (float t = 0f; t < 1f; t += Engine.DeltaTime / duration) { Zoom = MathHelper.Lerp(from, zoom, t); yield return null; }
            Zoom = zoom;
        }
    }

    public class LevelExit : Scene {
        public enum Mode { SaveAndQuit, GiveUp, Completed }
        public Mode ExitMode;
        public Session Session;
        public LevelExit(Mode mode, Session session, HiresSnow snow = null) {
            ExitMode = mode;
            Session = session;
            if (Engine.Scene is Level level) Everest.Events.Level.Exit(level, this, mode, session, snow);
        }
    }

    public class TileGrid {
        public VirtualMap<MTexture> Tiles;
        public TileGrid(int columns, int rows) { Tiles = new VirtualMap<MTexture>(columns, rows); }
    }

    public class Autotiler {
        public struct Generated { public TileGrid TileGrid; }
        private static MTexture tile = new MTexture(8, 8);
        /// <summary>
        /// Every cell that isn't '0' gets the same blank 8 by 8 texture, and
        /// paddingIgnoreOutOfLevel is unused; Celeste's Autotiler picks a tile for each cell from
        /// its neighbours using its tileset rules.
        /// </summary>
        public Generated GenerateMap(VirtualMap<char> mapData, bool paddingIgnoreOutOfLevel) {
            TileGrid grid = new TileGrid(mapData.Columns, mapData.Rows);
            for (int x = 0; x < mapData.Columns; x++) for (int y = 0; y < mapData.Rows; y++) if (mapData[x, y] != '0') grid.Tiles[x, y] = tile;
            return new Generated { TileGrid = grid };
        }
    }

    public class SolidTiles : Solid {
        public TileGrid Tiles;
        public SolidTiles(Vector2 position, VirtualMap<char> data) : base(position, 0f, 0f, true) {
            Tag = Tags.Global;
            Tiles = GFX.FGAutotiler.GenerateMap(data, true).TileGrid;
            VirtualMap<bool> solid = new VirtualMap<bool>(data.Columns, data.Rows);
            for (int x = 0; x < data.Columns; x++) for (int y = 0; y < data.Rows; y++) solid[x, y] = Tiles.Tiles[x, y] != null;
            Collider = new Grid(8f, 8f, solid);
        }
    }

    public class BackgroundTiles : Entity {
        public TileGrid Tiles;
        public BackgroundTiles(Vector2 position, VirtualMap<char> data) : base(position) { Tag = Tags.Global; Tiles = GFX.BGAutotiler.GenerateMap(data, true).TileGrid; }
    }

    public static class GFX {
        public static Atlas Game = new Atlas();
        public static Autotiler FGAutotiler = new Autotiler(), BGAutotiler = new Autotiler();
    }

    public static class GameplayBuffers { public static VirtualRenderTarget Gameplay = new VirtualRenderTarget(); }

    public class Backdrop {
        public HashSet<string> Tags = new HashSet<string>();
        public bool Visible = true, ForceVisible;
        public virtual void Update(Scene scene) { }
        public virtual void Render(Scene scene) { }
    }

    public class BackdropRenderer {
        public List<Backdrop> Backdrops = new List<Backdrop>();
        public void Update(Scene scene) { foreach (Backdrop b in Backdrops.ToArray()) b.Update(scene); }
    }

    public class HeatWave : Backdrop {
        /// <summary>
        /// Only the switch to the hot color grade is kept in this stub; Celeste's HeatWave also
        /// draws its heat effect.
        /// </summary>
        public override void Update(Scene scene) {
            base.Update(scene);
            Level level = scene as Level;
            if (Visible && level.Session.ColorGrade != "hot") level.NextColorGrade("hot");
        }
    }

    public class DisplacementRenderer {
        public int Bursts;
        /// <summary>
        /// A burst only raises the counter here, while Celeste's DisplacementRenderer keeps the
        /// burst and draws its ripple.
        /// </summary>
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f, Ease.Easer alphaEaser = null, Ease.Easer radiusEaser = null) => Bursts++;
        public void BeforeRender(Scene scene) => On.Celeste.DisplacementRenderer.Run(this, scene);
    }

    public class ScreenWipe : Entity { public void Cancel() => RemoveSelf(); }
    public class HiresSnow { }
    public static class Glitch { public static float Value; }
    /// <summary>
    /// Tags are plain int bit flags in this stub, where Celeste's Tags are Monocle BitTag objects.
    /// </summary>
    public static class Tags { public const int Persistent = 1, Global = 2, HUD = 4, PauseUpdate = 8, TransitionUpdate = 16, FrozenUpdate = 32; }
    public enum AreaMode { Normal }
    public enum RumbleStrength { Light }
    public enum RumbleLength { Medium }

    public struct AreaKey {
        public int ID;
        public AreaMode Mode;
        public AreaKey(int id, AreaMode mode = AreaMode.Normal) { ID = id; Mode = mode; }
    }

    public struct Assists { public bool Invincible; }

    public class SaveData {
        public static SaveData Instance = new SaveData();
        public Assists Assists;
        public int TotalDeaths;
        /// <summary>
        /// Always false here, so no strawberry reads as already collected; Celeste's SaveData
        /// answers from the saved area stats.
        /// </summary>
        public bool CheckStrawberry(AreaKey area, EntityID strawberry) => false;
        /// <summary>
        /// Only the total goes up here; Celeste's SaveData also counts the death in the area's own
        /// stats.
        /// </summary>
        public void AddDeath(AreaKey area) => TotalDeaths++;
    }

    public static class Input {
        public static VirtualButton Dash = new VirtualButton(), Grab = new VirtualButton();
        public static VirtualIntegerAxis MoveX = new VirtualIntegerAxis(), MoveY = new VirtualIntegerAxis();
        /// <summary>
        /// Does nothing here, while Celeste rumbles the gamepad.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) { }
        public static void Update() { Dash.Update(); Grab.Update(); }
    }

    public class Language {
        public PixelFont Font = new PixelFont();
        public float FontFaceSize = 64f;
    }

    public static class Dialog {
        public static Dictionary<string, Language> Languages = new Dictionary<string, Language> { ["english"] = new Language() };
        /// <summary>
        /// Returns the id unchanged here; Celeste's Dialog.Clean looks up the text for that id in
        /// the current language.
        /// </summary>
        public static string Clean(string name) => name;
    }
}
