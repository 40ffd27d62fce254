/*
 * Outlook COM add-in that builds a MailTuck ribbon group for the explorer, compose and read
 * windows, and opens one task pane per Outlook window, reusing it on later clicks. Windows are
 * matched by COM identity, so the same Outlook window found through different wrappers maps to the
 * same pane. When a single sent message is open or selected, a ReplyBinding ties replies made from
 * it back to the original through NativeStore. ItemSend asks the store to prepare each outgoing
 * mail and cancels the send if that throws. The plain classes at the end hold folder, move and job
 * data.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Exception = System.Exception;

namespace MailTuck {
    [ComVisible(true), Guid("BBE84575-FF36-4CC9-8AF3-3A3A226A35B1"), ProgId("MailTuck.Classic"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed partial class Addin : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer {
        internal static Addin Instance;
        internal Microsoft.Office.Interop.Outlook.Application App;
        NativeStore store;
        System.Windows.Forms.Timer deferredStartup;
        ICTPFactory factory;
        Inspectors inspectors;
        Explorers explorers;
        /// <summary>
        /// Each entry belongs to one window; Show adds one only when no existing pane's window
        /// matches through SameWindow.
        /// </summary>
        readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();
        readonly List<Explorer> watchedExplorers = new List<Explorer>();
        readonly List<Inspector> watchedInspectors = new List<Inspector>();
        internal NativeStore Store {
            // Created on first use from App, so App must already be set by then.
            get { if (store == null) store = new NativeStore(App); return store; }
        }
        void DeferredStartupTick(object sender, EventArgs args) {
            // Stopping and disposing before any other work makes this a one-shot tick.
            deferredStartup.Stop(); deferredStartup.Dispose(); deferredStartup = null;
            try { Store.StartUpdater(); } catch (Exception e) { Log(e); }
        }
        readonly Dictionary<object, ReplyBinding> replyBindings = new Dictionary<object, ReplyBinding>();
        void WatchReply(object window) {
            // Any earlier binding for this window is disposed first, so a window holds at most one
            // binding.
            ReplyBinding old; if (replyBindings.TryGetValue(window, out old)) { old.Dispose(); replyBindings.Remove(window); }
            MailItem mail = null;
            try {
                var inspector = window as Inspector; var explorer = window as Explorer;
                if (inspector != null) mail = inspector.CurrentItem as MailItem;
                else if (explorer != null) { Selection sel = explorer.Selection; try { if (sel.Count == 1) mail = sel[1] as MailItem; } finally { NativeStore.Release(sel); } }
                // Clearing mail after handing it to the binding keeps the finally block from
                // releasing the object the binding now holds.
                if (mail != null && mail.Sent) { replyBindings[window] = new ReplyBinding(mail); mail = null; }
            } finally { NativeStore.Release(mail); }
        }

        sealed partial class ReplyBinding : IDisposable {
            readonly MailItem mail;
            /// <summary>
            /// Any MailItem response is linked to the bound original; cancel is never set, so the
            /// reply always goes ahead.
            /// </summary>
            void Reply(object response, ref bool cancel) { try { var item = response as MailItem; if (item != null) NativeStore.LinkReply(mail, item); } catch (Exception e) { Log(e); } }
        }
        internal static bool SameWindow(object a, object b) {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            IntPtr ua = IntPtr.Zero, ub = IntPtr.Zero;
            // Separate runtime wrappers can front the same COM object, so identity is decided by
            // IUnknown pointers. Each pointer adds a reference, which the finally block releases.
            try { ua = Marshal.GetIUnknownForObject(a); ub = Marshal.GetIUnknownForObject(b); return ua == ub; }
            finally { if (ua != IntPtr.Zero) Marshal.Release(ua); if (ub != IntPtr.Zero) Marshal.Release(ub); }
        }
        void SelectionChanged(Explorer explorer) {
            try {
                // Only panes hosted in this explorer switch to the "selection" view, and the reply
                // binding is then refreshed for the new selection.
                foreach (CustomTaskPane pane in panes) { Pane content = pane.ContentControl as Pane; if (content != null && SameWindow(content.Window, explorer)) content.Navigate("selection"); }
                WatchReply(explorer);
            } catch (Exception e) { Log(e); }
        }
        /// <summary>
        /// Parent of the assembly's folder; an assembly in ...\MailTuck\bin resolves to
        /// ...\MailTuck.
        /// </summary>
        internal static string Root { get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Addin).Assembly.Location), "..")); } }

        public void CTPFactoryAvailable(ICTPFactory available) { factory = available; }
        public string GetCustomUI(string ribbonId) {
            Trace("Ribbon: " + ribbonId);
            // Explorer maps to TabMail, Compose to TabNewMailMessage, and anything else to
            // TabReadMessage.
            string tab = ribbonId == "Microsoft.Outlook.Explorer" ? "TabMail" : ribbonId == "Microsoft.Outlook.Mail.Compose" ? "TabNewMailMessage" : "TabReadMessage";
            // Any ribbon id outside the three handled ones gets null and no MailTuck group.
            if (ribbonId != "Microsoft.Outlook.Explorer" && ribbonId != "Microsoft.Outlook.Mail.Compose" && ribbonId != "Microsoft.Outlook.Mail.Read") return null;
            // Each button's onAction names one of the public methods below, which Office calls
            // with the control's window as Context.
            return "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><ribbon><tabs><tab idMso=\"" + tab + "\"><group id=\"MailTuckClassic\" label=\"MailTuck\"><button id=\"MailTuckOpen\" label=\"File in\" imageMso=\"MoveToFolder\" size=\"large\" onAction=\"OpenPane\"/><button id=\"MailTuckGo\" label=\"Go to folder\" onAction=\"GoToPane\"/><button id=\"MailTuckUndo\" label=\"Undo\" onAction=\"UndoPane\"/><button id=\"MailTuckSettings\" label=\"Settings\" onAction=\"SettingsPane\"/></group></tab></tabs></ribbon></customUI>";
        }
        public void OpenPane(IRibbonControl control) { Show(control.Context, "filein"); }
        public void GoToPane(IRibbonControl control) { Show(control.Context, "goto"); }
        public void UndoPane(IRibbonControl control) { Show(control.Context, "undo"); }
        public void SettingsPane(IRibbonControl control) { Show(control.Context, "settings"); }
        internal void Show(object window, string action) {
            try {
                WatchReply(window);
                if (factory == null) throw new InvalidOperationException("Outlook has not supplied the task pane factory. Restart Outlook after installing MailTuck Classic.");
                // An existing pane for this window is shown and navigated, and the method returns
                // so no second pane is created.
                foreach (CustomTaskPane pane in panes) { Pane content = pane.ContentControl as Pane; if (content != null && SameWindow(content.Window, window)) { pane.Visible = true; content.Navigate(action); return; } }
                CustomTaskPane task = factory.CreateCTP("MailTuck.Classic.Pane", "MailTuck", window);
                task.Width = 360; task.DockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;
                // Initialize runs before the pane is tracked or made visible, so navigation starts
                // with the window and action set.
                Pane created = (Pane)task.ContentControl; created.Initialize(this, window, action);
                panes.Add(task); task.Visible = true;
            } catch (Exception e) { Log(e); MessageBox.Show(e.Message, "MailTuck", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        void CloseWindow(object window) {
            ReplyBinding oldBinding; if (replyBindings.TryGetValue(window, out oldBinding)) { oldBinding.Dispose(); replyBindings.Remove(window); }
            // Iterates over a copy because matching panes are removed from the list inside the
            // loop.
            foreach (CustomTaskPane pane in panes.ToArray()) {
                try {
                    Pane content = pane.ContentControl as Pane;
                    // Each pane has its own try, so a failure on one does not stop the others from
                    // closing.
                    if (content != null && SameWindow(content.Window, window)) { content.Dispose(); pane.Delete(); panes.Remove(pane); }
                } catch (Exception e) { Log(e); }
            }
        }
        void ItemSend(object item, ref bool cancel) {
            try {
                MailItem mail = item as MailItem;
                if (mail != null) Store.PrepareSend(mail);
            } catch (Exception e) {
                // Cancelling the send keeps the message from leaving if its destination could not
                // be saved. Items that are not MailItem pass through untouched.
                cancel = true;
                Log(e);
                MessageBox.Show("The MailTuck destination could not be saved. Your message has not been sent.\n\n" + e.Message, "MailTuck", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public void OnDisconnection(int mode, ref Array custom) { Cleanup(); }
        /// <summary>
        /// Disconnection and shutdown both run Cleanup, so Cleanup can run twice in one session.
        /// </summary>
        public void OnBeginShutdown(ref Array custom) { Cleanup(); }
        public void OnStartupComplete(ref Array custom) { }
        public void OnAddInsUpdate(ref Array custom) { }

        static readonly object logLock = new object();
        internal static void Trace(string stage) {
            // The entry is built on the calling thread, so its timestamp is the call time even if
            // the pool writes it later.
            string entry = DateTime.UtcNow.ToString("o") + " " + typeof(Addin).Assembly.GetName().Version + " " + stage;
            ThreadPool.QueueUserWorkItem(delegate { WriteLog("classic-startup.log", entry); });
        }
        static void WriteLog(string file, string text) {
            // Any failure to create the folder or append is swallowed, so logging never throws
            // into its callers.
            try {
                // Writes from pool threads and from Log share one lock, so their lines are not
                // interleaved.
                lock (logLock) {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailTuck");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, file), text + Environment.NewLine);
                }
            } catch { }
        }
        internal static void Log(Exception e) {
            // Only the exception type and message are written, without a stack trace.
            WriteLog("classic-errors.log", DateTime.UtcNow.ToString("o") + " " + e.GetType().Name + ": " + e.Message);
        }
    }

    public sealed class FolderInfo {
        public string id, path, storeId, mailbox, relativePath;
        /// <summary>
        /// Folders count as learnable unless set otherwise.
        /// </summary>
        public bool learnable = true;
    }
    public sealed class NativeMove {
        public string id, from, to, beforeId;
        public bool restored;
    }
    public sealed class NativeJob {
        /// <summary>
        /// Each job gets a 32-character hyphen-free GUID id and starts in the "waiting" state with
        /// an empty error.
        /// </summary>
        public string id = Guid.NewGuid().ToString("N"), subject, folderId, sentFolder, state = "waiting", error = "";
        public long created;
        public string[] originals = new string[0];
        public List<NativeMove> moves = new List<NativeMove>();
        /// <summary>
        /// JavaScriptSerializer skips this field, so the message object is not written out with the
        /// job.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore] public object message;
    }
}
