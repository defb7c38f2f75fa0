// The start: does Unity's part for FileManager on the engine stand-in. It builds the scene, runs
// the frames until Exit, prints the screen whenever it changes and takes typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds a tree of GameObjects in place of a Unity scene and renders it as indented text; Screen,
/// Click and Type all walk it through Shown, so a control can be clicked or typed into only while
/// it would be printed.
/// </summary>
public static class Scene
{
    /// <summary>
    /// The top of that tree; FileManager sits on its own GameObject outside it, as do the two
    /// prefabs, so none of them is ever printed or clickable.
    /// </summary>
    private static GameObject root;

    /// <summary>Builds the panels, buttons and prefabs that the scene holds and sets FileManager's fields.</summary>
    public static FileManager Build()
    {
        // Begin must run before AddComponent<FileManager>, since the MonoBehaviour constructor
        // adds itself to FrameLoop.behaviours, which is null until Begin sets it to a new list;
        // Begin also makes this thread the one that Post and the frames run work on.
        FrameLoop.Begin();
        root = new GameObject("Screen");
        FileManager fm = new GameObject("FileManager").AddComponent<FileManager>();
        fm.ButtonSubmitDefault = new Color(0.2f, 0.6f, 0.2f);
        fm.ButtonSubmitHighlight = new Color(0.3f, 0.7f, 0.3f);
        fm.ButtonSubmitSelected = new Color(0.1f, 0.5f, 0.1f);
        fm.ButtonSubmitText = new Color(1, 1, 1);
        fm.ButtonExitDefault = new Color(0.6f, 0.2f, 0.2f);
        fm.ButtonExitHighlight = new Color(0.7f, 0.3f, 0.3f);
        fm.ButtonExitSelected = new Color(0.5f, 0.1f, 0.1f);
        fm.ButtonExitText = new Color(0.8f, 0.8f, 0.8f);

        fm.Background = Add(root, "Background").AddComponent<RawImage>();

        fm.MainMenu = Add(root, "MainMenu");
        AddButton(fm.MainMenu, "Add Item", fm.LoadAddItem);
        AddButton(fm.MainMenu, "Update Item", fm.LoadUpdateMenu);
        AddButton(fm.MainMenu, "Backgrounds", fm.LoadBackgroundPicker);
        AddButton(fm.MainMenu, "Exit", fm.ExitTool);

        fm.AddMenu = Add(root, "AddMenu");
        fm.addFileName = AddField(fm.AddMenu, "Name");
        fm.addPathText = Add(fm.AddMenu, "Path").AddComponent<Text>();
        fm.addImage = Add(fm.AddMenu, "Image").AddComponent<RawImage>();
        AddButton(fm.AddMenu, "Browse", () => fm.ShowExplorer(false));
        fm.openBrowser = AddToggle(fm, fm.AddMenu, "Open in browser", () => fm.UpdateButton("browser"));
        fm.copyToClipboard = AddToggle(fm, fm.AddMenu, "Copy id", () => fm.UpdateButton("copy"));
        AddButton(fm.AddMenu, "Submit", fm.SubmitItem);
        AddButton(fm.AddMenu, "Back", fm.LoadMainMenu);

        fm.UpdateMenu = Add(root, "UpdateMenu");
        fm.WorkshopContent = Add(fm.UpdateMenu, "Items").transform;
        AddButton(fm.UpdateMenu, "Back", fm.LoadMainMenu);
        // With no parent this prefab stays off the screen; its Title Text is its first Text, so a
        // button made from it is printed and clicked by its title, as the tests'
        // Scene.Click("Second") does.
        fm.WorkshopItem = new GameObject("Item");
        fm.WorkshopItem.AddComponent<Button>();
        Add(fm.WorkshopItem, "Title").AddComponent<Text>();
        Add(fm.WorkshopItem, "Preview").AddComponent<RawImage>();

        fm.UpdateItemMenu = Add(root, "UpdateItemMenu");
        fm.updateFileName = AddField(fm.UpdateItemMenu, "Name");
        fm.updateFilePath = Add(fm.UpdateItemMenu, "Path").AddComponent<Text>();
        fm.updateRawImage = Add(fm.UpdateItemMenu, "Image").AddComponent<RawImage>();
        AddButton(fm.UpdateItemMenu, "Browse", () => fm.ShowExplorer(true));
        fm.updateNameButton = AddToggle(fm, fm.UpdateItemMenu, "Update name", () => fm.UpdateButton("name"));
        fm.updateImageButton = AddToggle(fm, fm.UpdateItemMenu, "Update image", () => fm.UpdateButton("image"));
        AddButton(fm.UpdateItemMenu, "Update", fm.UpdateItem);
        AddButton(fm.UpdateItemMenu, "Back", fm.LoadUpdateMenu);

        fm.BackgroundMenu = Add(root, "BackgroundMenu");
        fm.BackgroundContent = Add(fm.BackgroundMenu, "Pictures").transform;
        AddButton(fm.BackgroundMenu, "Back", fm.LoadMainMenu);
        // This prefab has no Text, so Label falls back to the object name: each such button is
        // printed as [Background] and is clicked as "Background" with a 1-based number.
        fm.BackgroundPrefab = new GameObject("Background");
        fm.BackgroundPrefab.AddComponent<Button>();
        fm.BackgroundPrefab.AddComponent<RawImage>();

        fm.errorPanel = Add(root, "Notification");
        CanvasGroup notification = fm.errorPanel.AddComponent<CanvasGroup>();
        // Alpha 0 makes Shown skip the panel, with its title and message, until its alpha is
        // raised above 0.
        notification.alpha = 0;
        notification.blocksRaycasts = false;
        fm.titleMessage = Add(fm.errorPanel, "Title").AddComponent<Text>();
        fm.notificationMessage = Add(fm.errorPanel, "Message").AddComponent<Text>();

        fm.processingPanel = Add(root, "Processing").AddComponent<CanvasGroup>();
        fm.processingPanel.alpha = 0;
        fm.processingPanel.blocksRaycasts = false;
        return fm;
    }

