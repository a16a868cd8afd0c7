/*
 * Runs an in-game window for spawning OBJ models into the scene and a second window for saving and
 * loading layouts of the placed models for each map. Awake builds both windows, starts a file
 * watcher on the models folder, and hooks scene loads to relist saves, attach a transform gizmo to
 * the main camera and add a toolbox button. Watcher events only set a flag; Update consumes it to
 * rebuild the model buttons and also shows or hides the windows each frame. Spawning or loading
 * adds ToyBuilding components, and DoBuildNav then updates an A* recast graph around the map-layer
 * toys, optionally drawing its nodes as spheres.
 */
using HarmonyLib;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Newtonsoft.Json;
using Pathfinding;
using RuntimeGizmos;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Dummiesman;

namespace ToyBox
{
	public sealed class ToyWindowHandler : MonoBehaviour
	{
		/// <summary>
		/// Resolved once when the class is initialized; BuildNodes applies it to every node marker
		/// sphere.
		/// </summary>
		static Shader nodeShader = Shader.Find("Particles/Standard Unlit");
		/// <summary>
		/// Marker spheres made by BuildNodes; static so KillNodes can remove them without an
		/// instance.
		/// </summary>
		static List<GameObject> nodes = new List<GameObject>();
		public static GameObject Window { get; private set; }
		public static GameObject WindowSaves { get; private set; }
		public static TransformGizmo TGizmo { get; private set; }
		/// <summary>
		/// Null when no gizmo exists yet, otherwise the gizmo's main target.
		/// </summary>
		public static Transform Selected => TGizmo?.mainTargetRoot;
		public static FileSystemWatcher Watcher { get; private set; }

		/// <summary>
		/// Saved by HideWindow and restored by ShowWindow, so the gizmo target comes back when the
		/// window reopens.
		/// </summary>
		static Transform lastSelected;
		/// <summary>
		/// Static so each scene load can stop the previous wait before starting another, keeping
		/// only one coroutine waiting for the battle UI.
		/// </summary>
		static Coroutine toolboxButtonCoroutine;
		/// <summary>
		/// Toggled by the toolbox button; even when true, DetermineWindowVisibility shows the
		/// windows only in the build phase.
		/// </summary>
		public bool windowEnabled;
		Transform targetCanvas;
		GameObject toolboxButton;

		public static ToyWindowHandler Instance;

		/// <summary>
		/// Blocks a second load until WaitBeforeBake finishes the current one.
		/// </summary>
		bool loadingMap;
		/// <summary>
		/// Set from watcher callbacks and consumed in Update, so UI objects are only touched from
		/// Unity's update loop.
		/// </summary>
		bool rebuildButtons;
		bool rebuildingButtons;
		/// <summary>
		/// Combined bounds of the map-layer toys at the previous DoBuildNav; default means there
		/// were none.
		/// </summary>
		Bounds lastBounds;

