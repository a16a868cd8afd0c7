// Stand-in for Everest, the mod loader (modules from everest.yaml, custom entities, commands, level events), with the host that plays a map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterStrawberryAttribute : Attribute { public RegisterStrawberryAttribute(bool tracked, bool blocksCollection) { } }
}

namespace Celeste.Mod {
    public class EverestModuleMetadata {
        public string Name, DLL;
        public Version Version;
    }

    public class EverestModuleSession { }

    public abstract class EverestModule {
        public EverestModuleMetadata Metadata;
        public EverestModuleSession _Session;
        public virtual Type SessionType => null;
        public abstract void Load();
        public abstract void Unload();
    }

    public static class Everest {
        public static class Events {
            public static class Level {
                public static event Func<MapData, BinaryPacker.Element, BinaryPacker.Element, Backdrop> OnLoadBackdrop;
                public static event Action<global::Celeste.Level, Player.IntroTypes, bool> OnLoadLevel;
                public static event Action<global::Celeste.Level, LevelData, Vector2> OnTransitionTo;
                public static event Action<global::Celeste.Level, LevelExit, LevelExit.Mode, Session, HiresSnow> OnExit;
                internal static Backdrop LoadBackdrop(MapData map, BinaryPacker.Element child, BinaryPacker.Element above) =>
                    OnLoadBackdrop?.GetInvocationList().Cast<Func<MapData, BinaryPacker.Element, BinaryPacker.Element, Backdrop>>().Select(f => f(map, child, above)).FirstOrDefault(b => b != null);
                internal static void LoadLevel(global::Celeste.Level level, Player.IntroTypes intro, bool fromLoader) => OnLoadLevel?.Invoke(level, intro, fromLoader);
                internal static void TransitionTo(global::Celeste.Level level, LevelData next, Vector2 direction) => OnTransitionTo?.Invoke(level, next, direction);
                internal static void Exit(global::Celeste.Level level, LevelExit exit, LevelExit.Mode mode, Session session, HiresSnow snow) => OnExit?.Invoke(level, exit, mode, session, snow);
            }
        }

        public static class Loader {
            public static List<EverestModule> Modules = new List<EverestModule>();
            /// <summary>
            /// Matches by name only; Everest also requires the loaded module's version to satisfy
            /// the dependency's.
            /// </summary>
            public static bool TryGetDependency(EverestModuleMetadata dep, out EverestModule module) => (module = Modules.Find(m => m.Metadata.Name == dep.Name)) != null;

            public static EverestModule LoadDir(string dir) {
                EverestModuleMetadata meta = new EverestModuleMetadata();
                // Lines are split at the first colon, and only Name, Version and DLL are read. If
                // several modules are listed, the last value wins, and Dependencies are skipped.
                // Everest deserializes everest.yaml as YAML with a module list.
                foreach (string line in File.ReadAllLines(Path.Combine(dir, "everest.yaml"))) {
                    string[] kv = line.Trim().TrimStart('-').Split(':', 2);
                    string key = kv[0].Trim(), value = kv.Length > 1 ? kv[1].Trim() : "";
                    if (key == "Name") meta.Name = value;
                    else if (key == "Version") meta.Version = new Version(value);
                    else if (key == "DLL") meta.DLL = value;
                }
                string name = Path.GetFileNameWithoutExtension(meta.DLL);
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(Path.Combine(dir, meta.DLL));
                Type type = asm.GetTypes().First(t => t.IsSubclassOf(typeof(EverestModule)) && !t.IsAbstract);
                EverestModule module = (EverestModule)Activator.CreateInstance(type);
                module.Metadata = meta;
                if (module.SessionType != null) module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
                string art = Path.Combine(dir, "Graphics", "Atlases", "Gameplay");
                if (!GFX.Game.Roots.Contains(art)) GFX.Game.Roots.Add(art);
                foreach (Type t in asm.GetTypes())
                    foreach (Entities.CustomEntityAttribute a in t.GetCustomAttributes<Entities.CustomEntityAttribute>())
                        foreach (string id in a.IDs) global::Celeste.Level.EntityLoaders[id.Trim()] = Factory(t);
                Engine.Commands.Register(asm);
                Modules.Add(module);
                module.Load();
                return module;
            }

            private static Func<EntityData, Vector2, EntityID, Entity> Factory(Type t) {
                ConstructorInfo c3 = t.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
                ConstructorInfo c2 = t.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) }), c0 = t.GetConstructor(Type.EmptyTypes);
                return (d, o, id) => (Entity)(c3 != null ? c3.Invoke(new object[] { d, o, id }) : c2 != null ? c2.Invoke(new object[] { d, o }) : c0.Invoke(null));
            }

            public static void Unload(EverestModule module) { module.Unload(); Modules.Remove(module); }
        }
    }

    public static class Host {
        public static EverestModule LoadModule(string dir = null) => Everest.Loader.LoadDir(dir ?? AppContext.BaseDirectory);
        public static MapData ReadMap(string path) => Map(File.ReadAllText(path));
        public static MapData Map(string json) => new MapData(BinaryPacker.FromJson(json));

        public static Level Play(MapData map, string room = null) {
            Exit();
            foreach (EverestModule m in Everest.Loader.Modules) if (m.SessionType != null) m._Session = (EverestModuleSession)Activator.CreateInstance(m.SessionType);
            Session session = new Session(map);
            session.Level = room ?? session.Level;
            Level level = new Level(session);
            Engine.Scene = level;
            level.LoadLevel(Player.IntroTypes.Respawn, true);
            return level;
        }

        public static void Step(int frames = 1) {
            for (int i = 0; i < frames; i++) {
                Scene scene = Engine.Scene;
                scene.Update();
                scene.AfterUpdate();
                scene.BeforeRender();
                Input.Update();
            }
        }

        public static void Run(string command) => Engine.Commands.Run(command);
        public static void Exit() { if (Engine.Scene is Level level) Engine.Scene = new LevelExit(LevelExit.Mode.SaveAndQuit, level.Session, level.HiresSnow); }
    }
}
