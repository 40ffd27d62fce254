using MailTuck;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public sealed class AddinTests : IDisposable {
    readonly ApplicationClass app = new ApplicationClass();
    readonly CTPFactory factory = new CTPFactory();
    readonly Addin addin = new Addin();
    readonly ExplorerClass main;
    readonly MailItemClass first, second;
    public AddinTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        main = (ExplorerClass)app.ActiveExplorer();
        first = app.Deliver("First"); second = app.Deliver("Second");
        Array custom = null; addin.OnConnection(app, 1, addin, ref custom); addin.CTPFactoryAvailable(factory);
    }
    public void Dispose() { Array custom = null; addin.OnBeginShutdown(ref custom); addin.OnDisconnection(0, ref custom); }
    FolderClass Folder(string path) => app.AllFolders().First(f => f.FolderPath == "\\\\you@example.com\\" + path);
    /// <summary>
    /// Every call passes one argument; methods that take none get an empty key with a null value.
    /// </summary>
    async Task<T> Call<T>(string method, object window, string key = "", object value = null) => (T)await addin.Store.Call(method, new Dictionary<string, object> { { key, value } }, window);
    Task<NativeJob> FileIn(object window) => Call<NativeJob>("file", window, "folderId", Folder("Inbox\\Projects").EntryID);

    [Fact]
    public void RibbonIsOnMailWindowsOnly() {
        // Split('"')[3] is the second quoted value in the returned XML. A contact window gets no
        // XML, hence null.
        Assert.Equal(new[] { "TabMail", "TabReadMessage", "TabNewMailMessage", null }, new[] { "Explorer", "Mail.Read", "Mail.Compose", "Contact" }.Select(r => addin.GetCustomUI("Microsoft.Outlook." + r)?.Split('"')[3]));
    }
    [Fact]
    public void OnePanePerWindowClosedWithIt() {
        addin.OpenPane(new RibbonControl { Context = main }); addin.UndoPane(new RibbonControl { Context = main });
        first.Display(); var read = (_Inspector)app.ActiveWindow();
        addin.GoToPane(new RibbonControl { Context = read });
        // Two clicks on the main window leave one pane, whose action the second click set. The
        // read window gets its own pane, making two.
        Assert.Equal(new[] { "undo", "goto" }, factory.Panes.Select(p => typeof(Pane).GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p.ContentControl)));
        read.Close(OlInspectorClose.olDiscard);
        Assert.Same(main, factory.Panes.Single().Window);
    }
    [Fact]
    public async Task FoldersOfEveryMailbox() {
        // Each label is the first letter of the mailbox name, the path under the mailbox, and "!"
        // when the folder is not learnable. The archive's Deleted Items has no "!" because only
        // the default store's folders are skipped.
        Assert.Equal("y:Inbox y:Inbox\\Projects y:Sent Items y:Deleted Items! y:Drafts! y:Outbox! y:Junk Email! A:Deleted Items", string.Join(" ", (await Call<List<FolderInfo>>("folders", main)).Select(f => f.mailbox[0] + ":" + f.relativePath + (f.learnable ? "" : "!"))));
    }
    [Fact]
    public async Task FileAndUndoSurviveInANewStore() {
        main.Select(first, second);
        Assert.Equal(new[] { "First", "Second" }, (await Call<Dictionary<string, object>>("state", main))["selection"]);
        var job = await FileIn(main);
        Assert.Equal(new[] { first, second }, Folder("Inbox\\Projects").Contents); Assert.Equal(2, job.moves.Count);
        await Call<NativeJob>("undo", main, "jobId", job.id);
        Assert.Equal(2, Folder("Inbox").Contents.Count); Assert.True(job.moves.All(m => m.restored));
        // A second store reads jobs.json from the same folder, so the undone job outlives the
        // first store.
        Assert.Equal("undone", ((List<NativeJob>)((Dictionary<string, object>)await new NativeStore(app).Call("state", null, main))["jobs"]).Single().state);
    }
    [Fact]
    public async Task FileFailures() {
        Assert.Equal("Select a message first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => FileIn(main))).Message);
        // With second gone from the Inbox's contents, its Move throws after first has moved. The
        // job fails with one move, which undo then reverses.
        main.Select(first, second); Folder("Inbox").Contents.Remove(second);
        var job = await FileIn(main);
        Assert.Equal("The item has been moved or deleted.", job.error); Assert.Equal("failed", job.state);
        await Call<NativeJob>("undo", main, "jobId", job.id);
        Assert.Same(Folder("Inbox"), first.Folder);
    }
    [Fact]
    public async Task GotoFromAReadWindow() {
        first.Display();
        await Call<bool>("goto", app.ActiveWindow(), "folderId", Folder("Sent Items").EntryID);
        Assert.Same(Folder("Sent Items"), main.CurrentFolder);
    }
    [Fact]
    public async Task ReplyFiledOnceSent() {
        main.Select(first);
        MailItem reply = ((_MailItem)first).Reply(); reply.Display(); object compose = app.ActiveWindow();
        var job = await FileIn(compose);
        var state = await Call<Dictionary<string, object>>("state", compose);
        Assert.True((bool)state["compose"]); Assert.Equal(job.folderId, state["destination"]);
        reply.Send();
        // Sending lands the reply in Sent Items, which runs the job: the sent copy and First, the
        // message it answers, both end up in Projects.
        Assert.Equal(new[] { "First", "RE: First" }, Folder("Inbox\\Projects").Contents.Select(m => m.Subject).OrderBy(s => s)); Assert.Equal("done", job.state);
    }
    [Fact]
    public async Task SendWithoutJobOrFolder() {
        MailItem plain = ((_MailItem)first).Reply(); plain.Display(); plain.Send();
        Assert.Equal("RE: First", Folder("Sent Items").Contents.Single().Subject);
        MailItem reply = ((_MailItem)second).Reply(); reply.Display();
        await FileIn(app.ActiveWindow());
        // The Inbox's list of subfolders is emptied, removing Projects, so PrepareSend's lookup of
        // the waiting job's destination throws.
        Folder("Inbox").Clear();
        Assert.Throws<COMException>(() => addin.Store.PrepareSend(reply));
    }
    [Fact]
    public async Task Settings() {
        await Call<bool>("settings", main, "updates", false);
        Assert.False((bool)(await Call<Dictionary<string, object>>("state", main))["updates"]);
        await Call<bool>("settings", main, "updates", true);
        Assert.False(File.Exists(Path.Combine(addin.Store.DirectoryPath, "updates", "disabled")));
    }
    [Fact]
    public void Updater() {
        string bin = AppDomain.CurrentDomain.BaseDirectory, updates = Path.Combine(addin.Store.DirectoryPath, "updates"), status = Path.Combine(updates, "status.txt"), origin = "http://127.0.0.1:" + new Random().Next(20000, 60000);
        byte[] setup = File.ReadAllBytes(Path.Combine(bin, "Setup.exe"));
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(setup)).Replace("-", "");
        var server = new HttpListener(); server.Prefixes.Add(origin + "/"); server.Start();
        new Thread(() => {
            for (HttpListenerContext context; (context = server.GetContext()) != null; context.Response.Close()) {
                // Paths ending in .json get a manifest naming version 2.0.0 and the current hash;
                // every other request gets the setup bytes. The lambda reads hash at each request,
                // so changing it later changes the manifest.
                byte[] body = context.Request.Url.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes("{\"version\":\"2.0.0\",\"sha256\":\"" + hash + "\"}") : setup;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("MAILTUCK_UPDATE_ORIGIN", origin);
        addin.Store.StartUpdater();
        // Waits up to 300 × 100 ms, 30 seconds, for the updater started by the store to report an
        // update.
        for (int i = 0; i < 300 && !(File.Exists(status) && File.ReadAllText(status).StartsWith("Updated")); i++) Thread.Sleep(100);
        Assert.Equal("Updated to 2.0.0", File.ReadAllText(status));
        // Each run starts without the last-check file, passes version 1.0.0 as its argument, and
        // returns the program's exit code.
        Func<int> update = () => { File.Delete(Path.Combine(updates, "last-check")); var process = Process.Start(new ProcessStartInfo(Path.Combine(bin, "MailTuck.Update.exe"), "1.0.0") { UseShellExecute = false }); process.WaitForExit(); return process.ExitCode; };
        hash = new string('0', 64);
        // After the hash change, the run must exit 1, report the failed integrity check in
        // status.txt, and keep no downloaded installer.
        Assert.Equal(1, update()); Assert.Equal("Update check: Update integrity check failed.", File.ReadAllText(status)); Assert.False(File.Exists(Path.Combine(updates, "MailTuck-2.0.0.exe")));
        server.Stop(); File.WriteAllText(Path.Combine(updates, "disabled"), "");
        // With the server stopped and the disabled marker written, the run must still exit 0.
        Assert.Equal(0, update());
    }
}