		private void Awake()
		{
			Instance = this;
			CreateWindow();

			SceneManager.sceneLoaded += (scene, mode) =>
			{
				FindSavedMaps();

				// Only a full (non-additive) load resets node display and closes the window.
				if (mode != LoadSceneMode.Additive)
				{
					ToyWindow.nodesVisible = false;
					windowEnabled = false;
				}

				// The gizmo is added only if the camera rig has none, so repeated loads of the
				// same rig do not stack gizmos.
				if (MainCam.instance && MainCam.instance.m_cameraRootTransform && !MainCam.instance.m_cameraRootTransform.GetComponentInChildren<TransformGizmo>())
				{
					TGizmo = MainCam.instance.m_cameraRootTransform.GetComponentInChildren<Camera>().gameObject.AddComponent<TransformGizmo>();

					// Every gizmo hotkey is disabled so keyboard input cannot change its mode; the
					// mode is set from ToyWindow's values below.
					TGizmo.SetMoveType = KeyCode.None;
					TGizmo.SetRotateType = KeyCode.None;
					TGizmo.SetScaleType = KeyCode.None;
					TGizmo.SetAllTransformType = KeyCode.None;
					TGizmo.SetSpaceToggle = KeyCode.None;
					TGizmo.SetPivotModeToggle = KeyCode.None;
					TGizmo.SetCenterTypeToggle = KeyCode.None;
					TGizmo.SetScaleTypeToggle = KeyCode.None;
					TGizmo.translationSnapping = KeyCode.None;
					TGizmo.AddSelection = KeyCode.None;
					TGizmo.RemoveSelection = KeyCode.None;
					TGizmo.ActionKey = KeyCode.None;
					TGizmo.UndoAction = KeyCode.None;
					TGizmo.RedoAction = KeyCode.None;

					// handleLength is scaled twice, ending at 0.75 × 0.5 = 0.375 of its starting
					// value.
					TGizmo.handleLength *= 0.75f;
					TGizmo.handleWidth *= 0.5f;
					TGizmo.handleLength *= 0.5f;
					TGizmo.planeSize *= 0.25f;
					TGizmo.triangleSize *= 0.5f;
					TGizmo.boxSize *= 0.5f;

					// A newly created gizmo takes the mode, pivot and space the user already
					// picked in ToyWindow.
					TGizmo.transformType = ToyWindow.currentType;
					TGizmo.pivot = ToyWindow.currentPoint;
					TGizmo.space = ToyWindow.currentSpace;
				}

				if (ToyWindow.Instance) ToyWindow.Instance.BakePathfindingButton.interactable = true;

				if (toolboxButtonCoroutine != null)
				{
					StopCoroutine(toolboxButtonCoroutine);
				}
				toolboxButtonCoroutine = StartCoroutine(AddToolboxButton());
			};

			// FileSystemWatcher raises its events on worker threads, so the handlers below only
			// set a flag.
			Watcher = new FileSystemWatcher(Main.ModelsDirPath);
			Watcher.NotifyFilter = NotifyFilters.Attributes
								 | NotifyFilters.CreationTime
								 | NotifyFilters.DirectoryName
								 | NotifyFilters.FileName
								 | NotifyFilters.LastAccess
								 | NotifyFilters.LastWrite
								 | NotifyFilters.Security
								 | NotifyFilters.Size;
			Watcher.IncludeSubdirectories = true;
			Watcher.EnableRaisingEvents = true;
			Watcher.Filter = "*.obj";
			Watcher.Created += FileChangedEvent;
			Watcher.Deleted += FileChangedEvent;
			Watcher.Renamed += FileChangedEvent;
		}

		/// <summary>
		/// Clears the saves panel and adds one load button per .toyl file found in the folder for
		/// the current map.
		/// </summary>
		private void FindSavedMaps()
		{
			if (!ToyWindowSaves.Instance || !WindowSaves) return;

			var scene = TABSSceneManager.CurrentLoadedMap;
			if (!scene) return;

			var panel = WindowSaves.GetComponentInChildren<VerticalLayoutGroup>(true).transform;

			foreach (Transform child in panel)
			{
				Destroy(child.gameObject);
			}

			var mapName = scene.MapName;
			// Strips characters not allowed in file names, e.g. "A:B" becomes "AB", matching the
			// folder name SaveLayout builds.
			Path.GetInvalidFileNameChars().Do(c => mapName = mapName.Replace(char.ToString(c), ""));
			var directory = Path.Combine(Main.SavesDirPath, mapName);

			// A map that has never been saved has no folder, leaving the panel empty.
			if (!System.IO.Directory.Exists(directory)) return;

			foreach (var file in System.IO.Directory.GetFiles(directory, "*.toyl"))
			{
				CreateLoadButton(file);
			}
		}

		private void CreateLoadButton(string path)
		{
			var panel = WindowSaves.GetComponentInChildren<VerticalLayoutGroup>(true).transform;
			var newButton = Instantiate(Main.ButtonObject, panel);
			newButton.GetComponentInChildren<TextMeshProUGUI>(true).text = Path.GetFileNameWithoutExtension(path);
			newButton.GetComponent<Button>().onClick.AddListener(() => LoadButtonClick(path));
		}

