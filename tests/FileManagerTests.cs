/*
 * Drives the start's scene end to end: each test runs on a new single-threaded thread that points
 * STEAM_WORKSHOP_FOLDER at an items folder or clears it, builds the scene and calls Awake, then
 * clicks and types through Scene as a user would. Work that finishes over several frames, such as
 * Workshop queries, uploads and image loads, is awaited with Until, which runs frames until a
 * condition holds. FileBrowser.answer replaces the file dialog with a fixed path. Results are
 * checked on the panels, on the notice texts and on the files that the Steamworks stub writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using AnotherFileBrowser.Windows;
using Steamworks.Ugc;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Each test clicks through the start's scene on a main thread of its own, with the Workshop in a temporary folder.</summary>
public class FileManagerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder; it
    /// holds the two images and, when Steam is on, the items folder used as the Workshop.
    /// </summary>
    private readonly string workshop = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    private readonly string red, blue;
    private FileManager fm;

    public FileManagerTests()
    {
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        File.WriteAllBytes(red = Path.Combine(workshop, "red.png"), png);
        // blue is red's bytes plus one zero byte, so the two files differ in content and length,
        // and a stored preview can be told apart by comparing bytes.
        File.WriteAllBytes(blue = Path.Combine(workshop, "blue.png"), png.Concat(new byte[] { 0 }).ToArray());
    }

    private void Run(bool steam, Action test)
    {
        Exception failure = null;
        // A fresh thread per test gives each run its own main thread and SynchronizationContext
        // from FrameLoop.Begin; it is made STA below for the clipboard and the file dialog.
        Thread main = new Thread(() =>
        {
            try
            {
                // Passing null removes the variable, so SteamClient.Init finds no folder and
                // throws, which gives the without-Steam case.
                Environment.SetEnvironmentVariable("STEAM_WORKSHOP_FOLDER", steam ? Directory.CreateDirectory(Path.Combine(workshop, "items")).FullName : null);
                Start();
                test();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        main.Join();
        if (failure != null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the failure's own stack trace in the
            // test report.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private void Start()
    {
        fm = Scene.Build();
        // Set between Build and Awake: one entry names a file that does not exist and one names
        // red.png, which the background test expects to see as two buttons, the first without a
        // picture.
        fm.backgrounds = new Dictionary<string, Texture2D> { { "file://" + workshop + "/missing.png", null }, { "file://" + red, null } };
        fm.Awake();
    }

    /// <summary>Runs frames until the condition holds, for ten seconds at most.</summary>
    private static void Until(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Checked before each frame, so a condition that never holds fails the test after ten
            // seconds instead of hanging it.
            Assert.True(watch.Elapsed.TotalSeconds < 10, "Timed out");
            FrameLoop.Frame();
        }
    }

    private static byte[] Data(RawImage image) => (image.texture as Texture2D)?.data;

    private GameObject[] Menus() => new[] { fm.MainMenu, fm.AddMenu, fm.UpdateMenu, fm.UpdateItemMenu, fm.BackgroundMenu }.Where(menu => menu.activeSelf).ToArray();

    private byte[] Preview(int index) => Data(fm.WorkshopContent.children[index].GetComponentInChildren<RawImage>());

    /// <summary>
    /// Only items whose preview has loaded are counted, so waiting on Listed().Length also waits
    /// for the previews.
    /// </summary>
    private string[] Listed() => fm.WorkshopContent.children.Where(item => Data(item.GetComponentInChildren<RawImage>()) != null).Select(item => item.GetComponentInChildren<Text>().text).ToArray();

    private void Notice(string title, string message)
    {
        // The title colour is expected to be green for the success title and red for any other.
        Assert.Equal(new object[] { title, title == "Success!" ? Color.green : Color.red, message }, new object[] { fm.titleMessage.text, fm.titleMessage.color, fm.notificationMessage.text });
    }

    private void Choose(string png)
    {
        FileBrowser.answer = props => png;
        Scene.Click("Browse");
    }

    private void Upload(string name, string png)
    {
        Scene.Click("Add Item");
        Scene.Type("Name", name);
        Choose(png);
        Scene.Click("Submit");
        // The return to the main menu marks the end of the submit, so the next step starts with
        // the item stored.
        Until(() => fm.MainMenu.activeSelf);
    }

    [Fact]
    public void StartShowsTheMainMenuAndTheItemsNewestFirst()
    {
        Run(true, () =>
        {
            Upload("Old", red);
            Upload("New", blue);
            // Start rebuilds the scene and calls Awake again, so the list comes from a new
            // Workshop query; New was created later and so comes first, with blue's bytes as its
            // preview.
            Start();
            Assert.Equal(new[] { fm.MainMenu }, Menus());
            Until(() => Listed().Length == 2);
            Assert.Equal(new[] { "New", "Old" }, Listed());
            Assert.Equal(File.ReadAllBytes(blue), Preview(0));
        });
    }

    [Fact]
    public void WithoutSteamTheErrorShowsSubmitAndUpdateRefuseAndTheNoticeFades()
    {
        Run(false, () =>
        {
            Notice("ERROR!", "Steam is not running.");
            Scene.Click("Add Item");
            Scene.Click("Submit");
            Notice("ERROR!", "You are not connected to steam!");
            // The Update menu is not shown, so UpdateItem is called directly to check its refusal.
            fm.UpdateItem();
            Notice("ERROR!", "You are not connected to steam!");
            Assert.Equal(1, fm.errorPanel.GetComponent<CanvasGroup>().alpha);
            Stopwatch watch = Stopwatch.StartNew();
            // The notice is expected to reach alpha 0 only after two seconds or more.
            Until(() => fm.errorPanel.GetComponent<CanvasGroup>().alpha <= 0);
            Assert.True(watch.Elapsed.TotalSeconds >= 2);
        });
    }

    [Fact]
    public void EachMenuButtonShowsItsPanelAlone()
    {
        Run(true, () =>
        {
            string[] labels = { "Add Item", "Back", "Update Item", "Back", "Backgrounds", "Back" };
            GameObject[] menus = { fm.AddMenu, fm.MainMenu, fm.UpdateMenu, fm.MainMenu, fm.BackgroundMenu, fm.MainMenu };
            for (int i = 0; i < labels.Length; i++)
            {
                Scene.Click(labels[i]);
                Assert.Equal(new[] { menus[i] }, Menus());
            }
        });
    }

    [Fact]
    public void EachToggleFlipsItsOptionAndColoursAndBack()
    {
        Run(true, () =>
        {
            Button[] toggles = { fm.openBrowser, fm.copyToClipboard, fm.updateNameButton, fm.updateImageButton };
            Func<bool[]> options = () => new[] { fm.addOpenBrowser, fm.addCopyToClipboard, fm.updateName, fm.updateImage };
            for (int i = 0; i < toggles.Length; i++)
            {
                ColorBlock on = toggles[i].colors;
                Text label = toggles[i].GetComponentInChildren<Text>();
                toggles[i].onClick.Invoke();
                Assert.Equal(new object[] { false, fm.ButtonExitDefault, fm.ButtonExitHighlight, fm.ButtonExitText }, new object[] { options()[i], toggles[i].colors.normalColor, toggles[i].colors.highlightedColor, label.color });
                toggles[i].onClick.Invoke();
                Assert.Equal(new object[] { true, on, fm.ButtonSubmitText }, new object[] { options()[i], toggles[i].colors, label.color });
            }
        });
    }

    [Fact]
    public void UploadPublishesTheNamedIconAndCopiesItsId()
    {
        Run(true, () =>
        {
            Scene.Click("Add Item");
            Scene.Click("Submit");
            Notice("ERROR!", "You must type a name for the item!");
            Scene.Type("Name", "My icon");
            Scene.Click("Submit");
            Notice("ERROR!", "You must select an image to upload!");
            Choose(red);
            Assert.Equal(red, fm.addPathText.text);
            Assert.Equal(File.ReadAllBytes(red), Data(fm.addImage));
            Scene.Click("Open in browser");
            Scene.Click("Submit");
            // Checked before any frame runs, so the processing panel must be raised by the click
            // itself.
            Assert.Equal(1, fm.processingPanel.alpha);
            Until(() => fm.MainMenu.activeSelf);
            Notice("Success!", "You have uploaded the\nitem to your workshop! ");
            Assert.Equal(0, fm.processingPanel.alpha);
            // The clipboard holds the new id, which is 1 for the stub's first item.
            Assert.Equal("1", System.Windows.Forms.Clipboard.GetText());
            // Skip(2) passes over the owner and created entries that the stub writes ahead of the
            // changes for a new item.
            Assert.Equal(new[] { "title=My icon", "description=This was created using Rust Custom Item Creator, availble at https://codefling.com/tools/rust-custom-icon-creator", "tags=Version3,Custom Item", "visibility=public" }, File.ReadAllLines(Path.Combine(workshop, "items", "1", "item.txt")).Skip(2).Take(4));
            Assert.Equal(new[] { File.ReadAllBytes(red), File.ReadAllBytes(red) }, new[] { "preview", "content/icon.png" }.Select(file => File.ReadAllBytes(Path.Combine(workshop, "items", "1", file))));
        });
    }

    [Fact]
    public void TheItemShownIsRenamedGivenANewPreviewOrBothAfterTheRefusals()
    {
        Run(true, () =>
        {
            Upload("First", red);
            Upload("Second", red);
            Start();
            Until(() => Listed().Length == 2);
            // An image picked in the other menu is not sent.
            Scene.Click("Add Item");
            Choose(blue);
            Scene.Click("Back");
            Scene.Click("Update Item");
            Scene.Click("Second");
            Until(() => Data(fm.updateRawImage) != null);
            Assert.Equal(new object[] { "Second", File.ReadAllBytes(red) }, new object[] { fm.updateFileName.text, Data(fm.updateRawImage) });
            // The toggles start on, so with a name and no image only the image check fails;
            // turning image off and clearing the name leaves the name check, and turning name off
            // too leaves both options off.
            Scene.Click("Update");
            Notice("ERROR!", "You must select an image to upload!");
            Scene.Click("Update image");
            Scene.Type("Name", "");
            Scene.Click("Update");
            Notice("ERROR!", "You must type a name for the item!");
            Scene.Click("Update name");
            Scene.Click("Update");
            Notice("ERROR!", "You have both update options off!");
            Scene.Click("Back");
            // Each update starts before the opened item's preview has loaded.
            foreach (var update in new[] { new { Toggles = new[] { "Update name" }, Name = "Renamed", Png = blue, Title = "Renamed", Preview = red }, new { Toggles = new[] { "Update name", "Update image" }, Name = "Ignored", Png = blue, Title = "Renamed", Preview = blue }, new { Toggles = new[] { "Update name" }, Name = "Both", Png = red, Title = "Both", Preview = red } })
            {
                // Each round updates the older item, Listed()[1], and the toggle states carry
                // over: after the refusals both are off, so round one turns on name only and blue
                // is not sent; round two turns name off and image on, which keeps Renamed and
                // stores blue; round three turns name back on and stores both Both and red.
                Scene.Click(Listed()[1]);
                Array.ForEach(update.Toggles, toggle => Scene.Click(toggle));
                Scene.Type("Name", update.Name);
                Choose(update.Png);
                Assert.Equal(new object[] { update.Png, File.ReadAllBytes(update.Png) }, new object[] { fm.updateFilePath.text, Data(fm.updateRawImage) });
                Scene.Click("Update");
                // Waiting for both items to be listed means the refreshed previews have loaded
                // before they are compared.
                Until(() => fm.UpdateMenu.activeSelf && Listed().Length == 2);
                Notice("Success!", "You have updated the\nitem on your workshop! ");
                Assert.Equal(new object[] { "Second", update.Title, File.ReadAllBytes(update.Preview) }, new object[] { Listed()[0], Listed()[1], Preview(1) });
            }
        });
    }

    [Fact]
    public void ABackgroundButtonEachShowsItsPictureAndSetsTheBackground()
    {
        Run(true, () =>
        {
            Scene.Click("Backgrounds");
            Until(() => fm.BackgroundContent.children.Count == 2 && Data(fm.BackgroundContent.children[1].GetComponentInChildren<RawImage>()) != null);
            Assert.Null(Data(fm.BackgroundContent.children[0].GetComponentInChildren<RawImage>()));
            // The background buttons have no label, so they are clicked by object name with a
            // 1-based number; the second is red.png, and the first, the missing file, leaves
            // Background with no texture.
            Scene.Click("Background", 2);
            Assert.Equal(File.ReadAllBytes(red), Data(fm.Background));
            Scene.Click("Background", 1);
            Assert.Null(fm.Background.texture);
        });
    }

    [Fact]
    public void ExitEndsTheFrameLoopAndShutsSteamDown()
    {
        Run(true, () =>
        {
            Scene.Click("Exit");
            // Exit sets the quit flag at once, so Run goes through no frame and only sends
            // OnDisable; the query that follows is expected to throw, as a Workshop query does
            // once SteamClient.Shutdown has cleared the folder.
            Assert.False(FrameLoop.Running);
            FrameLoop.Run();
            Assert.ThrowsAny<Exception>(() => Query.All.GetPageAsync(1).GetAwaiter().GetResult());
        });
    }
}
