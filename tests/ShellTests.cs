// The shell's features, each run through page script in the running program:
// Program.Main shows MainForm, InitAsync runs on the WebView2 stand-in, and window.RiaBridge
// reaches RiaNativeHost as it does in the browser. Every path here is under HOME, so .ci/run
// points HOME at a fresh temporary folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace RiaMusicShell.Tests
{
    /// <summary>The program, started as its entry point starts it, on its own UI thread.</summary>
    sealed class Shell : IDisposable
    {
        /// <summary>
        /// The three paths are computed once, when the class is first used, so every Shell in a
        /// test run shares them. Config is the file that each constructor overwrites before the
        /// program starts.
        /// </summary>
        internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiaMusic");
        internal static readonly string Config = Path.Combine(Data, "windows-shell.json");
        /// <summary>
        /// Console output is redirected into this writer. Tests search it for bridge events, and
        /// the startup error message includes it so a failed start shows its own output.
        /// </summary>
        internal readonly StringWriter Output = new StringWriter();
        internal MainForm Form;
        internal WebView2 View;
        /// <summary>
        /// This thread runs Main and its message loop. Dispose joins it, so it ends only after the
        /// form has closed and Main has returned.
        /// </summary>
        private readonly Thread ui;

        /// <summary>Starts with windows-shell.json listing these library folders, or with none.</summary>
        internal Shell(params string[] libraryFolders)
        {
            Directory.CreateDirectory(Data);
            // The file is rewritten before every start, so folders from an earlier test never
            // carry over. With no arguments it holds {"LibraryFolders":[]}; with one folder,
            // "/h/Music", it holds {"LibraryFolders":["/h/Music"]}.
            File.WriteAllText(Config, "{\"LibraryFolders\":[" + string.Join(",", libraryFolders.Select(f => "\"" + f + "\"")) + "]}");
            // The redirect happens before the program starts, so startup messages are captured
            // too. Console.SetOut is process-wide, so the newest Shell's writer receives all
            // output.
            Console.SetOut(Output);
            // The assembly's entry point is invoked, so the program starts exactly as its own
            // launch would. Main keeps this thread busy until the form closes.
            ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
            // WinForms and its dialogs need a single-threaded apartment, and the apartment state
            // must be set before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // The page is open once InitAsync has set Source; a failed start never sets it. Mono runs
            // an Invoke on the caller's thread while the form loads, so BeginInvoke waits for the loop.
            for (int i = 0; View == null; i++)
            {
                // 1200 passes of 50 ms give the page about a minute to open before the test fails.
                if (i == 1200) throw new InvalidOperationException("the page never opened: " + Output);
                Thread.Sleep(50);
                // The form is looked up again on every pass, because Main may not have shown it
                // yet.
                Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                // BeginInvoke needs the form's handle, so the check waits until the handle exists.
                if (Form == null || !Form.IsHandleCreated) continue;
                // EndInvoke blocks until the delegate has run on the UI thread, so View is either
                // set or still null when the loop condition is checked again.
                Form.EndInvoke(Form.BeginInvoke(new Action(() =>
                {
                    // Single also checks that the form holds exactly one WebView2.
                    WebView2 view = Form.Controls.OfType<WebView2>().Single();
                    if (view.Source != null) View = view;
                })));
            }
        }

        /// <summary>Runs a line of page script as the console does, on the caller's thread.</summary>
        internal string Run(string script) { return View.CoreWebView2.Evaluate(script); }

        /// <summary>
        /// Answers the folder dialog once it opens: the named folder under the home folder's node
        /// ("Personal" in Mono's dialog) and OK, or Cancel where name is null.
        /// </summary>
        internal Thread AnswerFolderDialog(string name)
        {
            // The dialog is modal and the script that opens it does not return until the dialog
            // closes. That is why the answer runs on its own thread, which the caller starts
            // before running that script. Each pass uses Invoke, so the dialog's controls are
            // touched only on the UI thread.
            Thread answer = new Thread(() =>
            {
                bool answered = false;
                while (!answered)
                {
                    Thread.Sleep(50);
                    Form.Invoke(new Action(() =>
                    {
                        // Any open form other than the main one is taken to be the dialog. If none
                        // is open yet, the delegate returns and the loop tries again after 50 ms.
                        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                        if (dialog == null) return;
                        if (name != null)
                        {
                            TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                            // The home node is the first child of the tree's first root. It is
                            // expanded so that its child folders exist before one is selected by
                            // its text.
                            TreeNode home = tree.Nodes[0].Nodes[0];
                            home.Expand();
                            tree.SelectedNode = home.Nodes.Cast<TreeNode>().Single(n => n.Text == name);
                        }
                        ((Button)(name != null ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
                        answered = true;
                    }));
                }
            });
            answer.Start();
            // Callers join this thread after their script returns, so the dialog is closed before
            // the next step runs.
            return answer;
        }

        /// <summary>
        /// Closing the form on its own thread ends Main, and the join waits for that. The next
        /// Shell therefore finds no leftover MainForm in OpenForms.
        /// </summary>
        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
            ui.Join();
        }
    }

    public class ShellTests
    {
        /// <summary>
        /// Creates a folder under the home folder. Each listed file is written with its own
        /// relative name as its content, and a nested name such as "Live Set/#1.flac" also creates
        /// its subfolder.
        /// </summary>
        private static string Folder(string name, params string[] files)
        {
            string folder = Path.Combine(Shell.Home, name);
            Directory.CreateDirectory(folder);
            foreach (string file in files)
            {
                string path = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return folder;
        }

        [Fact]
        public void StartOpensTheAppPageWithTheBridge()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal("RiaMusic", shell.Form.Text);
                Assert.Equal("https://riamusic.local/index.html", shell.View.Source.AbsoluteUri);
                // Script results come back JSON-encoded, which is why a string is compared
                // together with its quotes.
                Assert.Equal("\"object\"", shell.Run("typeof RiaBridge"));
                Assert.Contains("event ria-bridge-ready {\"platform\":\"windows\"}", shell.Output.ToString());
            }
        }

        [Fact]
        public void BridgeInfoDescribesTheWindowsShell()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal("[\"windows\",\"1.0.0\",true,true,\"https://lib0.riamusic.local/a.mp3\"]",
                    shell.Run("[RiaBridge.platform(), RiaBridge.appVersion(), RiaBridge.capabilities().pickFolder, RiaBridge.capabilities().userData, RiaBridge.resolvePlayableUri('https://lib0.riamusic.local/a.mp3')]"));
            }
        }

        [Fact]
        public void PickFolderAddsTheChosenFolderAndScansIt()
        {
            string folder = Folder("Picked", "song.mp3");
            using (Shell shell = new Shell())
            {
                Thread answer = shell.AnswerFolderDialog("Picked");
                Assert.Equal("[\"" + folder + "\",[\"https://lib0.riamusic.local/song.mp3\"]]",
                    shell.Run("(p => [p.name, p.items.map(i => i.uri)])(await RiaBridge.pickFolder())"));
                answer.Join();
                // The picked folder has been written back into the config file, so it becomes the
                // saved library list.
                Assert.Equal("{\"LibraryFolders\":[\"" + folder + "\"]}", File.ReadAllText(Shell.Config));

                // Cancelling the dialog opened by requestMediaPermission gives granted false and a
                // null folder.
                answer = shell.AnswerFolderDialog(null);
                Assert.Equal("{\"granted\":false,\"kind\":\"audio\",\"folder\":null}", shell.Run("await RiaBridge.requestMediaPermission('audio')"));
                answer.Join();
            }
        }

        [Fact]
        public void LibraryStatusIsNotGrantedWithoutFolders()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal("{\"granted\":false}", shell.Run("await RiaBridge.getMediaPermissionStatus()"));
            }
        }

        [Fact]
        public void ScanListsEachKindWithPlayableUris()
        {
            string music = Folder("Music", "a.mp3", "Live Set/#1.flac", "c.mp4", "notes.txt");
            // Run as any user but root, a subfolder that cannot be read is left out of the scan.
            Process.Start(new ProcessStartInfo("chmod", "000 \"" + Directory.CreateDirectory(Path.Combine(music, "Locked")).FullName + "\"") { UseShellExecute = false }).WaitForExit();
            using (Shell shell = new Shell(music))
            {
                // Items are sorted by relativePath so the order does not depend on how the files
                // are listed. The space and the # are percent-encoded ("Live Set/#1.flac" becomes
                // "Live%20Set/%231.flac"), and fetch checks that each URI is served. The .mp4 and
                // .txt files and the locked folder do not appear in the result.
                Assert.Equal("[[\"Live Set/#1.flac\",\"https://lib0.riamusic.local/Live%20Set/%231.flac\",true],[\"a.mp3\",\"https://lib0.riamusic.local/a.mp3\",true]]",
                    shell.Run("await Promise.all((await RiaBridge.scanMedia('audio')).items.sort((a, b) => a.relativePath < b.relativePath ? -1 : 1).map(async i => [i.relativePath, i.uri, (await fetch(i.uri)).ok]))"));
                Assert.Equal("[[\"c.mp4\",\"video/*\"]]", shell.Run("(await RiaBridge.scanMedia('video')).items.map(i => [i.name, i.type])"));
            }
            using (Shell shell = new Shell(Path.Combine(Shell.Home, "missing")))
            {
                // A listed folder that does not exist still reports granted, with an empty item
                // list.
                Assert.Equal("{\"supported\":true,\"granted\":true,\"items\":[]}", shell.Run("await RiaBridge.scanMedia('audio')"));
            }
        }

        [Fact]
        public void LibraryFolderIsKeptAcrossStarts()
        {
            string kept = Folder("Kept", "kept.mp3");
            using (Shell shell = new Shell(kept))
            {
                // A folder listed in the config counts as granted without any picking.
                Assert.Equal("[{\"granted\":true},[\"kept.mp3\"]]",
                    shell.Run("[await RiaBridge.getMediaPermissionStatus(), (await RiaBridge.scanMedia('audio')).items.map(i => i.name)]"));
            }
        }

        [Fact]
        public void AppDataWriteReadListAndDelete()
        {
            string data = Path.Combine(Shell.Data, "data");
            // The data folder is removed first because the RiaMusic folder under HOME lasts for
            // the whole run.
            if (Directory.Exists(data)) Directory.Delete(data, true);
            using (Shell shell = new Shell())
            {
                Assert.Equal("{\"ok\":true,\"path\":\"notes/a.txt\"}", shell.Run("await RiaBridge.userDataWrite('notes/a.txt', 'hello')"));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(data, "notes", "a.txt")));
                Assert.Equal("{\"ok\":true,\"path\":\"notes/a.txt\",\"content\":\"hello\"}", shell.Run("await RiaBridge.userDataRead('notes/a.txt')"));
                // Listing the root shows the notes directory and no loose files.
                Assert.Equal("{\"ok\":true,\"files\":[],\"dirs\":[\"notes\"]}", shell.Run("await RiaBridge.userDataList('')"));
                Assert.Equal("{\"ok\":true,\"files\":[\"a.txt\"],\"dirs\":[]}", shell.Run("await RiaBridge.userDataList('notes')"));
                // Deleting a directory removes it together with the file inside it.
                Assert.Equal("{\"ok\":true}", shell.Run("await RiaBridge.userDataDelete('notes')"));
                Assert.False(Directory.Exists(Path.Combine(data, "notes")));
            }
        }

        [Fact]
        public void AppDataRefusesPathsOutsideItsFolderAndReportsMissingFiles()
        {
            using (Shell shell = new Shell())
            {
                Assert.Equal("{\"ok\":false,\"error\":\"invalid path\"}", shell.Run("await RiaBridge.userDataWrite('../x', 'out')"));
                // A sibling folder whose name starts with "data" is refused as well, so the check
                // does not accept a path just because it shares the folder's name as a prefix.
                Assert.Equal("{\"ok\":false,\"error\":\"invalid path\"}", shell.Run("await RiaBridge.userDataWrite('../data2/x', 'out')"));
                Assert.False(File.Exists(Path.Combine(Shell.Data, "x")));
                Assert.Equal("{\"ok\":false,\"error\":\"not found\"}", shell.Run("await RiaBridge.userDataRead('missing.txt')"));
            }
        }

        [Fact]
        public void SaveRecordingWritesToDownloadsAndServesIt()
        {
            using (Shell shell = new Shell())
            {
                // The space in the file name is percent-encoded in playableUri, and fetching that
                // URI succeeds.
                Assert.Equal("[true,\"https://recordings.riamusic.local/take%201.webm\",true]",
                    shell.Run("(r => fetch(r.playableUri).then(f => [r.ok, r.playableUri, f.ok]))(await RiaBridge.saveRecording('take 1.webm', 'data:audio/webm;base64,AAEC/w=='))"));
                // The decoded bytes are written under Downloads/RiaMusic with the file name
                // unchanged.
                Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(Shell.Home, "Downloads", "RiaMusic", "take 1.webm")));
                // A data URL with invalid base64 gives ok false and a string error.
                Assert.Equal("[false,\"string\"]", shell.Run("(r => [r.ok, typeof r.error])(await RiaBridge.saveRecording('bad.webm', 'data:audio/webm;base64,@@'))"));
            }
        }

        [Fact]
        public void MediaAndLocationAreAllowedForTheAppAndLibraryPagesOnly()
        {
            const string microphone = "await navigator.mediaDevices.getUserMedia({ audio: true }).then(() => 'allowed', e => e.name)";
            using (Shell shell = new Shell(Folder("Music")))
            {
                Assert.Equal("\"allowed\"", shell.Run(microphone));
                Assert.Equal("\"allowed\"", shell.Run("await new Promise(done => navigator.geolocation.getCurrentPosition(() => done('allowed'), e => done(e.code)))"));
                Func<string, string> microphoneOn = url =>
                {
                    // Setting Source must happen on the control's thread. The microphone check
                    // then runs on the newly loaded page.
                    shell.View.Invoke(new Action(() => shell.View.Source = new Uri(url)));
                    return shell.Run(microphone);
                };
                Assert.Equal("\"allowed\"", microphoneOn("https://lib0.riamusic.local/"));
                // A host that only begins with riamusic.local is refused, so the page rule matches
                // the exact host rather than a prefix.
                Assert.Equal("\"NotAllowedError\"", microphoneOn("https://riamusic.local.example.com/"));
            }
        }
    }
}