		/// <summary>
		/// Replaces all current toys with those stored in the layout file, then rebuilds navigation
		/// after a short delay.
		/// </summary>
		public void LoadButtonClick(string path)
		{
			if (loadingMap) return;
			// A disabled bake button means a graph update is still running; loading is refused
			// until it finishes.
			if (ToyWindow.Instance && !ToyWindow.Instance.BakePathfindingButton.interactable) return;

			loadingMap = true;

			TGizmo?.ClearTargets(false);

			foreach (var toy in ToyBuilding.Buildings)
			{
				Destroy(toy.gameObject);
			}

			string json = "";
			ToyLayout layout;
			try
			{
				json = File.ReadAllText(path);
				layout = JsonConvert.DeserializeObject<ToyLayout>(json);
				// A file that parses but has no toys array counts as a failed load.
				if (layout.toys == null) throw new InvalidDataException("No toys in " + path);
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				ToyWindowSaves.Instance.Log("Error when loading!", Color.red);
				loadingMap = false;
				return;
			}

			// The first model that fails to load ends the loop and clears loadingMap.
			foreach (var serialToy in layout.toys)
			{
				Transform transform;
				try
				{
					// Saved paths are relative to the models folder.
					transform = new OBJLoader().Load(Path.Combine(Main.ModelsDirPath, serialToy.objFilePath)).transform;
				}
				catch (Exception e)
				{
					Debug.LogError(e);
					ToyWindowSaves.Instance.Log("Error when loading!", Color.red);
					loadingMap = false;
					return;
				}

				transform.position = serialToy.position;
				transform.rotation = serialToy.rotation;
				transform.localScale = serialToy.scale;

				var toy = transform.gameObject.AddComponent<ToyBuilding>();
				toy.path = serialToy.objFilePath;
				toy.IsMapLayer = serialToy.isMapLayer;
				toy.CollidersEnabled = serialToy.enableColliders;
				toy.PhysicsEnabled = serialToy.enablePhysics;
			}

			// The delay lets the deferred Destroy calls above complete before DoBuildNav gathers
			// toy bounds; loadingMap stays set until then.
			Invoke(nameof(WaitBeforeBake), 0.1f);
		}

		private void WaitBeforeBake()
		{
			DoBuildNav();
			ToyWindowSaves.Instance.Log("Successfully loaded save!", Color.green);
			loadingMap = false;
		}

		/// <summary>
		/// Writes every current toy to saves/&lt;map&gt;/&lt;saveName&gt;.toyl as indented JSON,
		/// keeping the save button disabled while writing.
		/// </summary>
		public void SaveLayout(string saveName)
		{
			ToyWindowSaves.Instance.SaveButton.interactable = false;

			var mapName = TABSSceneManager.CurrentLoadedMap.MapName;
			Path.GetInvalidFileNameChars().Do(c => mapName = mapName.Replace(char.ToString(c), ""));
			var savePath = Path.Combine(Main.SavesDirPath, mapName, saveName + ".toyl");

			// Stores world position and rotation but local scale, which LoadButtonClick assigns
			// back the same way.
			var json = JsonConvert.SerializeObject(
				new ToyLayout
				{
					toys = ToyBuilding.Buildings.Select(b => new SerializedToyBuilding
					{
						objFilePath = b.path,
						enableColliders = b.CollidersEnabled,
						isMapLayer = b.IsMapLayer,
						enablePhysics = b.PhysicsEnabled,
						position = b.transform.position,
						rotation = b.transform.rotation,
						scale = b.transform.localScale
					}).ToArray()
				}, Formatting.Indented);

			Debug.Log("Buildings Count: " + ToyBuilding.Buildings.Count);
			Debug.Log("Path: " + savePath);

			// Creates the map folder on first save and does nothing if it already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(savePath));

			// Checked before writing so the message can tell an overwrite from a new file.
			var overwritten = File.Exists(savePath);

			try
			{
				File.WriteAllText(savePath, json);
			}
			catch (Exception e)
			{
				Debug.LogError(e);
				ToyWindowSaves.Instance.Log("Error when saving!", Color.red);
				ToyWindowSaves.Instance.SaveButton.interactable = true;
				return;
			}

			ToyWindowSaves.Instance.NameField.text = "";
			if (overwritten)
			{
				ToyWindowSaves.Instance.Log("Save file was overwritten successfully!", Color.cyan);
				ToyWindowSaves.Instance.SaveButton.interactable = true;
			}
			else
			{
				ToyWindowSaves.Instance.Log("Save file was created successfully!", Color.green);
				ToyWindowSaves.Instance.SaveButton.interactable = true;
				// Only a new file needs a new load button; an overwritten one is already listed.
				FindSavedMaps();
			}
		}

