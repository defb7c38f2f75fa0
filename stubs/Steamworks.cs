// Stand-in for the Steam client and the Workshop (the Steamworks API that FileManager calls): the
// Workshop is kept in the folder named by the environment variable STEAM_WORKSHOP_FOLDER, one
// folder an item with its info, a copy of its preview and a copy of its content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public static class SteamClient
    {
        private static string workshop;

        /// <summary>Succeeds when STEAM_WORKSHOP_FOLDER names a folder, as the real one when Steam runs.</summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            workshop = Environment.GetEnvironmentVariable("STEAM_WORKSHOP_FOLDER");
            if (!Directory.Exists(workshop))
            {
                workshop = null;
                throw new Exception("Steam is not running.");
            }
        }

        public static void Shutdown() => workshop = null;

        /// <summary>The one local user, signed in while Steam runs.</summary>
        public static SteamId SteamId => new SteamId { Value = 1 };

        internal static string Workshop => workshop ?? throw new Exception("Steam is not running.");
    }
}

namespace Steamworks.Data
{
    public struct PublishedFileId
    {
        public ulong Value;
    }
}

namespace Steamworks.Ugc
{
    public struct PublishResult
    {
        public PublishedFileId FileId;
    }

    public class Editor
    {
        private readonly PublishedFileId? id;
        private readonly Dictionary<string, string> changes = new Dictionary<string, string>();
        private readonly List<string> tags = new List<string>();
        private string previewFile;
        private string contentFolder;

        public Editor(PublishedFileId id)
        {
            this.id = id;
        }

        private Editor() { }

        public static Editor NewCommunityFile => new Editor();

        public Editor WithTitle(string title) => With("title", title);

        public Editor WithDescription(string description) => With("description", description);

        public Editor WithTag(string tag)
        {
            tags.Add(tag);
            return With("tags", string.Join(",", tags));
        }

        public Editor WithPublicVisibility() => With("visibility", "public");

        public Editor WithPreviewFile(string path)
        {
            previewFile = path;
            return this;
        }

        public Editor WithContent(string folder)
        {
            contentFolder = folder;
            return this;
        }

        private Editor With(string key, string value)
        {
            changes[key] = value;
            return this;
        }

        /// <summary>Stores a new item, or changes only what was set on an existing one, then reports 1.</summary>
        public async Task<PublishResult> SubmitAsync(IProgress<float> progress = null)
        {
            string workshop = SteamClient.Workshop;
            PublishedFileId fileId = await Task.Run(() => Store(workshop));
            // The stub reports progress only once, as 1, after the whole store has finished; the
            // real SubmitAsync reports progress while the upload runs.
            progress?.Report(1);
            return new PublishResult { FileId = fileId };
        }

        private PublishedFileId Store(string workshop)
        {
            // In this stub a new item's id is one more than the largest numbered folder, so the
            // first item gets 1; Steam assigns the id itself.
            ulong fileId = id?.Value ?? Directory.GetDirectories(workshop).Select(dir => ulong.Parse(Path.GetFileName(dir))).DefaultIfEmpty(0UL).Max() + 1;
            string folder = Directory.CreateDirectory(Path.Combine(workshop, fileId.ToString())).FullName;
            Dictionary<string, string> info = id == null ? new Dictionary<string, string> { { "owner", SteamClient.SteamId.Value.ToString() }, { "created", DateTime.UtcNow.Ticks.ToString() } } : Item.ReadInfo(folder);
            foreach (var change in changes)
            {
                info[change.Key] = change.Value;
            }
            if (previewFile != null)
            {
                File.Copy(previewFile, Path.Combine(folder, "preview"), true);
            }
            if (contentFolder != null)
            {
                string content = Directory.CreateDirectory(Path.Combine(folder, "content")).FullName;
                foreach (string file in Directory.GetFiles(contentFolder))
                {
                    File.Copy(file, Path.Combine(content, Path.GetFileName(file)), true);
                }
            }
            File.WriteAllLines(Path.Combine(folder, "item.txt"), info.Select(pair => pair.Key + "=" + pair.Value));
            return new PublishedFileId { Value = fileId };
        }
    }

    public struct Item
    {
        internal Dictionary<string, string> info;
        internal string folder;

        public PublishedFileId Id => new PublishedFileId { Value = ulong.Parse(Path.GetFileName(folder)) };
        public string Title => info.TryGetValue("title", out string title) ? title : string.Empty;
        public string PreviewImageUrl => File.Exists(Path.Combine(folder, "preview")) ? "file://" + Path.Combine(folder, "preview") : string.Empty;

        internal static Dictionary<string, string> ReadInfo(string folder)
        {
            return File.ReadAllLines(Path.Combine(folder, "item.txt")).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }
    }

    public struct ResultPage : IDisposable
    {
        public IEnumerable<Item> Entries;

        /// <summary>The stand-in keeps no query handle, so there is nothing to release.</summary>
        public void Dispose() { }
    }

    public struct Query
    {
        private SteamId? user;
        private bool byCreationDate;

        public static Query All => new Query();

        public Query WhereUserPublished(SteamId user)
        {
            this.user = user;
            return this;
        }

        public Query SortByCreationDate()
        {
            byCreationDate = true;
            return this;
        }

        /// <summary>Pages start at 1 and hold 50 items; a page past the end is empty.</summary>
        public async Task<ResultPage?> GetPageAsync(int page)
        {
            string workshop = SteamClient.Workshop;
            Query query = this;
            List<Item> items = await Task.Run(() => Directory.GetDirectories(workshop)
                .Select(folder => new Item { folder = folder, info = Item.ReadInfo(folder) })
                .Where(item => query.user == null || item.info["owner"] == query.user.Value.Value.ToString())
                .OrderByDescending(item => query.byCreationDate ? long.Parse(item.info["created"]) : 0)
                .ThenBy(item => item.Id.Value)
                .ToList());
            return new ResultPage { Entries = items.Skip((page - 1) * 50).Take(50).ToList() };
        }
    }
}
