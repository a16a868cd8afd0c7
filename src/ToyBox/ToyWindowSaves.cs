/*
 * Drives the save-layout window. Awake publishes the static Instance and wires its listeners. The
 * save button checks the typed name and passes it to ToyWindowHandler.Instance.SaveLayout. Each
 * search edit shows or hides the buttons under ButtonListParent by their label text. Focusing
 * either input field turns UIScreenInputBlocker on, and leaving it turns it off. LogText shows
 * status messages and resets whenever the window is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.IO;
namespace ToyBox
{

    public class ToyWindowSaves : MonoBehaviour
    {
        public TMP_InputField SearchField;
        public Transform ButtonListParent;

        public TMP_InputField NameField;

        public Button SaveButton;

        public TextMeshProUGUI LogText;

        public static ToyWindowSaves Instance;
        void Awake()
        {
            // This is set in Awake, so a script that reads Instance before this runs gets null,
            // and a later Awake replaces it.
            Instance = this;

            SaveButton.onClick.AddListener(() => SaveButtonClick());
            SearchField.onValueChanged.AddListener(value => SearchBarChanged(value));

            SearchField.onFocusSelectAll = true;
            // Each select or deselect pair must stay matched, or input blocking could stay on
            // after the field loses focus.
            SearchField.onSelect.AddListener(value => UIScreenInputBlocker.DoBlockInput(true));
            SearchField.onDeselect.AddListener(value => UIScreenInputBlocker.DoBlockInput(false));
            NameField.onSelect.AddListener(value => UIScreenInputBlocker.DoBlockInput(true));
            NameField.onDeselect.AddListener(value => UIScreenInputBlocker.DoBlockInput(false));
        }
        void SaveButtonClick()
        {
            // This rejects null, empty or whitespace-only names and any name with an invalid
            // file-name character; for example "a/b" fails and "castle" passes.
            if (string.IsNullOrWhiteSpace(NameField.text) || NameField.text.IndexOfAny(Path.GetInvalidFileNameChars()) != -1)
            {
                Log("File name invalid! Please refrain from using special characters.", Color.yellow);
            }
            else
            {
                // Clearing before the save keeps any message logged during SaveLayout visible.
                ClearLog();
                ToyWindowHandler.Instance.SaveLayout(NameField.text);

            }
        }

        void SearchBarChanged(string value)
        {
            for (int i = 0; i < ButtonListParent.childCount; i++)
            {
                GameObject button = ButtonListParent.GetChild(i).gameObject;
                string buttonText = button.GetComponentInChildren<TextMeshProUGUI>(true).text;
                // An empty search matches everything because IndexOf("") returns 0, so every
                // button shows again. Inactive labels are still read because includeInactive is
                // true.
                button.SetActive((buttonText.IndexOf(SearchField.text, StringComparison.OrdinalIgnoreCase) >= 0));
            }
        }

        public void Log(string text, Color color)
        {
            LogText.text = text;
            LogText.color = color;
        }
        public void ClearLog()
        {
            Log("...", Color.white);
        }
        void OnDisable()
        {
            ClearLog();
        }
    }
}