		private void FileChangedEvent(object sender, FileSystemEventArgs e) => rebuildButtons = true;

		/// <summary>
		/// Compares the cached model list with the files now on disk, removes buttons for deleted
		/// files and adds buttons for new ones.
		/// </summary>
		private void RebuildButtons()
		{
			if (rebuildingButtons) return;
			rebuildingButtons = true;

			var currentFiles = Main.ObjFiles;
			var realFiles = Main.FindAllFiles();
			var newFiles = realFiles.Except(currentFiles).ToArray();
			var removedFiles = currentFiles.Except(realFiles).ToArray();
			var panel = Window.GetComponentInChildren<VerticalLayoutGroup>(true).transform;

			// Buttons are matched by their label text, which CreateObjButton set from LastFolder
			// of the path.
			var removedNames = removedFiles.Select(f => Main.LastFolder(f)).ToArray();

			// Destroy takes effect at frame end, so child indices stay valid during this loop.
			for (int i = 0; i < panel.childCount; i++)
			{
				var obj = panel.GetChild(i).gameObject;
				if (removedNames.Contains(obj.GetComponentInChildren<TextMeshProUGUI>(true).text))
				{
					Destroy(obj);
				}
			}

			foreach (var file in newFiles)
			{
				CreateObjButton(file);
			}

			Main.ObjFiles = realFiles;
			rebuildingButtons = false;
		}

		/// <summary>
		/// Updates the navmesh over the region covered by map-layer toys now and at the previous
		/// call, creating the graph first if none is active.
		/// </summary>
		public void DoBuildNav()
		{
			if (!ToyWindow.Instance) return;
			if (!AstarPath.active)
			{
				CreateNavmesh();
			}

			// Toys whose bounds come back as default (empty) are left out.
			var bounds = ToyBuilding.Buildings
					.Where(toy => toy.IsMapLayer)
					.Select(toy => toy.GetBounds())
					.Where(b => !b.Equals(default(Bounds)))
					.ToArray();

			if (bounds.Length != 0)
			{
				var totalBounds = bounds[0];
				for (int i = 1; i < bounds.Length; i++)
				{
					totalBounds.Encapsulate(bounds[i]);
				}

				var toysBounds = totalBounds;

				// Joining the previous bounds also rebuilds areas that toys have left; a toy moved
				// from x=0 to x=50 gets both spots updated.
				if (!lastBounds.Equals(default(Bounds)))
				{
					totalBounds.Encapsulate(lastBounds);
				}

				// Only the current toys' bounds are kept for the next call.
				lastBounds = toysBounds;

				ValidateAndUpdate(totalBounds);
			}
			else if (!lastBounds.Equals(default(Bounds)))
			{
				var oldBounds = lastBounds;
				lastBounds = default;
				ValidateAndUpdate(oldBounds);
			}
		}

		/// <summary>
		/// The bake button stays disabled until WaitBeforeRebuildNodes turns it back on, which also
		/// blocks LoadButtonClick meanwhile.
		/// </summary>
		private void ValidateAndUpdate(Bounds bounds)
		{
			ToyWindow.Instance.BakePathfindingButton.interactable = false;

			RedoMapBounds();
			AstarPath.active.UpdateGraphs(bounds);
			StartCoroutine(WaitBeforeRebuildNodes(1.5f));
		}

		/// <summary>
		/// Fits every recast graph's forced bounds to all colliders in the scene.
		/// </summary>
		private void RedoMapBounds()
		{
			// Starting from a zero-size box at the origin means the result always contains the
			// origin.
			var totalBounds = new Bounds(Vector3.zero, Vector3.zero);
			var colliders = FindObjectsOfType<Collider>();

			foreach (var collider in colliders)
			{
				totalBounds.Encapsulate(collider.bounds);
			}

			foreach (var graph in AstarPath.active.graphs)
			{
				if (graph is RecastGraph recastGraph)
				{
					// Same layer mask that CreateNavmesh and the ButtonClick raycast use.
					recastGraph.mask = 512;
					recastGraph.forcedBoundsCenter = totalBounds.center;
					recastGraph.forcedBoundsSize = totalBounds.size;
				}
			}
		}

