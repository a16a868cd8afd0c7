// Stand-in for the game (Totally Accurate Battle Simulator): services, camera, battle UI, game states, unit placement.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class ServiceLocator
{
    static readonly List<object> services = new List<object>();
    public static void AddService(object service) => services.Add(service);
    public static T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault(s => s is not Object o || o);
    public static void Clear() => services.Clear();
}

public sealed class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Transform m_cameraRootTransform;
    void Awake() => instance = this;
}

public sealed class MapAsset : ScriptableObject
{
    public string MapName;
}

public static class TABSSceneManager
{
    public static MapAsset CurrentLoadedMap;
}

public static class UIScreenInputBlocker
{
    public static int Blocks;
    public static void DoBlockInput(bool block) => Blocks += block ? 1 : -1;
}

public static class TABSExtensions
{
    public static T FetchComponent<T>(this GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();

    public static Transform FindChildRecursive(this Transform t, string name)
    {
        foreach (Transform c in t)
        {
            var found = c.name == name ? c : c.FindChildRecursive(name);
            if (found) return found;
        }
        return null;
    }
}

// The game's part that hosts and tests share: boot, map load, state changes, frames.
public static class TABSGame
{
    public static void Reset()
    {
        Engine.Reset();
        ServiceLocator.Clear();
        UIScreenInputBlocker.Blocks = 0;
        TABSSceneManager.CurrentLoadedMap = null;
    }

    public static void Boot()
    {
        var canvas = new GameObject("PopupPanelCanvas", typeof(RectTransform), typeof(Canvas));
        var services = new GameObject("Services", typeof(EventSystem));
        Object.DontDestroyOnLoad(canvas);
        Object.DontDestroyOnLoad(services);
        var states = services.AddComponent<GameStateManager>();
        var modes = services.AddComponent<GameModeService>();
        modes.CurrentGameMode = new GameModeBase { GameStateManager = states };
        ServiceLocator.AddService(states);
        ServiceLocator.AddService(modes);
    }

    // A map: a camera looking down at 45 degrees at a ground on the map layer (9), the battle UI and the placement brush.
    public static void LoadMap(string name)
    {
        SceneManager.LoadScene(name, LoadSceneMode.Single, () =>
        {
            TABSSceneManager.CurrentLoadedMap = new MapAsset { name = name, MapName = name };
            var cam = new GameObject("MainCam").AddComponent<MainCam>();
            var root = new GameObject("CameraRoot").transform;
            root.SetParent(cam.transform);
            root.position = new Vector3(0, 10, -10);
            root.rotation = Quaternion.Euler(45, 0, 0);
            new GameObject("Main Camera", typeof(Camera)).transform.SetParent(root, false);
            cam.m_cameraRootTransform = root;

            var ground = new GameObject("Ground", typeof(MeshFilter), typeof(MeshRenderer)) { layer = 9 };
            var mesh = new Mesh { name = "Ground" };
            mesh.vertices = new[] { new Vector3(-50, 0, -50), new Vector3(50, 0, -50), new Vector3(50, 0, 50), new Vector3(-50, 0, 50) };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            ground.GetComponent<MeshFilter>().sharedMesh = mesh;
            ground.AddComponent<MeshCollider>();

            var ui = new GameObject("BattleUI", typeof(RectTransform), typeof(BattleUIManager));
            var button = new GameObject("ToggleActionsButton", typeof(RectTransform), typeof(Image), typeof(Button));
            button.transform.SetParent(ui.transform);
            new GameObject("OpenCloseActionGlyph", typeof(RectTransform), typeof(Image)).transform.SetParent(button.transform);

            var brush = new GameObject("UnitPlacementBrush").AddComponent<UnitPlacementBrush>();
            brush.Cursor = new GameObject("Cursor");
            new GameObject("PlacementUI", typeof(PlacementUI));
        });
        SetState(GameState.Build);
    }

    public static GameStateManager States => ServiceLocator.GetService<GameStateManager>();
    public static GameModeBase Mode => ServiceLocator.GetService<GameModeService>().CurrentGameMode;
    public static void SetState(GameState state) => States.EnterState(state);
    public static void Step(int frames = 1) => Engine.Frame(frames);
}

namespace Landfall.TABS
{
    public sealed class BattleUIManager : MonoBehaviour { }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { Build, Placement, Battle }

    public sealed class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; private set; }

        public void EnterState(GameState state)
        {
            GameState = state;
            foreach (var l in GameStateListener.Listeners.ToArray())
                if (state == GameState.Battle) l.OnEnterBattleState();
                else l.OnEnterPlacementState();
        }
    }

    public abstract class GameStateListener : MonoBehaviour
    {
        internal static readonly List<GameStateListener> Listeners = new List<GameStateListener>();
        protected virtual void Awake() => Listeners.Add(this);
        protected virtual void OnDestroy() => Listeners.Remove(this);
        public abstract void OnEnterPlacementState();
        public abstract void OnEnterBattleState();
    }
}

namespace Landfall.TABS.GameMode
{
    public class GameModeBase
    {
        public GameStateManager GameStateManager;
        public bool IsInFreeLook, MenuOpen;
        public bool IsMenuOpen() => MenuOpen;
    }

    public sealed class GameModeService : MonoBehaviour
    {
        public GameModeBase CurrentGameMode;
    }
}

namespace Landfall.TABS.UnitPlacement
{
    // Follows the camera's aim on the map with its cursor each frame.
    public sealed class UnitPlacementBrush : MonoBehaviour
    {
        public GameObject Cursor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            var root = MainCam.instance.m_cameraRootTransform;
            if (Physics.Raycast(root.position, root.forward, out var hit, Mathf.Infinity, 512)) Cursor.transform.position = hit.point;
        }
    }

    public sealed class PlacementUI : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectUnit(string unit) { }
    }
}

namespace ParadoxNotion
{
    public sealed class Blackboard { }
}

namespace NodeCanvas.Framework
{
    public sealed class Graph { }
}
