using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ToyBox
{
	public sealed class ToyWindow : MonoBehaviour
	{
        public static bool nodesVisible;
        public static RuntimeGizmos.TransformType currentType;
		public static RuntimeGizmos.TransformSpace currentSpace;
		public static RuntimeGizmos.TransformPivot currentPoint;
		
		public Transform ButtonListParent;
		public Button UndoButton;
		public Button RedoButton;
		public Button DuplicateButton;
		public Button DestroyButton;
		public TMP_Dropdown TypeDropdown;
		public TMP_Dropdown SpaceDropdown;
		public TMP_Dropdown PointDropdown;
		public TMP_InputField SearchField;
		public TMP_InputField PosXField;
		public TMP_InputField PosYField;
		public TMP_InputField PosZField;
		public TMP_InputField RotXField;
		public TMP_InputField RotYField;
		public TMP_InputField RotZField;
		public TMP_InputField ScaleXField;
		public TMP_InputField ScaleYField;
		public TMP_InputField ScaleZField;
		public Toggle CollidersToggle;
		public Toggle AffectPathfindingToggle;
		public Toggle EnablePhysics;
		public Button NodesVisibilityButton;
		public Button BakePathfindingButton;


		public static ToyWindow Instance;
		private TMP_InputField[] allInputFields;
		private Dictionary<TMP_InputField, Action<Transform, float>> InputToTransform;
		private Dictionary<TMP_InputField, Func<Transform, float>> TransformIntoInput;

		// Make sure to wire the canvas buttons and fields to the buttons and fields in this script
		private void Awake()
		{
			ToyWindow.Instance = this;
			ButtonListParent = GetComponentInChildren<VerticalLayoutGroup>(true).transform;
			// This is to set the Transform.Position to the respective X, Y or Z depending on which field is being changed
			this.InputToTransform = new Dictionary<TMP_InputField, Action<Transform, float>>
			{
				{
					this.PosXField,
					delegate(Transform t, float value)
					{
						t.position = new Vector3(value, t.position.y, t.position.z);
					}
				},
				{
					this.PosYField,
					delegate(Transform t, float value)
					{
						t.position = new Vector3(t.position.x, value, t.position.z);
					}
				},
				{
					this.PosZField,
					delegate(Transform t, float value)
					{
						t.position = new Vector3(t.position.x, t.position.y, value);
					}
				},
				{
					this.RotXField,
					delegate(Transform t, float value)
					{
						t.eulerAngles = new Vector3(value, t.eulerAngles.y, t.eulerAngles.z);
					}
				},
				{
					this.RotYField,
					delegate(Transform t, float value)
					{
						t.eulerAngles = new Vector3(t.eulerAngles.x, value, t.eulerAngles.z);
					}
				},
				{
					this.RotZField,
					delegate(Transform t, float value)
					{
						t.eulerAngles = new Vector3(t.eulerAngles.x, t.eulerAngles.y, value);
					}
				},
				{
					this.ScaleXField,
					delegate(Transform t, float value)
					{
						t.localScale = new Vector3(value, t.localScale.y, t.localScale.z);
					}
				},
				{
					this.ScaleYField,
					delegate(Transform t, float value)
					{
						t.localScale = new Vector3(t.localScale.x, value, t.localScale.z);
					}
				},
				{
					this.ScaleZField,
					delegate(Transform t, float value)
					{
						t.localScale = new Vector3(t.localScale.x, t.localScale.y, value);
					}
				}
			};
			// This reads the respective X, Y or Z of the Transform for each field
			this.TransformIntoInput = new Dictionary<TMP_InputField, Func<Transform, float>>
			{
				{
					this.PosXField,
					delegate(Transform t)
					{
						return t.position.x;
					}
				},
				{
					this.PosYField,
					delegate(Transform t)
					{
						return t.position.y;
					}
				},
				{
					this.PosZField,
					delegate(Transform t)
					{
						return t.position.z;
					}
				},
				{
					this.RotXField,
					delegate(Transform t)
					{
						return t.eulerAngles.x;
					}
				},
				{
					this.RotYField,
					delegate(Transform t)
					{
						return t.eulerAngles.y;
					}
				},
				{
					this.RotZField,
					delegate(Transform t)
					{
						return t.eulerAngles.z;
					}
				},
				{
					this.ScaleXField,
					delegate(Transform t)
					{
						return t.localScale.x;
					}
				},
				{
					this.ScaleYField,
					delegate(Transform t)
					{
						return t.localScale.y;
					}
				},
				{
					this.ScaleZField,
					delegate(Transform t)
					{
						return t.localScale.z;
					}
				}
			};
			this.allInputFields = (from f in base.GetComponentsInChildren<TMP_InputField>()
			where f != this.SearchField
			select f).ToArray();
			foreach (TMP_InputField input in this.allInputFields)
			{
				input.onEndEdit.AddListener(delegate(string str)
				{
					this.ChangeTransform(input);
				});
			}
			this.SearchField.onValueChanged.AddListener(SearchBarChanged);
			this.SearchField.onFocusSelectAll = true;
			this.SearchField.onSelect.AddListener(delegate(string value)
			{
				UIScreenInputBlocker.DoBlockInput(true);
			});
			this.SearchField.onDeselect.AddListener(delegate(string value)
			{
				UIScreenInputBlocker.DoBlockInput(false);
			});
			// This basically calls the ToggleColliderGeneration function with the bool provided by the toggle whenever the toggle state is changed
			this.CollidersToggle.onValueChanged.AddListener(ToggleColliderGeneration);
			// This basically calls the ToggleNavmeshAffection function with the bool provided by the toggle whenever the toggle state is changed
			this.AffectPathfindingToggle.onValueChanged.AddListener(ToggleNavmeshAffection);
			this.EnablePhysics.onValueChanged.AddListener(ToggleEnablePhysics);
			this.NodesVisibilityButton.onClick.AddListener(ToggleNodesVisibility);
			this.BakePathfindingButton.onClick.AddListener(BakePathfinding);
			// These basically call their respective functions with the value of the dropdown (an int) whenever the dropdown value is changed
			this.SpaceDropdown.onValueChanged.AddListener(SpaceChange);
			this.PointDropdown.onValueChanged.AddListener(PointChange);
			this.TypeDropdown.onValueChanged.AddListener(TypeChange);
			this.UndoButton.onClick.AddListener(delegate()
			{
				CommandUndoRedo.UndoRedoManager.Undo();
			});
			this.RedoButton.onClick.AddListener(delegate()
			{
				CommandUndoRedo.UndoRedoManager.Redo();
			});
			this.DestroyButton.onClick.AddListener(DestroyButtonClick);
			this.DuplicateButton.onClick.AddListener(DuplicateButtonClick);
			// Starts with the physics toggle switched off
			this.EnablePhysics.isOn = false;
		}

		// Filters the list of objects to show whenever the search bar's text is changed.
		private void SearchBarChanged(string value)
		{
			for (int i = 0; i < this.ButtonListParent.childCount; i++)
			{
				GameObject go = this.ButtonListParent.GetChild(i).gameObject;
				string listItem = go.GetComponentInChildren<TextMeshProUGUI>(true).text;
				go.SetActive(listItem.IndexOf(this.SearchField.text, StringComparison.OrdinalIgnoreCase) >= 0);
			}
		}

		// Creates a copy of the selected object with the same settings, then moves the gizmo to the copy
		private void DuplicateButtonClick()
		{
			if (ToyWindowHandler.Selected)
			{
				GameObject target = ToyWindowHandler.Selected.gameObject;
				GameObject newGameObject = UnityEngine.Object.Instantiate<GameObject>(target, target.transform.position, target.transform.rotation);
				ToyBuilding currentScript = target.GetComponent<ToyBuilding>();
				ToyBuilding newScript = newGameObject.GetComponent<ToyBuilding>();
				newScript.path = currentScript.path;
				newScript._isMapLayer = currentScript.IsMapLayer;
				newScript._collidersEnabled = currentScript.CollidersEnabled;
				newScript._physicsEnabled = currentScript.PhysicsEnabled;
				ToyWindowHandler.TGizmo.ClearTargets(true);
				ToyWindowHandler.TGizmo.AddTarget(newGameObject.transform, true);
			}
		}

		private void DestroyButtonClick()
		{
			if (ToyWindowHandler.Selected)
			{
				GameObject target = ToyWindowHandler.Selected.gameObject;
				ToyWindowHandler.TGizmo.ClearTargets(false);
				UnityEngine.Object.Destroy(target);
			}
		}

		// this basically updates the value texts in the InputFields of the selected object. Make sure the textFields have numeric Content Type set to "Decimal Number"
		private void Update()
		{
			if (ToyWindowHandler.Selected)
			{
				ToyBuilding script = ToyWindowHandler.Selected.GetComponent<ToyBuilding>();
				foreach (TMP_InputField inputField in this.allInputFields)
				{
					string newText = this.TransformIntoInput[inputField].Invoke(ToyWindowHandler.Selected).ToString(System.Globalization.CultureInfo.InvariantCulture);
					if (inputField.text != newText && !inputField.isFocused)
					{
						inputField.text = newText;
					}
				}
				this.CollidersToggle.isOn = script.CollidersEnabled;
				this.AffectPathfindingToggle.isOn = script.IsMapLayer;
				this.EnablePhysics.isOn = script.PhysicsEnabled;
			}
			else
			{
				foreach (TMP_InputField inputField in this.allInputFields)
				{
					inputField.text = "0";
				}
			}
		}

		// When editing of an InputField ends, it parses the text (0 if it can't be parsed) and applies the value to the matching axis of the selected object's transform
		public void ChangeTransform(TMP_InputField field)
		{
			float value = 0f;
			try
			{
				value = float.Parse(field.text.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
			}
			catch{}
			field.text = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			if(ToyWindowHandler.Selected)
				this.InputToTransform[field].Invoke(ToyWindowHandler.Selected, value);
		}

		// Whenever you click on the collider's toggle, it changes CollidersEnabled in ToyBuilding
		public void ToggleColliderGeneration(bool enable)
		{
			ToyBuilding component;
			if (ToyWindowHandler.Selected && ToyWindowHandler.Selected.TryGetComponent<ToyBuilding>(out component))
			{
				if (!enable)
					component.PhysicsEnabled = false;
				component.CollidersEnabled = enable;
			}
		}

		// Whenever you toggle the pathfinding toggle, it changes IsMapLayer in ToyBuilding and turns physics off when enabled
		public void ToggleNavmeshAffection(bool enable)
		{
			ToyBuilding component;
			if (ToyWindowHandler.Selected && ToyWindowHandler.Selected.TryGetComponent<ToyBuilding>(out component))
			{
				if (enable)
					component.PhysicsEnabled = false;
				component.IsMapLayer = enable;
			}
		}

		// Whenever you toggle the physics toggle, it changes PhysicsEnabled in ToyBuilding; enabling it also enables colliders and turns off pathfinding
		private void ToggleEnablePhysics(bool enable)
		{
			ToyBuilding component;
			if (ToyWindowHandler.Selected && ToyWindowHandler.Selected.TryGetComponent<ToyBuilding>(out component))
			{
				if (enable)
				{
					component.IsMapLayer = false;
					component.CollidersEnabled = true;
				}
				component.PhysicsEnabled = enable;
			}
		}

		public void ToggleNodesVisibility()
		{
			nodesVisible = !nodesVisible;
			if (nodesVisible) ToyWindowHandler.BuildNodes();
			else ToyWindowHandler.KillNodes();
		}

		// Bakes the pathfinding
		public void BakePathfinding()
		{
			ToyWindowHandler.Instance.DoBuildNav();
		}

		// Translate, Rotate and Scale dropdown
		public void TypeChange(int value)
		{
			currentType = (RuntimeGizmos.TransformType)value;
			ToyWindowHandler.TGizmo.transformType = currentType;
		}

		public void SpaceChange(int value)
		{
			currentSpace = (RuntimeGizmos.TransformSpace)value;
			ToyWindowHandler.TGizmo.space = currentSpace;
		}

		public void PointChange(int value)
		{
			currentPoint = (RuntimeGizmos.TransformPivot)value;
			ToyWindowHandler.TGizmo.pivot = currentPoint;
		}
	}
}