    private static GameObject Add(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    private static Button AddButton(GameObject parent, string label, UnityAction click)
    {
        GameObject child = Add(parent, label);
        // This Label child holds the button's first Text, which Label and Click then use as the
        // button's label.
        Add(child, "Label").AddComponent<Text>().text = label;
        Button button = child.AddComponent<Button>();
        button.onClick.AddListener(click);
        return button;
    }

    /// <summary>The option toggles start on, so they show the submit colours.</summary>
    private static Button AddToggle(FileManager fm, GameObject parent, string label, UnityAction click)
    {
        Button button = AddButton(parent, label, click);
        button.colors = new ColorBlock { normalColor = fm.ButtonSubmitDefault, highlightedColor = fm.ButtonSubmitHighlight, pressedColor = fm.ButtonSubmitSelected, selectedColor = fm.ButtonSubmitDefault };
        button.GetComponentInChildren<Text>().color = fm.ButtonSubmitText;
        return button;
    }

    private static InputField AddField(GameObject parent, string name)
    {
        GameObject child = Add(parent, name);
        InputField field = child.AddComponent<InputField>();
        field.textComponent = Add(child, "Text").AddComponent<Text>();
        return field;
    }

    /// <summary>What the screen shows, a thing a line, each below the panel that holds it.</summary>
    private static IEnumerable<KeyValuePair<GameObject, int>> Shown(GameObject parent, int depth)
    {
        // Iterates a copy of each child list, so the tree can change while this lazy walk is
        // suspended without breaking a List enumerator.
        foreach (Transform child in parent.transform.children.ToList())
        {
            GameObject item = child.gameObject;
            CanvasGroup group = item.GetComponent<CanvasGroup>();
            // && binds tighter than ||, so an object is skipped with its whole subtree when it is
            // inactive, or when it has a CanvasGroup whose alpha is 0 or less; a CanvasGroup at
            // alpha 1 does not hide it.
            if (!item.activeSelf || group != null && group.alpha <= 0)
            {
                continue;
            }
            yield return new KeyValuePair<GameObject, int>(item, depth);
            // Buttons and fields are leaves: their Label or Text children go into Describe's one
            // line, so "Add Item" prints once as [Add Item] and not again as a Label line.
            if (item.GetComponent<Button>() == null && item.GetComponent<InputField>() == null)
            {
                foreach (var inner in Shown(item, depth + 1))
                {
                    yield return inner;
                }
            }
        }
    }

    /// <summary>
    /// The first Text anywhere below the button, else the object's own name.
    /// </summary>
    private static string Label(Button button) => button.GetComponentInChildren<Text>()?.text ?? button.gameObject.name;

    /// <summary>
    /// Only the texture's byte count is printed; a RawImage with no texture, or with one that is
    /// not a Texture2D, prints as no image.
    /// </summary>
    private static string Picture(RawImage image) => image.texture is Texture2D texture ? $"image of {texture.data.Length} bytes" : "no image";

    private static string Describe(GameObject item)
    {
        Button button = item.GetComponent<Button>();
        InputField field = item.GetComponent<InputField>();
        Text text = item.GetComponent<Text>();
        RawImage image = item.GetComponent<RawImage>();
        // The checks run in this order, so an object with a Button is always printed as a button
        // even when it also has a Text or a RawImage.
        if (button != null)
        {
            // The picture is looked up in the subtree because the item prefab keeps it on its
            // Preview child, while the background prefab has it on the button itself.
            image = item.GetComponentInChildren<RawImage>();
            // A default ColorBlock has alpha 0, so plain buttons print only their label, while the
            // toggles coloured in AddToggle also print their normal colour, e.g. [Open in browser]
            // RGBA(0.2, 0.6, 0.2, 1).
            return $"[{Label(button)}]" + (button.colors.normalColor.a > 0 ? " " + button.colors.normalColor : "") + (image != null ? ", " + Picture(image) : "");
        }
        if (field != null)
        {
            return $"{item.name}: [{field.text}]";
        }
        if (text != null)
        {
            // Likewise a Text's colour shows only once its alpha is above 0, and a new Text starts
            // with alpha 0.
            return $"{item.name}: {text.text}" + (text.color.a > 0 ? " " + text.color : "");
        }
        return item.name + (image != null ? ": " + Picture(image) : "");
    }

    /// <summary>
    /// Each level of depth indents the line by two more spaces.
    /// </summary>
    public static string Screen()
    {
        StringBuilder screen = new StringBuilder();
        foreach (var shown in Shown(root, 0))
        {
            screen.AppendLine(new string(' ', shown.Value * 2) + Describe(shown.Key));
        }
        return screen.ToString();
    }

    /// <summary>Clicks the Nth shown button with that label or name.</summary>
    public static void Click(string label, int number = 1)
    {
        // number is 1-based; with fewer matches, or with a number of 0 or less, ElementAt throws
        // ArgumentOutOfRangeException, which Command catches. Matching by object name as well lets
        // the unlabelled background buttons be clicked.
        Shown(root, 0).Select(shown => shown.Key.GetComponent<Button>()).Where(found => found != null && (Label(found) == label || found.gameObject.name == label)).ElementAt(number - 1).onClick.Invoke();
    }

    public static void Type(string name, string text)
    {
        // Both the Add and the Update menus have a field named Name, so which one is set depends
        // on which of those menus is shown.
        Shown(root, 0).Select(shown => shown.Key.GetComponent<InputField>()).Where(found => found != null && found.gameObject.name == name).ElementAt(0).text = text;
    }

    public static void Command(string line)
    {
        // The label is matched lazily, so a trailing number becomes N: "click Background 2" gives
        // label Background and number 2, while "click Add Item" gives label Add Item and 1. The
        // type pattern takes the first word as the field and the rest, possibly empty, as the
        // text, so "type Name" clears the field.
        Match click = Regex.Match(line, @"^click (.+?)(?: (\d+))?$");
        Match type = Regex.Match(line, @"^type (\S+) ?(.*)$");
        try
        {
            if (click.Success)
            {
                Click(click.Groups[1].Value, click.Groups[2].Success ? int.Parse(click.Groups[2].Value) : 1);
            }
            else if (type.Success)
            {
                Type(type.Groups[1].Value, type.Groups[2].Value);
            }
            else
            {
                Console.WriteLine("Commands: click LABEL [N], type FIELD TEXT");
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            Console.WriteLine("That is not shown.");
        }
    }
}

public static class Program
{
    /// <summary>
    /// Windows Forms' clipboard and OpenFileDialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        FileManager fileManager = Scene.Build();
        fileManager.Awake();
        fileManager.StartCoroutine(PrintScreen());
        // Console.ReadLine blocks, so input is read on a background thread and each line is posted
        // to the main thread, which keeps every change to the scene inside a frame; as a
        // background thread it does not keep the process alive once Run returns, and at end of
        // input it stops reading while the frames go on.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                FrameLoop.Post(() => Scene.Command(command));
            }
        }) { IsBackground = true }.Start();
        // Returns after Application.Quit, once OnDisable has been sent to each behaviour.
        FrameLoop.Run();
        return 0;
    }

    private static IEnumerator PrintScreen()
    {
        // Starting from null makes the first screen always print.
        string shown = null;
        while (true)
        {
            string screen = Scene.Screen();
            if (screen != shown)
            {
                Console.WriteLine(screen);
                shown = screen;
            }
            // Yielding null resumes this in the next frame, so the screen is compared once a frame
            // and printed only when it has changed.
            yield return null;
        }
    }
}
