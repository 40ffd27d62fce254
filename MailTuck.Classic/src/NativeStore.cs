/*
 * Carries out what the add-in's page asks of Outlook and keeps a record of filing jobs. Call maps
 * a method name to one of these actions: listing folders, reporting state, filing, going to a
 * folder, undoing, or changing the update setting. Filing mail selected in a window moves it at
 * once. Filing from an unsent compose window leaves a waiting job instead; at send time,
 * PrepareSend stamps the job onto the message and watches its sent folder, so that Arrived can run
 * the job when the sent copy lands there. Every change is written to jobs.json, which the
 * constructor reads back.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Exception = System.Exception;

namespace MailTuck {
    sealed class NativeStore {
        const string Schema = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/";
        readonly Microsoft.Office.Interop.Outlook.Application app;
        /// <summary>
        /// Lifts the serializer's length limit to 100 × 1024 × 1024 characters, so jobs.json is not
        /// refused as it grows.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 104857600 };
        readonly List<NativeJob> jobs = new List<NativeJob>();
        /// <summary>
        /// Holds each watched folder's Items, keyed by folder EntryID, so that it stays referenced
        /// while its ItemAdd handler is attached and no folder is hooked twice.
        /// </summary>
        readonly Dictionary<string, Items> watched = new Dictionary<string, Items>();
        internal string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailTuck");
        string Disabled => Path.Combine(DirectoryPath, "updates", "disabled");

        internal NativeStore(Microsoft.Office.Interop.Outlook.Application app) {
            this.app = app;
            string saved = Path.Combine(DirectoryPath, "jobs.json");
            if (File.Exists(saved)) jobs = json.Deserialize<List<NativeJob>>(File.ReadAllText(saved));
            // Only a waiting job that went through PrepareSend has a sentFolder. A folder that
            // cannot be found is logged and the loop goes on.
            foreach (NativeJob job in jobs) if (job.state == "waiting" && job.sentFolder != null) { try { Watch(app.Session.GetFolderFromID(job.sentFolder)); } catch (Exception e) { Addin.Log(e); } }
        }
        internal void StartUpdater() {
            var assembly = typeof(NativeStore).Assembly;
            Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(assembly.Location), "MailTuck.Update.exe"), assembly.GetName().Version.ToString()) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }).Dispose();
        }
        /// <summary>
        /// Nothing is awaited, so each case runs at once. An exception, including the one for an
        /// unknown name, comes back as a faulted task rather than being thrown out of Call.
        /// </summary>
        internal async Task<object> Call(string method, Dictionary<string, object> args, object window) {
            switch (method) {
                case "folders": return Folders();
                case "state": return State(window);
                case "file": return FileIn(app.Session.GetFolderFromID(Text(args, "folderId")), window);
                case "goto": (window as Explorer ?? app.ActiveExplorer()).CurrentFolder = app.Session.GetFolderFromID(Text(args, "folderId")); return true;
                case "undo": return Undo(jobs.First(j => j.id == Text(args, "jobId")));
                case "settings":
                    // Text turns a bool argument false into "False", which bool.Parse reads; a
                    // missing argument gives null, and bool.Parse throws. The presence of the
                    // marker file alone means updates are off.
                    if (bool.Parse(Text(args, "updates"))) File.Delete(Disabled); else { Directory.CreateDirectory(Path.GetDirectoryName(Disabled)); File.WriteAllText(Disabled, ""); }
                    return true;
                default: throw new ArgumentException("Unknown method: " + method);
            }
        }

        List<FolderInfo> Folders() {
            // Only the default store's special folders are skipped: in a second mailbox, a Deleted
            // Items folder has another EntryID and stays learnable.
            var skip = new[] { OlDefaultFolders.olFolderDeletedItems, OlDefaultFolders.olFolderDrafts, OlDefaultFolders.olFolderOutbox, OlDefaultFolders.olFolderJunk }.Select(kind => app.Session.GetDefaultFolder(kind).EntryID).ToList();
            var list = new List<FolderInfo>();
            foreach (MAPIFolder root in app.Session.Folders) Add(root, root);
            return list;
            void Add(MAPIFolder parent, MAPIFolder root) {
                foreach (MAPIFolder folder in parent.Folders) {
                    // Store roots are not listed themselves. relativePath cuts the root's path off
                    // the folder's: \\Mailbox\Inbox\Projects less \\Mailbox leaves
                    // \Inbox\Projects, which is trimmed to Inbox\Projects.
                    list.Add(new FolderInfo { id = folder.EntryID, storeId = folder.StoreID, mailbox = root.Name, path = folder.FolderPath, relativePath = folder.FolderPath.Substring(root.FolderPath.Length).TrimStart('\\'), learnable = !skip.Contains(folder.EntryID) });
                    Add(folder, root);
                }
            }
        }
        static List<MailItem> Mail(object window) {
            if (window is Inspector) return new[] { ((_Inspector)window).CurrentItem }.OfType<MailItem>().ToList();
            Selection selection = ((_Explorer)window).Selection;
            try { return selection.OfType<MailItem>().ToList(); } finally { Release(selection); }
        }
        static MailItem Unsent(object window) => window is Inspector ? Mail(window).FirstOrDefault(mail => !mail.Sent) : null;
        NativeJob Waiting(MailItem mail) => jobs.FirstOrDefault(j => j.state == "waiting" && Addin.SameWindow(j.message, mail));
        Dictionary<string, object> State(object window) {
            MailItem compose = Unsent(window);
            string status = Path.Combine(DirectoryPath, "updates", "status.txt");
            return new Dictionary<string, object> { { "selection", Mail(window).Select(m => m.Subject).ToArray() }, { "compose", compose != null }, { "destination", Waiting(compose)?.folderId }, { "jobs", jobs }, { "updates", !File.Exists(Disabled) }, { "status", File.Exists(status) ? File.ReadAllText(status) : "" } };
        }
        NativeJob FileIn(MAPIFolder folder, object window) {
            MailItem compose = Unsent(window);
            List<MailItem> mail = Mail(window);
            if (mail.Count == 0) throw new InvalidOperationException("Select a message first.");
            NativeJob job = Waiting(compose);
            // A compose item that already has a waiting job reuses it, so filing again from that
            // window only changes the destination. A new job goes to the front of the list.
            if (job == null) jobs.Insert(0, job = new NativeJob { message = compose, created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            // Subjects join as "First; Second". A message with no MailTuckOriginal link gets empty
            // originals below, so only its sent copy will move.
            job.subject = string.Join("; ", mail.Select(m => m.Subject)); job.folderId = folder.EntryID;
            // A message being written is filed when its sent copy arrives, with the mail that it answers.
            if (compose == null) Run(job, mail); else { job.originals = new[] { Property(compose, "MailTuckOriginal") }.Where(id => id != null).ToArray(); Save(); }
            return job;
        }
        void Run(NativeJob job, IEnumerable<object> mail) {
            try {
                MAPIFolder target = app.Session.GetFolderFromID(job.folderId);
                foreach (_MailItem item in mail) {
                    // Each move records the item's EntryID and folder before moving, and the moved
                    // item's EntryID after; Undo looks up the latter.
                    var move = new NativeMove { beforeId = item.EntryID, from = ((MAPIFolder)item.Parent).EntryID, to = job.folderId };
                    move.id = ((_MailItem)item.Move(target)).EntryID;
                    job.moves.Add(move);
                }
                job.state = "done";
            } catch (Exception e) { job.state = "failed"; job.error = e.Message; }
            // On failure, the moves already made stay in job.moves, so Undo can still put them
            // back. Clearing message and leaving "waiting" means Waiting no longer matches this
            // job.
            job.message = null;
            Save();
        }
        NativeJob Undo(NativeJob job) {
            try {
                // Moves are undone last first, and restored ones are skipped, so after a failure
                // partway through, a second undo restores only the rest. The finally saves the
                // flags set so far while the exception still propagates.
                foreach (NativeMove move in Enumerable.Reverse(job.moves).Where(m => !m.restored)) {
                    ((_MailItem)app.Session.GetItemFromID(move.id)).Move(app.Session.GetFolderFromID(move.from));
                    move.restored = true;
                }
                job.state = "undone";
            } finally { Save(); }
            return job;
        }
        internal void PrepareSend(MailItem mail) {
            NativeJob job = Waiting(mail);
            if (job == null) return;
            // The result is unused: the lookup throws if the destination folder is gone, before
            // the message is stamped or watched.
            app.Session.GetFolderFromID(job.folderId);
            mail.PropertyAccessor.SetProperty(Schema + "MailTuckJob", job.id);
            job.sentFolder = Watch(mail.SaveSentMessageFolder);
            Save();
        }
        string Watch(MAPIFolder folder) {
            string id = folder.EntryID;
            if (!watched.ContainsKey(id)) { watched[id] = folder.Items; watched[id].ItemAdd += Arrived; }
            return id;
        }
        void Arrived(object item) {
            try {
                var mail = item as MailItem;
                string id = mail == null ? null : Property(mail, "MailTuckJob");
                NativeJob job = jobs.FirstOrDefault(j => id != null && j.id == id && j.state == "waiting");
                // Select is lazy, so each original is looked up inside Run's loop: a missing one
                // fails the job there, after the sent copy has moved.
                if (job != null) Run(job, new object[] { mail }.Concat(job.originals.Select(original => app.Session.GetItemFromID(original))));
            } catch (Exception e) { Addin.Log(e); }
        }
        void Save() { Directory.CreateDirectory(DirectoryPath); File.WriteAllText(Path.Combine(DirectoryPath, "jobs.json"), json.Serialize(jobs)); }
        static string Property(MailItem mail, string name) { try { return (string)mail.PropertyAccessor.GetProperty(Schema + name); } catch (COMException) { return null; } }

        internal static void LinkReply(MailItem original, MailItem reply) => reply.PropertyAccessor.SetProperty(Schema + "MailTuckOriginal", original.EntryID);
        internal static void Release(object item) { if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item); }
        /// <summary>
        /// A null dictionary, a missing key or a null value gives null; any other value gives its
        /// ToString.
        /// </summary>
        internal static string Text(Dictionary<string, object> values, string key) => values != null && values.TryGetValue(key, out object value) ? value?.ToString() : null;
    }
}
