/*
 * Hosts a local web app in a WinForms window through WebView2 and gives it file access on the
 * Windows side. MainForm loads the saved library folder list in its constructor, and InitAsync,
 * run on Load, maps the app folder, the recordings folder and each library folder to https virtual
 * hosts. Only then does it expose the riaNative host object, inject the RiaBridge script and
 * navigate to AppUrl. The injected script calls host-object methods by name and parses string
 * results as JSON. The form's internal methods return JSON text built by hand with
 * Program.JsonQuote. RemapLibraryFolders must run before ScanLibraryJson, because only folders
 * present in mappedFolders are scanned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RiaMusicShell
{
    /// <summary>
    /// Holds shared constants and static path and JSON helpers used by MainForm.
    /// </summary>
    static class Program
    {
        internal const string AppHost = "riamusic.local";
        internal const string AppUrl = "https://" + AppHost + "/index.html";
        /// <summary>
        /// Library folders get hosts such as "lib0.riamusic.local" and "lib1.riamusic.local", built
        /// in RemapLibraryFolders.
        /// </summary>
        internal const string LibHostPrefix = "lib";
        internal const string RecordingsHost = "recordings.riamusic.local";

        /// <summary>
        /// WinForms and the dialogs it opens need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// Tries "app" beside the executable, then three and four levels up. Any exception is
        /// swallowed, and the final fallback returns the first candidate even if it does not exist,
        /// so callers must check Directory.Exists themselves, as InitAsync does.
        /// </summary>
        internal static string AppFolder()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string candidate = Path.Combine(baseDir, "app");
                if (Directory.Exists(candidate)) return candidate;
                // development fallback: exe sits in windows-shell/bin/... -> ../../../app
                candidate = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "app"));
                if (Directory.Exists(candidate)) return candidate;
                candidate = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "app"));
                if (Directory.Exists(candidate)) return candidate;
            }
            catch { }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
        }

        /// <summary>
        /// The data root sits under local application data in RiaMusic\data and is created on every
        /// call. A failure to create it is ignored, so later file operations report the error
        /// instead.
        /// </summary>
        internal static string UserDataRoot()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiaMusic", "data");
            try { Directory.CreateDirectory(root); } catch { }
            return root;
        }

        /// <summary>Path under user data only — no ".." or absolute escapes.</summary>
        internal static string SafeUserDataPath(string relative)
        {
            string root = UserDataRoot();
            // Slashes become the platform's separator ('\' on Windows) and leading ones are
            // stripped, because Path.Combine returns a rooted second argument unchanged and would
            // drop the root.
            string rel = (relative ?? "").Replace('/', Path.DirectorySeparatorChar);
            while (rel.StartsWith(Path.DirectorySeparatorChar.ToString())) rel = rel.Substring(1);
            // The trailing separator stops a sibling such as "data2" from passing the prefix test.
            // For example, "notes/a.txt" gives "...\data\notes\a.txt", while "../x" gives
            // "...\RiaMusic\x", which fails the test.
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.GetFullPath(Path.Combine(rootFull, rel));
            // The comparison ignores case, matching how Windows treats paths.
            if (!combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                // allow exact root folder
                string trimmed = combined.TrimEnd(Path.DirectorySeparatorChar);
                // Any path outside the root, other than the root itself, yields null, and every
                // user-data method turns that into an "invalid path" result.
                if (!string.Equals(trimmed, rootFull.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) return null;
            }
            return combined;
        }

        /// <summary>
        /// Creates the RiaMusic folder if it can and returns the path of the JSON file that
        /// LoadConfig and SaveConfig share.
        /// </summary>
        internal static string ConfigPath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiaMusic");
            try { Directory.CreateDirectory(folder); } catch { }
            return Path.Combine(folder, "windows-shell.json");
        }

        internal static string JsonEscape(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps the escaped text in double quotes, and null becomes "".
        /// </summary>
        internal static string JsonQuote(string s) { return "\"" + JsonEscape(s ?? "") + "\""; }
    }

    /// <summary>
    /// Holds only the library folder list, persisted by SaveConfig and read back by LoadConfig.
    /// </summary>
    public class ShellConfig
    {
        public List<string> LibraryFolders = new List<string>();
    }

    public class MainForm : Form
    {
        private WebView2 webView;
        private ShellConfig config;
        /// <summary>
        /// Maps each mapped folder path to its virtual host, with keys compared without case. Only
        /// RemapLibraryFolders fills it, and the permission handler and ScanLibraryJson read it.
        /// </summary>
        private readonly Dictionary<string, string> mappedFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public MainForm()
        {
            Text = "RiaMusic";
            Width = 1200;
            Height = 800;
            StartPosition = FormStartPosition.CenterScreen;
            // Config is loaded before WebView2 starts, so the first remap in InitAsync already
            // sees the saved folders.
            config = LoadConfig();
            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            Controls.Add(webView);
            // The handler is an async void lambda, so InitAsync catches its own exceptions.
            Load += async (s, e) => await InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // Gives the WebView2 profile its own folder, apart from the user data that
                // SafeUserDataPath serves.
                string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiaMusic", "WebView2");
                try { Directory.CreateDirectory(userData); } catch { }
                // A null browser folder makes WebView2 use the installed runtime.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userData);
                await webView.EnsureCoreWebView2Async(env);
                CoreWebView2 core = webView.CoreWebView2;

                string appFolder = Program.AppFolder();
                // If the app folder is missing, the app host is left unmapped.
                if (Directory.Exists(appFolder))
                {
                    core.SetVirtualHostNameToFolderMapping(Program.AppHost, appFolder, CoreWebView2HostResourceAccessKind.Allow);
                }

                // recordings folder (Downloads\RiaMusic) as https://recordings.riamusic.local/
                try {
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RiaMusic");
                    Directory.CreateDirectory(downloads);
                    // Any failure here is swallowed, which leaves the recordings host unmapped
                    // while the rest of setup goes on.
                    core.SetVirtualHostNameToFolderMapping(Program.RecordingsHost, downloads, CoreWebView2HostResourceAccessKind.Allow);
                } catch { }

                // Library hosts are registered before navigation, so the page can use item URIs
                // from its first scan.
                RemapLibraryFolders(core);

                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsWebMessageEnabled = true;

                // Script reaches this object as chrome.webview.hostObjects.riaNative, the path the
                // shim uses.
                core.AddHostObjectToScript("riaNative", new RiaNativeHost(this));

                // The shim runs on every new document before the page's own scripts, so
                // window.RiaBridge already exists when the app starts.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeShimScript());

                core.PermissionRequested += (s, e) =>
                {
                    // The whole host is compared: the app host, or a library host mapped in the
                    // latest remap (lib0, lib1 and so on).
                    Uri page;
                    // An unparsable URI or any scheme other than https yields an empty host, which
                    // matches neither check below.
                    string host = Uri.TryCreate(e.Uri, UriKind.Absolute, out page) && page.Scheme == Uri.UriSchemeHttps ? page.Host : "";
                    bool isApp = string.Equals(host, Program.AppHost, StringComparison.OrdinalIgnoreCase) ||
                                 mappedFolders.ContainsValue(host);
                    // Other permission kinds, and requests from other hosts, are left untouched,
                    // so WebView2's default handling applies.
                    if (isApp && (e.PermissionKind == CoreWebView2PermissionKind.Geolocation ||
                                  e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                                  e.PermissionKind == CoreWebView2PermissionKind.Camera))
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // Navigation comes last, after mappings, the host object and the shim are all in
                // place.
                webView.Source = new Uri(Program.AppUrl);
            }
            catch (Exception ex)
            {
                // On failure the form stays open with an empty view and shows the exception
                // message.
                MessageBox.Show(this, "WebView2 gagal diinisialisasi. Pastikan Microsoft Edge WebView2 Runtime terpasang.\n\n" + ex.Message, "RiaMusic", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void RemapLibraryFolders(CoreWebView2 core)
        {
            // Hosts are renumbered from lib0 on every call, and the counter advances only after a
            // mapping succeeds. With folders A (missing), B and C, B gets lib0 and C gets lib1. If
            // A exists at a later remap, B moves to lib1.
            mappedFolders.Clear();
            int i = 0;
            foreach (string path in config.LibraryFolders.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string host = Program.LibHostPrefix + i + "." + Program.AppHost;
                try
                {
                    core.SetVirtualHostNameToFolderMapping(host, path, CoreWebView2HostResourceAccessKind.Allow);
                    mappedFolders[path] = host;
                    i++;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns null if the dialog is cancelled. A folder already in the list, compared without
        /// case, is not added again, but the config is still saved, and hosts are remapped once the
        /// WebView2 core exists.
        /// </summary>
        internal string PickLibraryFolder()
        {
            string selected = null;
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "Pilih folder musik/video untuk library RiaMusic";
            dlg.ShowNewFolderButton = false;
            try
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) selected = dlg.SelectedPath;
            }
            finally { dlg.Dispose(); }

            if (string.IsNullOrWhiteSpace(selected)) return null;
            if (!config.LibraryFolders.Any(f => string.Equals(f, selected, StringComparison.OrdinalIgnoreCase)))
            {
                config.LibraryFolders.Add(selected);
            }
            SaveConfig();
            if (webView != null && webView.CoreWebView2 != null) RemapLibraryFolders(webView.CoreWebView2);
            return selected;
        }

        /// <summary>
        /// Any kind other than "video" scans audio extensions. Each library folder is walked
        /// recursively, and every match becomes one JSON item whose "uri" points at the folder's
        /// virtual host. "granted" is true whenever any folder is configured, even if none exists.
        /// </summary>
        internal string ScanLibraryJson(string kind)
        {
            var audioExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".oga", ".flac", ".opus" };
            var videoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".mp4", ".webm", ".ogv", ".mov", ".mkv" };
            HashSet<string> allowed = kind == "video" ? videoExt : audioExt;
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (string folder in config.LibraryFolders.Where(Directory.Exists))
            {
                string host;
                // Folders missing from mappedFolders, such as those absent at the last remap, are
                // skipped because they have no host to serve them.
                if (!mappedFolders.TryGetValue(folder, out host)) continue;
                foreach (string file in EnumerateFilesCompat(folder))
                {
                    try
                    {
                        string ext = Path.GetExtension(file);
                        if (!allowed.Contains(ext)) continue;
                        // A file whose length cannot be read is still listed, with size 0.
                        long size = 0; try { size = new FileInfo(file).Length; } catch { }
                        string name = Path.GetFileName(file);
                        string title = Path.GetFileNameWithoutExtension(file);
                        string rel = GetRelativePathCompat(folder, file).Replace('\\', '/');
                        string playable = "https://" + host + "/" + EncodePath(rel);
                        if (!first) sb.Append(",");
                        first = false;
                        sb.Append("{");
                        sb.Append("\"id\":").Append(Program.JsonQuote("win:" + file)).Append(",");
                        sb.Append("\"uri\":").Append(Program.JsonQuote(playable)).Append(",");
                        sb.Append("\"name\":").Append(Program.JsonQuote(name)).Append(",");
                        sb.Append("\"title\":").Append(Program.JsonQuote(title)).Append(",");
                        sb.Append("\"type\":").Append(Program.JsonQuote(kind == "video" ? "video/*" : "audio/*")).Append(",");
                        sb.Append("\"size\":").Append(size.ToString()).Append(",");
                        sb.Append("\"path\":").Append(Program.JsonQuote(file)).Append(",");
                        sb.Append("\"relativePath\":").Append(Program.JsonQuote(rel));
                        sb.Append("}");
                    }
                    catch { }
                }
            }
            sb.Append("]");
            return "{\"supported\":true,\"granted\":" + (config.LibraryFolders.Count > 0 ? "true" : "false") + ",\"items\":" + sb.ToString() + "}";
        }

        internal string LibraryStatusJson()
        {
            bool any = config.LibraryFolders.Count > 0;
            return "{\"granted\":" + (any ? "true" : "false") + "}";
        }

        /// <summary>
        /// The result echoes the caller's relative path, not the full path, and any exception comes
        /// back as an error object holding its message.
        /// </summary>
        internal string UserDataReadJson(string path)
        {
            try
            {
                string full = Program.SafeUserDataPath(path);
                if (full == null) return "{\"ok\":false,\"error\":\"invalid path\"}";
                if (!File.Exists(full)) return "{\"ok\":false,\"error\":\"not found\"}";
                string text = File.ReadAllText(full, Encoding.UTF8);
                return "{\"ok\":true,\"path\":" + Program.JsonQuote(path) + ",\"content\":" + Program.JsonQuote(text) + "}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + Program.JsonQuote(ex.Message) + "}"; }
        }

        /// <summary>
        /// Creates missing parent folders and overwrites any existing file. Text is written as
        /// UTF-8 without a byte order mark, and null content gives an empty file.
        /// </summary>
        internal string UserDataWriteJson(string path, string content)
        {
            try
            {
                string full = Program.SafeUserDataPath(path);
                if (full == null) return "{\"ok\":false,\"error\":\"invalid path\"}";
                string dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(full, content ?? "", new UTF8Encoding(false));
                return "{\"ok\":true,\"path\":" + Program.JsonQuote(path) + "}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + Program.JsonQuote(ex.Message) + "}"; }
        }

        /// <summary>
        /// Lists only the direct children's names, without recursion. A folder that does not exist
        /// gives ok with empty lists rather than an error.
        /// </summary>
        internal string UserDataListJson(string path)
        {
            try
            {
                // Separators are trimmed at both ends, so an empty path, "/" or (on Windows) "\"
                // lists the data root.
                string dir = (path ?? "").Replace('/', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar);
                string full = Program.SafeUserDataPath(dir);
                if (full == null) return "{\"ok\":false,\"error\":\"invalid path\",\"files\":[],\"dirs\":[]}";
                if (!Directory.Exists(full)) return "{\"ok\":true,\"files\":[],\"dirs\":[]}";
                var files = Directory.GetFiles(full).Select(f => Program.JsonQuote(Path.GetFileName(f)));
                var dirs = Directory.GetDirectories(full).Select(d => Program.JsonQuote(Path.GetFileName(d)));
                return "{\"ok\":true,\"files\":[" + string.Join(",", files.ToArray()) + "],\"dirs\":[" + string.Join(",", dirs.ToArray()) + "]}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + Program.JsonQuote(ex.Message) + ",\"files\":[],\"dirs\":[]}"; }
        }

        /// <summary>
        /// A path naming a file deletes that file, and one naming a folder deletes the folder with
        /// its contents. A path that names nothing still gives ok.
        /// </summary>
        internal string UserDataDeleteJson(string path)
        {
            try
            {
                string full = Program.SafeUserDataPath(path);
                if (full == null) return "{\"ok\":false,\"error\":\"invalid path\"}";
                if (File.Exists(full)) File.Delete(full);
                else if (Directory.Exists(full)) Directory.Delete(full, true);
                return "{\"ok\":true}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + Program.JsonQuote(ex.Message) + "}"; }
        }

        /// <summary>
        /// Path.GetFileName drops any folders, so "clips/take1.webm" is saved as "take1.webm", and
        /// a blank name falls back to the default. Everything up to the first comma is removed, so
        /// "data:audio/webm;base64,AAAA" decodes "AAAA". Invalid base64 throws and becomes an error
        /// result, and an existing file with the same name is overwritten.
        /// </summary>
        internal string SaveRecordingJson(string name, string dataUrl)
        {
            try
            {
                string fileName = Path.GetFileName((name ?? "RiaMusic-recording.webm").Trim());
                if (string.IsNullOrEmpty(fileName)) fileName = "RiaMusic-recording.webm";
                string base64 = dataUrl ?? "";
                int idx = base64.IndexOf(',');
                if (idx >= 0) base64 = base64.Substring(idx + 1);
                byte[] bytes = Convert.FromBase64String(base64);
                string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RiaMusic");
                try { Directory.CreateDirectory(downloads); } catch { }
                string path = Path.Combine(downloads, fileName);
                File.WriteAllBytes(path, bytes);
                // The file is served through the recordings host mapped in InitAsync, with the
                // name escaped as one URI segment.
                string playableUri = "https://" + Program.RecordingsHost + "/" + Uri.EscapeDataString(fileName);
                return "{\"ok\":true,\"path\":" + Program.JsonQuote(path) + ",\"playableUri\":" + Program.JsonQuote(playableUri) + ",\"name\":" + Program.JsonQuote(fileName) + "}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"error\":" + Program.JsonQuote(ex.Message) + "}"; }
        }

        /// <summary>
        /// Yields a folder's own files first, then walks each subfolder depth first. Results are
        /// produced lazily as the caller iterates.
        /// </summary>
        private static IEnumerable<string> EnumerateFilesCompat(string folder)
        {
            // Each folder is listed on its own, so a subfolder that cannot be read is skipped and
            // the rest of the library is still scanned.
            string[] files = new string[0], dirs = new string[0];
            try { files = Directory.GetFiles(folder); dirs = Directory.GetDirectories(folder); } catch { }
            foreach (string file in files) yield return file;
            foreach (string dir in dirs) foreach (string file in EnumerateFilesCompat(dir)) yield return file;
        }

        private static string GetRelativePathCompat(string basePath, string path)
        {
            try
            {
                // The trailing separator makes the Uri treat the base as a folder, so C:\M\x\y.mp3
                // against C:\M gives "x\y.mp3". Unescaping undoes the %20 and similar codes that
                // MakeRelativeUri adds.
                string basePathFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                Uri baseUri = new Uri(basePathFull);
                Uri fullUri = new Uri(full);
                string rel = Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString());
                return rel.Replace('/', Path.DirectorySeparatorChar);
            }
            catch { return Path.GetFileName(path); }
        }

        /// <summary>
        /// Escapes each segment on its own and keeps the slashes, so "Live Set/a#b.mp3" becomes
        /// "Live%20Set/a%23b.mp3".
        /// </summary>
        private static string EncodePath(string rel)
        {
            string[] parts = rel.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>
        /// A missing or unreadable file gives an empty config. Values repeated without regard to
        /// case are kept once.
        /// </summary>
        private ShellConfig LoadConfig()
        {
            try
            {
                string path = Program.ConfigPath();
                if (File.Exists(path))
                {
                    string text = File.ReadAllText(path);
                    // simple parse for LibraryFolders array of strings
                    var cfg = new ShellConfig();
                    // Every quoted string in the file is examined. Only values that look like
                    // drive paths (":\"), UNC paths ("\\") or paths rooted at "/" are kept, so the
                    // key name "LibraryFolders" is never taken as a folder.
                    var matches = System.Text.RegularExpressions.Regex.Matches(text, "\"([^\"]+)\"");
                    foreach (System.Text.RegularExpressions.Match m in matches)
                    {
                        // Turns the doubled backslashes that JsonQuote wrote in SaveConfig back
                        // into single ones, so "D:\\\\Music" reads back as D:\Music.
                        string v = m.Groups[1].Value.Replace("\\\\", "\\");
                        if (v.Contains(":\\") || v.StartsWith("\\\\") || v.StartsWith("/"))
                        {
                            if (!cfg.LibraryFolders.Contains(v, StringComparer.OrdinalIgnoreCase)) cfg.LibraryFolders.Add(v);
                        }
                    }
                    return cfg;
                }
            }
            catch { }
            return new ShellConfig();
        }

        /// <summary>
        /// Rewrites the whole list each time. Errors are ignored, so a change that cannot be
        /// written lasts only for this session.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"LibraryFolders\":[");
                for (int i = 0; i < config.LibraryFolders.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(Program.JsonQuote(config.LibraryFolders[i]));
                }
                sb.Append("]}");
                File.WriteAllText(Program.ConfigPath(), sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Defines window.RiaBridge only once per document. Its call helper returns null when the
        /// host object, the method or the call fails, parses string results as JSON and returns
        /// unparsable strings raw. Each bridge method falls back to a default object, pickFolder
        /// rescans audio after a pick, and a "ria-bridge-ready" event tells the page the bridge is
        /// ready.
        /// </summary>
        private static string BridgeShimScript()
        {
            return @"
(() => {
  if (window.RiaBridge) return;
  const host = () => (window.chrome && window.chrome.webview && window.chrome.webview.hostObjects) ? window.chrome.webview.hostObjects.riaNative : null;
  const call = async (name, ...args) => {
    const h = host(); if (!h || !h[name]) return null;
    try {
      const v = await h[name].apply(h, args);
      if (typeof v === 'string') { try { return JSON.parse(v); } catch { return v; } }
      return v;
    } catch (e) { return null; }
  };
  window.RiaBridge = {
    platform: () => 'windows',
    appVersion: () => '1.0.0',
    capabilities: () => ({ native: true, platform: 'windows', scanMedia: true, pickAudio: false, pickVideo: false, pickFolder: true, persistUri: true, userData: true }),
    getMediaPermissionStatus: async () => (await call('LibraryStatus')) || { granted: false },
    requestMediaPermission: async (kind) => { const picked = await call('PickLibraryFolder'); return { granted: !!picked, kind: kind||'audio', folder: picked || null }; },
    scanMedia: async (kind) => (await call('ScanLibrary', kind || 'audio')) || { supported: true, granted: false, items: [] },
    pickFolder: async () => {
      const picked = await call('PickLibraryFolder');
      if (!picked) return null;
      const scan = await call('ScanLibrary', 'audio');
      return { files: (scan && scan.items) || [], items: (scan && scan.items) || [], name: picked };
    },
    resolvePlayableUri: (uri) => uri,
    saveRecording: async (name, data) => (await call('SaveRecording', name || '', data || '')) || null,
    userDataRead: async (path) => (await call('UserDataRead', path || '')) || { ok: false, error: 'unavailable' },
    userDataWrite: async (path, content) => (await call('UserDataWrite', path || '', content == null ? '' : String(content))) || { ok: false, error: 'unavailable' },
    userDataList: async (path) => (await call('UserDataList', path || '')) || { ok: false, files: [], dirs: [] },
    userDataDelete: async (path) => (await call('UserDataDelete', path || '')) || { ok: false, error: 'unavailable' }
  };
  window.dispatchEvent(new CustomEvent('ria-bridge-ready', { detail: { platform: 'windows' } }));
})();
";
        }
    }
}