		/// <summary>
		/// Waits a fixed time before drawing nodes and re-enabling the bake button.
		/// </summary>
		private IEnumerator WaitBeforeRebuildNodes(float time)
		{
			yield return new WaitForSeconds(time);
			if (ToyWindow.nodesVisible) BuildNodes();
			if (ToyWindow.Instance) ToyWindow.Instance.BakePathfindingButton.interactable = true;
		}

		/// <summary>
		/// Waits for the battle UI, then clones the button that holds OpenCloseActionGlyph to
		/// create the toolbox button.
		/// </summary>
		IEnumerator AddToolboxButton()
		{
			yield return new WaitUntil(() => FindObjectOfType<Landfall.TABS.BattleUIManager>());
			var battleUI = FindObjectOfType<Landfall.TABS.BattleUIManager>();

			var original = battleUI.transform.FindChildRecursive("OpenCloseActionGlyph").parent;
			// Checked after the wait, so a button that still exists is not duplicated.
			if (toolboxButton) yield break;
			toolboxButton = Instantiate(original, original.parent).gameObject;
			// The offset scales with screen height: 125 px at 2160 high, 62.5 px at 1080.
			toolboxButton.transform.position -= Vector3.up * (125f * Screen.height / 2160f);
			foreach (var img in toolboxButton.GetComponentsInChildren<Image>())
			{
				img.sprite = Main.ToolBoxSprite;
			}

			var button = toolboxButton.GetComponentInChildren<Button>();
			button.onClick.AddListener(() =>
			{
				windowEnabled = !windowEnabled;
			});
		}

		private void Update()
		{
			DetermineWindowVisibility();
			if (rebuildButtons)
			{
				rebuildButtons = false;
				RebuildButtons();
			}
		}

		public static void KillNodes()
		{
			// Destroys every marker sphere and empties the list.
			nodes.ForEach(n => Destroy(n));
			nodes.Clear();
		}

		/// <summary>
		/// Draws one sphere per node of every active graph, green when walkable and red when not,
		/// replacing any earlier set.
		/// </summary>
		public static void BuildNodes()
		{
			if (!AstarPath.active) return;
			if (nodes.Count != 0) KillNodes();

			foreach (var graph in AstarPath.active.graphs)
			{
				graph.GetNodes(n =>
				{
					var newPrimitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
					newPrimitive.transform.position = (Vector3)n.position;
					newPrimitive.transform.localScale *= 0.5f;
					// The collider is disabled so markers do not block raycasts or get rasterized
					// into the graph.
					newPrimitive.GetComponent<Collider>().enabled = false;
					var r = newPrimitive.GetComponent<Renderer>();
					r.material.shader = nodeShader;
					r.lightProbeUsage = LightProbeUsage.Off;
					r.reflectionProbeUsage = ReflectionProbeUsage.Off;
					r.rayTracingMode = RayTracingMode.Off;
					r.shadowCastingMode = ShadowCastingMode.Off;
					r.material.color = n.Walkable ? Color.green : Color.red;
					nodes.Add(newPrimitive);
				});
			}
		}

		/// <summary>
		/// Windows are shown only when enabled, in the build state, with no menu open and not in
		/// free look; any other case hides them.
		/// </summary>
		private void DetermineWindowVisibility()
		{
			var gameModeService = ServiceLocator.GetService<GameModeService>();
			if (windowEnabled && gameModeService && gameModeService.CurrentGameMode != null && gameModeService.CurrentGameMode.GameStateManager != null)
			{
				if (gameModeService.CurrentGameMode.GameStateManager.GameState == GameState.Build && !gameModeService.CurrentGameMode.IsMenuOpen() && !gameModeService.CurrentGameMode.IsInFreeLook)
				{
					ShowWindow();
					return;
				}
			}
			HideWindow();
		}

		private void CreateWindow()
		{
			// The canvas is found by name once and then reused.
			if (targetCanvas == null) targetCanvas = GameObject.Find("PopupPanelCanvas").transform;
			if (!Window)
			{
				Window = Instantiate(Main.WindowObject, targetCanvas);
				Window.SetActive(false);

				// Starts with a button for each model in Main's cached list; RebuildButtons keeps
				// it in step later.
				foreach (var path in Main.ObjFiles)
				{
					CreateObjButton(path);
				}
			}
			if (!WindowSaves)
			{
				WindowSaves = Instantiate(Main.WindowSavesObject, targetCanvas);
				WindowSaves.SetActive(false);
			}
		}

