// Stand-in for AnotherFileBrowser, a native file dialog for Unity: a Windows Forms OpenFileDialog.
using System;
using System.Windows.Forms;

namespace AnotherFileBrowser.Windows
{
    public class BrowserProperties
    {
        public string filter;
        public int filterIndex;
    }

    public class FileBrowser
    {
        /// <summary>When set, the tests answer with a path in place of the dialog.</summary>
        public static Func<BrowserProperties, string> answer;

        /// <summary>Hands the chosen path on; nothing when cancelled.</summary>
        public void OpenFileBrowser(BrowserProperties browserProperties, Action<string> filepath)
        {
            if (answer != null)
            {
                filepath(answer(browserProperties));
                return;
            }
            // The engine's main thread keeps its own SynchronizationContext.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using (var dialog = new OpenFileDialog { Filter = browserProperties.filter, FilterIndex = browserProperties.filterIndex })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    filepath(dialog.FileName);
                }
            }
        }
    }
}
