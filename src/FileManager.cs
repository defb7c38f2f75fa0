/*
 * Publishes a chosen image to the Steam Workshop as a new item, and changes the title or preview
 * of items the signed-in user has already published. Awake connects to Steam, then fills the item
 * list and a gallery of remote background images. ToggleMenus keeps one of five panels showing. A
 * new item goes through SubmitItem, SetupWorkshopFolder and SubmitFile; an update goes through
 * LoadItemInfo, UpdateItem and UpdateFile. Both flows share the path field and end in
 * ProgressClass, which hides the processing panel and shows a notification.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Steamworks;
using Steamworks.Ugc;
using AnotherFileBrowser;
using AnotherFileBrowser.Windows;
using UnityEngine.Events;
using System;
public class FileManager : MonoBehaviour
{
    /// <summary>
    /// Holds the image last picked in either menu; SubmitItem and UpdateItem overwrite it from
    /// their own menu's label before it is copied and sent as the preview file.
    /// </summary>
    private string path = string.Empty;
    /// <summary>
    /// Stays false when SteamClient.Init throws; SubmitItem and UpdateItem then refuse to run and
    /// show an error instead.
    /// </summary>
    private bool connected;

    [Header("Button Colors")]
    public Color ButtonSubmitDefault;
    public Color ButtonSubmitHighlight;
    public Color ButtonSubmitSelected;
    public Color ButtonSubmitText;

    public Color ButtonExitDefault;
    public Color ButtonExitHighlight;
    public Color ButtonExitSelected;
    public Color ButtonExitText;

    [Header("Main Menu")]
    public GameObject MainMenu;

    [Header("Add Item Menu")]
    public GameObject AddMenu;
    public InputField addFileName;
    public Text addPathText;
    public RawImage addImage;
    /// <summary>
    /// When true, a successful upload opens the new item's page; the copyToClipboard flag below
    /// works the same way for copying its id.
    /// </summary>
    public bool addOpenBrowser = true;
    public Button openBrowser;
    public bool addCopyToClipboard = true;
    public Button copyToClipboard;

    [Header("Update Menu")]
    public GameObject UpdateMenu;
    public GameObject WorkshopItem;
    public Transform WorkshopContent;

    [Header("Update Item Menu")]
    public GameObject UpdateItemMenu;
    public InputField updateFileName;
    public Text updateFilePath;
    public RawImage updateRawImage;
    /// <summary>
    /// Together with updateImage, this chooses which of the three Editor calls UpdateFile makes.
    /// </summary>
    public bool updateName = true;
    public Button updateNameButton;
    public bool updateImage = true;
    public Button updateImageButton;

    [Header("Background Menu")]
    public GameObject BackgroundMenu;
    public GameObject BackgroundPrefab;
    public Transform BackgroundContent;
    public RawImage Background;
    /// <summary>
    /// Keys are image addresses and values start null; LoadBackgrounds replaces each value with the
    /// downloaded texture, which is null after a connection error.
    /// </summary>
    public Dictionary<string, Texture2D> backgrounds = new Dictionary<string, Texture2D>
    {
        { "https://i.imgur.com/cxfxROV.jpg", null },
        { "https://i.imgur.com/PFETbRl.png", null },
        { "https://i.imgur.com/O1ThwwM.jpg", null },
        { "https://i.imgur.com/SiAP2Uu.jpg", null },
        { "https://i.imgur.com/XXAJJby.jpg", null },
        { "https://i.imgur.com/0sAs3Ee.png", null },
        { "https://i.imgur.com/0AS06wm.png", null },
        { "https://i.imgur.com/Cguh0Am.jpg", null },
        { "https://i.imgur.com/y5gI7NQ.jpg", null },
        { "https://i.imgur.com/stnjqQc.jpg", null },
        { "https://i.imgur.com/4oEwEEt.jpg", null },
        { "https://i.imgur.com/0kjhdYW.jpg", null },
        { "https://i.imgur.com/uAn2k1J.jpg", null },
        { "https://i.imgur.com/PsL2yVq.jpg", null },
        { "https://i.imgur.com/jLnmCGK.jpg", null },
    };

    [Header("Notification Menu")]
    public GameObject errorPanel;
    public Text titleMessage;
    public Text notificationMessage;

    /// <summary>
    /// Set in Awake; ProgressClass reaches the scene object only through this field, so it must be
    /// set before any upload reports progress.
    /// </summary>
    public static FileManager Instance;

    [Header("Processing")]
    public CanvasGroup processingPanel;

    /// <summary>
    /// Set by LoadItemInfo and read by UpdateFile, so an update edits whichever item was opened
    /// last.
    /// </summary>
    private Steamworks.Data.PublishedFileId activeItem;
    /// <summary>
    /// Scratch values used only inside UpdateButton.
    /// </summary>
    private ColorBlock colors;
    private bool isOn;
    private GameObject workButton;
    /// <summary>
    /// Tracks each button ListItems creates, so ClearOldTransforms can destroy them before a new
    /// listing.
    /// </summary>
    public List<GameObject> workshopItems = new List<GameObject>();
    private GameObject button;
    private Texture2D texture;
    /// <summary>
    /// One two-second wait, shared by ShowNotification and DelayLoad.
    /// </summary>
    private WaitForSeconds wait = new WaitForSeconds(2);

    /// <summary>
    /// Handed to SubmitAsync; it ignores every value except the first report of exactly 1.
    /// </summary>
    class ProgressClass : IProgress<float>
    {
        private float lastvalue;
        private bool updating;
        private bool done;

        public ProgressClass(bool update = false)
        {
            updating = update;
        }

        public void Report(float value)
        {
            // The done flag makes sure a repeated report of 1 does not show a second notification
            // or switch menus again.
            if (value == 1 && !done)
            {
                Instance.processingPanel.alpha = 0;
                Instance.processingPanel.blocksRaycasts = false;
                done = true;

                Instance.StartCoroutine(Instance.ShowNotification("Success!", "You have" + (updating ? " updated the\nitem on your workshop!" : " uploaded the\nitem to your workshop!") + " "));
                
                // After an update, DelayLoad waits two seconds, then lists the items again and
                // returns to the update menu; after a new upload the main menu is shown at once.
                if (updating)
                {
                    Instance.StartCoroutine(Instance.DelayLoad());
                    return;
                }
                Instance.ToggleMenus(Instance.MainMenu);
            }
        }
    }

    /// <summary>
    /// Instance is set first because the failure notification and later progress reports go through
    /// it. The item list and the backgrounds are loaded even when the Steam connection failed.
    /// </summary>
    public void Awake()
    {
        Instance = this;

        // Initialize Steamworks
        try
        {
            SteamClient.Init(0 /* placeholder: Steam app id */, true);
            connected = true;
        }
        catch (Exception ex)
        {
            connected = false;
            // The exception text becomes the notification message.
            StartCoroutine(ShowNotification("ERROR!", ex.Message));
        }

        LoadMainMenu();
        ListItems();
        LoadBackgrounds();
    }

    private void OnDisable()
    {
        // Closes the Steam connection when this component is disabled.
        SteamClient.Shutdown();
    }

    /// <summary>
    /// Each of the five panels is made active only if it is the argument. For example, passing
    /// AddMenu hides the other four, and passing any other object hides all five.
    /// </summary>
    private void ToggleMenus(GameObject menu)
    {
        if (MainMenu != menu)
        {
            MainMenu.SetActive(false);
        }
        else
        {
            MainMenu.SetActive(true);
        }
        if (AddMenu != menu)
        {
            AddMenu.SetActive(false);
        }
        else
        {
            AddMenu.SetActive(true);
        }
        if (UpdateMenu != menu)
        {
            UpdateMenu.SetActive(false);
        }
        else
        {
            UpdateMenu.SetActive(true);
        }
       
        if (BackgroundMenu != menu)
        {
            BackgroundMenu.SetActive(false);
        }
        else
        {
            BackgroundMenu.SetActive(true);
        }

        if (UpdateItemMenu != menu)
        {
            UpdateItemMenu.SetActive(false);
        }
        else
        {
            UpdateItemMenu.SetActive(true);
        }
    }

    /// <summary>
    /// Parameterless wrappers, so the menus can be opened from UI button events.
    /// </summary>
    public void LoadMainMenu() => ToggleMenus(MainMenu);

    public void LoadAddItem() => ToggleMenus(AddMenu);

    public void LoadUpdateMenu() => ToggleMenus(UpdateMenu);

    public void LoadBackgroundPicker() => ToggleMenus(BackgroundMenu);

    public void ExitTool() => Application.Quit();

    /// <summary>
    /// The title is filled right away, but the preview appears only after the download finishes;
    /// activeItem is set first, so an update started before then goes to this item.
    /// </summary>
    public async void LoadItemInfo(Item itemInfo)
    {
        ToggleMenus(UpdateItemMenu);

        activeItem = itemInfo.Id;
        updateFileName.text = itemInfo.Title;
        // If the download ends in a connection error, the preview is set to null.
        updateRawImage.texture = await GetRemoteTexture(itemInfo.PreviewImageUrl);
    }

    /// <summary>
    /// The type string comes from the button's event: browser, copy, name or image. Any other
    /// string changes nothing. Each case flips its flag and recolors that button.
    /// </summary>
    public void UpdateButton(string type)
    {
        switch (type)
        {
            case "browser":
                // For example, if addOpenBrowser starts true, it becomes false here, isOn becomes
                // false, and the button is painted with the Exit colors and Exit text color.
                addOpenBrowser = !addOpenBrowser;
                if (addOpenBrowser)
                {
                    isOn = true;
                }
                else
                {
                    isOn = false;
                }
                colors = openBrowser.colors;
                colors.normalColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                colors.highlightedColor = isOn ? ButtonSubmitHighlight : ButtonExitHighlight;
                colors.pressedColor = isOn ? ButtonSubmitSelected : ButtonExitSelected;
                // The selected color reuses the default color, so a button does not look different
                // after it has been clicked.
                colors.selectedColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                openBrowser.colors = colors;
                openBrowser.GetComponentInChildren<Text>().color = isOn ? ButtonSubmitText : ButtonExitText;
                break;
            case "copy":
                addCopyToClipboard = !addCopyToClipboard;
                if (addCopyToClipboard)
                {
                    isOn = true;
                }
                else
                {
                    isOn = false;
                }
                colors = copyToClipboard.colors;
                colors.normalColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                colors.highlightedColor = isOn ? ButtonSubmitHighlight : ButtonExitHighlight;
                colors.pressedColor = isOn ? ButtonSubmitSelected : ButtonExitSelected;
                colors.selectedColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                copyToClipboard.colors = colors;
                copyToClipboard.GetComponentInChildren<Text>().color = isOn ? ButtonSubmitText : ButtonExitText;
                break;
            case "name":
                updateName = !updateName;
                if (updateName)
                {
                    isOn = true;
                }
                else
                {
                    isOn = false;
                }
                colors = updateNameButton.colors;
                colors.normalColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                colors.highlightedColor = isOn ? ButtonSubmitHighlight : ButtonExitHighlight;
                colors.pressedColor = isOn ? ButtonSubmitSelected : ButtonExitSelected;
                colors.selectedColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                updateNameButton.colors = colors;
                updateNameButton.GetComponentInChildren<Text>().color = isOn ? ButtonSubmitText : ButtonExitText;
                break;
            case "image":
                updateImage = !updateImage;
                if (updateImage)
                {
                    isOn = true;
                }
                else
                {
                    isOn = false;
                }
                colors = updateImageButton.colors;
                colors.normalColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                colors.highlightedColor = isOn ? ButtonSubmitHighlight : ButtonExitHighlight;
                colors.pressedColor = isOn ? ButtonSubmitSelected : ButtonExitSelected;
                colors.selectedColor = isOn ? ButtonSubmitDefault : ButtonExitDefault;
                updateImageButton.colors = colors;
                updateImageButton.GetComponentInChildren<Text>().color = isOn ? ButtonSubmitText : ButtonExitText;
                break;
        }
    }
    /// <summary>
    /// Only .png files can be picked. updateMenu decides whether the chosen path fills the update
    /// menu or the add menu.
    /// </summary>
    public void ShowExplorer(bool updateMenu = false)
    {
        BrowserProperties props = new BrowserProperties();
        props.filter = "Image files (*.png) | *.png";
        props.filterIndex = 0;

        // The file browser hands back the chosen path, which the menu it was picked in shows and
        // later sends.
        new FileBrowser().OpenFileBrowser(props, path =>
        {
            UpdateInfoAddItem(path, updateMenu);
        });
    }

    /// <summary>
    /// The chosen path is stored in the shared field; SubmitItem and UpdateItem set it back to their
    /// own menu's path, so a file picked in one menu is never sent by the other.
    /// </summary>
    void UpdateInfoAddItem(string newPath, bool updateMenu)
    {
        path = newPath;

        // The file URL loads the local image so its texture can be shown as a preview in the menu
        // that asked for it.
        var www = new WWW("file:///" + path);

        if (updateMenu)
        {
            updateFilePath.text = path;
            updateRawImage.texture = www.texture;
        }
        else
        {
            addPathText.text = path;
            addImage.texture = www.texture;
        }
    }

    /// <summary>
    /// Copies the chosen image to icon.png in the Workshop folder under the data path; SubmitFile
    /// uploads that folder as the item content. Any old icon is deleted first because File.Copy
    /// without the overwrite flag throws when the target exists.
    /// </summary>
    private void SetupWorkshopFolder()
    {
        string workshopfolder = Application.dataPath + "/Workshop/";

        if (File.Exists(workshopfolder + "icon.png"))
        {
            File.Delete(workshopfolder + "icon.png");
        }
        File.Copy(path, workshopfolder + "icon.png");
    }

    /// <summary>
    /// Destroys the listed buttons before ListItems adds a new set.
    /// </summary>
    public void ClearOldTransforms()
    {
        foreach(GameObject itms in workshopItems)
        {
            Destroy(itms);
        }
    }

    /// <summary>
    /// Queries the items the current Steam user has published, sorted by creation date. It makes
    /// one button per entry, and each button's click opens that item in LoadItemInfo.
    /// </summary>
    public async void ListItems()
    {
        ClearOldTransforms();

        ResultPage? page;
        
        var q = Query.All
            .WhereUserPublished(SteamClient.SteamId)
            .SortByCreationDate();

        page = null;
        // Requests pages 1 to 19, so up to 19 pages are read.
        for (int i = 1; i < 20; i++)
        {
            page = await q.GetPageAsync(i);
            if (page != null)
            {
                foreach (var entry in page.Value.Entries)
                {
                    workButton = Instantiate(WorkshopItem, WorkshopContent);
                    workshopItems.Add(workButton);
                    workButton.GetComponentInChildren<Text>().text = entry.Title;
                    RawImage tempImage = workButton.GetComponentInChildren<RawImage>();
                    // Each preview download is awaited before the next entry is made, so the
                    // buttons fill in one at a time.
                    tempImage.texture = await GetRemoteTexture(entry.PreviewImageUrl);
                    // Lets add a click event to the button that will load the item info
                    workButton.GetComponent<Button>().onClick.AddListener(() => LoadItemInfo(entry));
                }
                // Each page is disposed once its entries have been turned into buttons.
                page.Value.Dispose();
            }
        }
    }
   
    /// <summary>
    /// Loops over a list copy, so writing the downloaded textures back into the dictionary does not
    /// change the collection being looped over. Each button's click looks up its key when clicked,
    /// so it gets the texture stored by then.
    /// </summary>
    public async void LoadBackgrounds()
    {
        // Convert the dictionary to a list of KeyValuePairs and iterate over it
        foreach (var kvp in backgrounds.ToList())
        {
            // Instantiate a new button
            button = Instantiate(BackgroundPrefab, BackgroundContent);
            // Downloads the texture and stores it in the dictionary
            backgrounds[kvp.Key] = texture = await GetRemoteTexture(kvp.Key);

            // Checks if the button has a RAWIMAGE component so i can update texture if sucessful
            if (button.GetComponent<RawImage>())
            {
                // Updates the button texture
                button.GetComponent<RawImage>().texture = texture;
            }

            // Create the button action (MOST IMPORTANT THING EVER)
            button.GetComponent<Button>().onClick.AddListener(() => SelectButton(backgrounds[kvp.Key]));
        }
    }
    /// <summary>
    /// Sets the clicked texture as the background; a null texture empties the image.
    /// </summary>
    public void SelectButton(Texture2D background)
    {
        Background.texture = background;
    }

    /// <summary>
    /// Checks the request every 33 ms, about thirty times a second, without blocking Unity. Only a
    /// connection error returns null; any other result is passed to
    /// DownloadHandlerTexture.GetContent.
    /// </summary>
    public static async Task<Texture2D> GetRemoteTexture(string url)
    {
        // The using block disposes the request after the texture has been read.
        using (var www = UnityWebRequestTexture.GetTexture(url))
        {
            var asyncOp = www.SendWebRequest();
            while (!asyncOp.isDone)
            {
                await Task.Delay(33);
            }

            if (www.result == UnityWebRequest.Result.ConnectionError)
            {
                return null;
            }

            return DownloadHandlerTexture.GetContent(www);
        }
    }

    /// <summary>
    /// Shows the processing panel, then publishes a new public item using the add menu's title, the
    /// path field as the preview and the Workshop folder as its content. ProgressClass handles the
    /// panel and the notification.
    /// </summary>
    public async void SubmitFile()
    {
        Instance.processingPanel.alpha = 1;
        Instance.processingPanel.blocksRaycasts = true;

        var progress = new ProgressClass();

        var result = await Editor.NewCommunityFile
             .WithTitle(addFileName.text)
             .WithDescription("This was created using Rust Custom Item Creator, availble at https://codefling.com/tools/rust-custom-icon-creator")
             .WithTag("Version3")
             .WithTag("Custom Item")
             .WithPreviewFile(path)
             .WithContent(Application.dataPath + "/Workshop/")
             .WithPublicVisibility()
             .SubmitAsync(progress);

        if (addOpenBrowser)
        {
            // The page address is built from the new file id and opened with Process.Start.
            Process.Start("https://steamcommunity.com/sharedfiles/filedetails/?id=" + result.FileId.Value.ToString());
        }
        if (addCopyToClipboard)
        {
            // Only the numeric file id is put on the clipboard, through Windows Forms.
            System.Windows.Forms.Clipboard.SetText(result.FileId.Value.ToString());
        }
    }
    /// <summary>
    /// Sends the new name, the new preview or both; UpdateItem has already rejected the case where
    /// both toggles are off.
    /// </summary>
    public async void UpdateFile()
    {
        // Update name only
        if (updateName && !updateImage)
        {
            // Changes only the title of the active item.
            await new Editor(activeItem)
            .WithTitle(updateFileName.text)
            .SubmitAsync(new ProgressClass(true));
        }
        // Update preview image only
        else if (!updateName && updateImage)
        {
            // Changes only the preview image, taken from the path that UpdateItem has set.
            await new Editor(activeItem)
            .WithPreviewFile(path)
            .SubmitAsync(new ProgressClass(true));
        }
        // Update name and preview image
        else
        {
            // Changes both the title and the preview image, using the same sources as the two
            // cases above.
            await new Editor(activeItem)
            .WithTitle(updateFileName.text)
            .WithPreviewFile(path)
            .SubmitAsync(new ProgressClass(true));
        }
    }

    /// <summary>
    /// Checks, in order, the connection, the two toggles, the name and the image path. The first
    /// failed check shows its message and stops before anything is sent.
    /// </summary>
    public void UpdateItem()
    {
        // Checks if we are connected to steam using bools
        if (!connected)
        {
            StartCoroutine(ShowNotification("ERROR!", "You are not connected to steam!"));
            return;
        }

        if (!updateName && !updateImage)
        {
            StartCoroutine(ShowNotification("ERROR!", "You have both update options off!"));
            return;
        }

        if (updateName)
        {
            // Checks if we are updating the files name, then checks if the input fields text it empty to avoid a crash!
            if (string.IsNullOrEmpty(updateFileName.textComponent.text))
            {
                // The name check reads the input field's text component, and it runs only when the
                // name is being updated.
                StartCoroutine(ShowNotification("ERROR!", "You must type a name for the item!"));
                return;
            }
        }
        // update image
        if (updateImage)
        {
            // Checks the path field to make sure it isnt empty to avoid crash!
            path = updateFilePath.text;
            // The path comes from the update menu's label, so the image sent is the one shown
            // there.
            if (string.IsNullOrEmpty(path))
            {
                StartCoroutine(ShowNotification("ERROR!", "You must select an image to upload!"));
                return;
            }
            // The picked image is copied into the Workshop folder before UpdateFile is called.
            SetupWorkshopFolder();
        }

        // If all is well, then call submit item method
        UpdateFile();
    }
    /// <summary>
    /// Uses the same checks as UpdateItem, but the name is always required and the path is read
    /// from the add menu's label.
    /// </summary>
    public void SubmitItem()
    {
        // Checks if we are connected to steam using bools
        if (!connected)
        {
            StartCoroutine(ShowNotification("ERROR!", "You are not connected to steam!"));
            return;
        }

        // Checks the filename field (STOPS CRAZH)
        if (string.IsNullOrEmpty(addFileName.text))
        {
            StartCoroutine(ShowNotification("ERROR!", "You must type a name for the item!"));
            return;
        }

        // Checks the path field to make sure it isnt empty to avoid crash!
        path = addPathText.text;
        if (string.IsNullOrEmpty(path))
        {
            StartCoroutine(ShowNotification("ERROR!", "You must select an image to upload!"));
            return;
        }

        // The folder must hold icon.png before SubmitFile uploads it as content.
        SetupWorkshopFolder();

        // If all is well, then call submit item method
        SubmitFile();
    }

    /// <summary>
    /// Waits the shared two seconds, then rebuilds the item list and shows the update menu.
    /// </summary>
    private IEnumerator DelayLoad()
    {
        yield return wait;
        ListItems();
        ToggleMenus(Instance.UpdateMenu);
        yield return null;
    }

    /// <summary>
    /// A title of exactly "Success!" is shown in green and any other title in red. After two
    /// seconds the panel starts to fade.
    /// </summary>
    private IEnumerator ShowNotification(string title, string message)
    {
        errorPanel.GetComponent<CanvasGroup>().alpha = 1;
        titleMessage.text = title;
        if (titleMessage.text == "Success!")
        {
            titleMessage.color = Color.green;
        }
        else
        {
            titleMessage.color = Color.red;
        }
        notificationMessage.text = message;

        yield return wait;
        StartCoroutine(DoFade());
    }

    /// <summary>
    /// Lowers the alpha by the frame's delta time on each frame, so a fully shown panel fades out
    /// in about one second.
    /// </summary>
    private IEnumerator DoFade()
    {
        CanvasGroup panel = errorPanel.GetComponent<CanvasGroup>();
        while (panel.alpha > 0)
        {
            panel.alpha -= Time.deltaTime / 1;
            yield return null;
        }
        yield return null;
    }
}