		private void CreateObjButton(string path)
		{
			var panel = Window.GetComponentInChildren<VerticalLayoutGroup>(true).transform;
			var newButton = Instantiate(Main.ButtonObject, panel);
			newButton.GetComponentInChildren<TextMeshProUGUI>(true).text = Main.LastFolder(path);
			newButton.GetComponent<Button>().onClick.AddListener(() => ButtonClick(path));
		}

		private void ShowWindow()
		{
			// Recreates windows that no longer exist.
			if (!Window || !WindowSaves) CreateWindow();

			if (!Window.activeSelf)
			{
				// Restores the selection that HideWindow cleared.
				if (lastSelected)
				{
					TGizmo?.AddTarget(lastSelected, true);
				}

				Window.SetActive(true);
			}
			if (!WindowSaves.activeSelf)
			{
				WindowSaves.SetActive(true);
			}
		}

		private void HideWindow()
		{
			if (Window && Window.activeSelf)
			{
				// Remembered before the gizmo is cleared so ShowWindow can restore it.
				lastSelected = Selected;
				if (Selected)
				{
					TGizmo?.ClearTargets(false);
				}
				Window.SetActive(false);
			}
			if (WindowSaves && WindowSaves.activeSelf)
			{
				WindowSaves.SetActive(false);
			}
		}

		/// <summary>
		/// Spawns the model at the point the camera faces, replacing the currently selected object,
		/// and selects the new one.
		/// </summary>
		public void ButtonClick(string path)
		{
			if (Selected)
			{
				Destroy(Selected.gameObject);
				TGizmo.ClearTargets(true);
			}

			var camRoot = MainCam.instance.m_cameraRootTransform;

			// Falls back to one unit in front of the camera when the raycast hits nothing.
			var position = camRoot.position + camRoot.forward;

			if (Physics.Raycast(camRoot.position, camRoot.forward, out var hit, Mathf.Infinity, 512))
			{
				position = hit.point;
			}

			var obj = new OBJLoader().Load(path).transform;
			obj.position = position;
			obj.transform.localScale = Vector3.one;
			var toy = obj.gameObject.AddComponent<ToyBuilding>();
			var window = ToyWindow.Instance;

			var dirName = new DirectoryInfo(Main.ModelsDirPath).Name;

			// Keeps the part after the models folder name, e.g. ".../Models/Trees/a.obj" with
			// folder "Models" gives "Trees/a.obj".
			toy.path = path.Substring(path.IndexOf(dirName) + dirName.Length + 1);
			toy.IsMapLayer = window.AffectPathfindingToggle.isOn;
			toy.CollidersEnabled = window.CollidersToggle.isOn;
			toy.PhysicsEnabled = window.EnablePhysics.isOn;

			TGizmo.AddTarget(obj, true);
		}

		/// <summary>
		/// Builds a single-tile recast graph that rasterizes colliders only, fits its bounds to the
		/// scene colliders, then scans it.
		/// </summary>
		private void CreateNavmesh()
		{
			GameObject astarObject = new GameObject("Astar");
			AstarPath astar = astarObject.AddComponent<AstarPath>();
			astarObject.AddComponent<Seeker>();
			astarObject.AddComponent<FunnelModifier>();
			var graph = (RecastGraph)astar.data.AddGraph(typeof(RecastGraph));
			graph.characterRadius = 1f;
			graph.mask = 512;
			graph.cellSize = 0.15f;
			graph.editorTileSize = 256;
			graph.maxEdgeLength = 20f;
			graph.maxSlope = 85f;
			graph.minRegionSize = 100f;
			graph.rasterizeColliders = true;
			graph.rasterizeMeshes = false;
			graph.rasterizeTerrain = false;
			graph.walkableClimb = 1f;
			graph.walkableHeight = 1.75f;
			graph.tileXCount = 1;
			graph.tileZCount = 1;
			graph.name = "Humanoid";
			RedoMapBounds();
			AstarPath.active.Scan(null);
		}
	}
}
