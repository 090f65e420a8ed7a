// Stand-in for Microsoft Edge WebView2, which runs only on Windows. Windows builds take the real
// package Microsoft.Web.WebView2; other builds take this one. It holds only the types and members
// that the shell uses, under their real names, and does the browser's part plainly: a virtual
// host maps https://HOST/PATH to a file under its folder, a navigation shows the URL and that
// file as plain text (no rendering), and the scripts given to
// AddScriptToExecuteOnDocumentCreatedAsync run in a fresh Jint engine whose global object is
// window. While the program runs, each line on standard input is run as script in the current
// page and its result is printed as one line of JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Acornima.Ast;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        // The page's window: events, fetch, media devices, location and the host objects, each
        // handed the native side it needs.
        private const string WindowScript = @"
((print, fetchStatus, allowed, hostObjects) => {
  globalThis.window = globalThis;
  const listeners = {};
  window.CustomEvent = function (type, init) { this.type = String(type); this.detail = init && init.detail !== undefined ? init.detail : null; };
  window.addEventListener = (type, listener) => { (listeners[type] = listeners[type] || []).push(listener); };
  window.dispatchEvent = (event) => {
    print('event ' + event.type + ' ' + JSON.stringify(event.detail));
    (listeners[event.type] || []).slice().forEach(listener => listener.call(window, event));
    return true;
  };
  window.fetch = async (url) => { const status = fetchStatus(String(url)); return { ok: status === 200, status: status, url: String(url) }; };
  window.navigator = {
    mediaDevices: {
      getUserMedia: async (constraints) => {
        const kinds = [['audio', 'Microphone'], ['video', 'Camera']].filter(k => constraints && constraints[k[0]]).map(k => k[1]);
        for (const kind of kinds) if (!allowed(kind)) throw Object.assign(new Error(kind + ' permission denied'), { name: 'NotAllowedError' });
        return { active: true };
      }
    },
    // There is no location device here: an allowed request gets the position 0, 0.
    geolocation: {
      getCurrentPosition: (success, error) => {
        if (allowed('Geolocation')) { if (success) success({ coords: { latitude: 0, longitude: 0, accuracy: 0 }, timestamp: Date.now() }); }
        else if (error) error({ code: 1, message: 'User denied Geolocation' });
      }
    }
  };
  window.chrome = { webview: { hostObjects: hostObjects } };
})";

        private readonly Control control;
        private readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
        private readonly List<string> scripts = new List<string>();
        private Engine page;
        private Thread console;
        private string url;

        internal CoreWebView2(Control control) { this.control = control; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            folders[hostName] = folderPath;
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            hostObjects[name] = rawObject;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>The file that https://HOST/PATH stands for, or null when HOST is not mapped.</summary>
        internal string Resolve(string address)
        {
            Uri uri;
            string path;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !folders.TryGetValue(uri.Host, out path)) return null;
            foreach (string segment in uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path = Path.Combine(path, Uri.UnescapeDataString(segment));
            }
            return path;
        }

        /// <summary>Opens a fresh page at the address and runs the document scripts in order. Returns what the control shows.</summary>
        internal string Navigate(string address)
        {
            url = address;
            page = new Engine();
            JsObject objects = new JsObject(page);
            foreach (KeyValuePair<string, object> pair in hostObjects) objects.Set(pair.Key, JsValue.FromObject(page, pair.Value));
            page.Invoke(page.Evaluate(WindowScript), new Action<string>(Console.WriteLine),
                new Func<string, int>(a => File.Exists(Resolve(a)) ? 200 : 404), new Func<string, bool>(Allowed), objects);
            foreach (string script in scripts)
            {
                try { page.Execute(script); }
                catch (Exception ex) { Console.WriteLine(ErrorJson(ex)); }
            }
            // The console starts once the first page is open and the control's message loop runs,
            // so no line runs before the document scripts or while the form is still loading.
            if (console == null)
            {
                console = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) Console.WriteLine(Evaluate(line));
                });
                console.IsBackground = true;
                control.BeginInvoke(new Action(console.Start));
            }
            string file = Resolve(address);
            return address + Environment.NewLine + (File.Exists(file) ? file : "not found");
        }

        /// <summary>
        /// Runs one line of script in the current page, awaits a promise that it gives, and answers
        /// the result as one line of JSON ({"error":…} when it throws). A line that is no
        /// expression runs as a script of statements.
        /// </summary>
        public string Evaluate(string line)
        {
            try
            {
                Prepared<Script> script;
                try { script = Engine.PrepareScript("(async () => (" + line + "\n))()"); }
                catch (ScriptPreparationException) { script = Engine.PrepareScript(line); }
                JsValue result = page.Evaluate(script).UnwrapIfPromise();
                return result.IsUndefined() ? "null" : new JsonSerializer(page).Serialize(result).ToString();
            }
            catch (Exception ex) { return ErrorJson(ex); }
        }

        private string ErrorJson(Exception ex)
        {
            return "{\"error\":" + new JsonSerializer(page ?? new Engine()).Serialize(ex.Message) + "}";
        }

        // PermissionRequested is raised on the UI thread, as the real control does.
        private bool Allowed(string kind)
        {
            CoreWebView2PermissionRequestedEventArgs args = new CoreWebView2PermissionRequestedEventArgs
            {
                Uri = url,
                PermissionKind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), kind)
            };
            Action raise = () => PermissionRequested?.Invoke(this, args);
            if (control.InvokeRequired) control.Invoke(raise);
            else raise();
            return args.State == CoreWebView2PermissionState.Allow;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                if (CoreWebView2 == null) return;
                Text = CoreWebView2.Navigate(value.AbsoluteUri);
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
