// Stand-in for Outlook's interop assemblies and for Outlook: the members that MailTuck, the start and the tests call, in
// the interop's shapes, over an in-memory mailbox.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core {
    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2 }
    public interface IRibbonExtensibility { string GetCustomUI(string RibbonID); }
    public interface IRibbonControl { object Context { get; } }
    public interface ICustomTaskPaneConsumer { void CTPFactoryAvailable(ICTPFactory CTPFactoryInst); }
    public interface ICTPFactory { CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow); }
    public interface CustomTaskPane { object ContentControl { get; } bool Visible { get; set; } int Width { get; set; } MsoCTPDockPosition DockPosition { get; set; } void Delete(); }

    public sealed class RibbonControl : IRibbonControl { public object Context { get; set; } }
    public sealed class CTPFactory : ICTPFactory {
        public readonly List<TaskPane> Panes = new List<TaskPane>();
        // Mono has no COM registry: the loaded class whose [ProgId] matches is created.
        public static object Create(string progId) => Activator.CreateInstance(AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()).First(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId));
        public CustomTaskPane CreateCTP(string CTPAxID, string CTPTitle, object CTPParentWindow) { var pane = new TaskPane { ContentControl = Create(CTPAxID), Window = CTPParentWindow, factory = this }; Panes.Add(pane); return pane; }
    }
    public sealed class TaskPane : CustomTaskPane {
        internal CTPFactory factory;
        public object Window;
        public object ContentControl { get; internal set; }
        public bool Visible { get; set; }
        public int Width { get; set; }
        public MsoCTPDockPosition DockPosition { get; set; }
        public void Delete() => factory.Panes.Remove(this);
    }
}

namespace Microsoft.Office.Interop.Outlook {
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderDrafts = 16, olFolderJunk = 23 }
    public enum OlInspectorClose { olDiscard = 1 }
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void ExplorerEvents_10_CloseEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();
    public delegate void ItemEvents_10_ReplyEventHandler(object Response, ref bool Cancel);
    public delegate void ItemEvents_10_ReplyAllEventHandler(object Response, ref bool Cancel);
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);

    public interface Application { NameSpace Session { get; } Explorers Explorers { get; } Inspectors Inspectors { get; } Explorer ActiveExplorer(); event ApplicationEvents_11_ItemSendEventHandler ItemSend; }
    public interface NameSpace { Folders Folders { get; } MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType); MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null); object GetItemFromID(string EntryIDItem, object EntryIDStore = null); }
    public interface Folders : IEnumerable { }
    public interface MAPIFolder { string EntryID { get; } string StoreID { get; } string Name { get; } string FolderPath { get; } Folders Folders { get; } Items Items { get; } }
    public interface Items : IEnumerable { event ItemsEvents_ItemAddEventHandler ItemAdd; }
    public interface Selection : IEnumerable { int Count { get; } object this[object Index] { get; } }
    public interface Explorers : IEnumerable { event ExplorersEvents_NewExplorerEventHandler NewExplorer; }
    public interface Inspectors : IEnumerable { event InspectorsEvents_NewInspectorEventHandler NewInspector; }
    public interface _Explorer { Selection Selection { get; } MAPIFolder CurrentFolder { get; set; } void Close(); }
    public interface ExplorerEvents_10_Event { event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange; event ExplorerEvents_10_CloseEventHandler Close; }
    public interface Explorer : _Explorer, ExplorerEvents_10_Event { }
    public interface _Inspector { object CurrentItem { get; } void Close(OlInspectorClose SaveMode); }
    public interface InspectorEvents_10_Event { event InspectorEvents_10_CloseEventHandler Close; }
    public interface Inspector : _Inspector, InspectorEvents_10_Event { }
    public interface PropertyAccessor { void SetProperty(string SchemaName, object Value); object GetProperty(string SchemaName); }
    public interface _MailItem { string EntryID { get; } string Subject { get; } bool Sent { get; } object Parent { get; } PropertyAccessor PropertyAccessor { get; } MAPIFolder SaveSentMessageFolder { get; } object Move(MAPIFolder DestFldr); MailItem Reply(); MailItem ReplyAll(); void Send(); void Display(); }
    public interface ItemEvents_10_Event { event ItemEvents_10_ReplyEventHandler Reply; event ItemEvents_10_ReplyAllEventHandler ReplyAll; }
    public interface MailItem : _MailItem, ItemEvents_10_Event { }

    /// <summary>
    /// Every class here is a plain managed object, not a COM object as Outlook's are, so
    /// Marshal.IsComObject is false for them.
    /// </summary>
    public sealed class ApplicationClass : Application, NameSpace {
        int ids;
        public readonly FolderClass Stores;
        public readonly WindowsClass ExplorerList = new WindowsClass(), InspectorList = new WindowsClass();
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public ApplicationClass() {
            Stores = new FolderClass { app = this, FolderPath = "\\" };
            FolderClass mailbox = Stores.Add("you@example.com");
            foreach (string name in new[] { "Inbox", "Sent Items", "Deleted Items", "Drafts", "Outbox", "Junk Email" }) mailbox.Add(name);
            mailbox[0].Add("Projects");
            ExplorerList.Add(new ExplorerClass { CurrentFolder = mailbox[0] });
            Stores.Add("Archive").Add("Deleted Items");
        }
        internal string NewId() => (++ids).ToString("X8");
        /// <summary>
        /// Session returns the application object itself; in Outlook it is a separate NameSpace
        /// object.
        /// </summary>
        public NameSpace Session => this;
        public Folders Folders => Stores;
        public Explorers Explorers => ExplorerList;
        public Inspectors Inspectors => InspectorList;
        public Explorer ActiveExplorer() => (Explorer)ExplorerList.LastOrDefault();
        public object ActiveWindow() => InspectorList.LastOrDefault() ?? ExplorerList.LastOrDefault();
        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) => Stores[0][Array.IndexOf(new[] { 6, 5, 3, 16, 4, 23 }, (int)FolderType)];
        public IEnumerable<FolderClass> AllFolders(FolderClass parent = null) => (parent ?? Stores).SelectMany(f => new[] { f }.Concat(AllFolders(f)));
        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) => AllFolders().FirstOrDefault(f => f.EntryID == EntryIDFolder) ?? throw new COMException("Folder not found.");
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) => AllFolders().SelectMany(f => f.Contents).FirstOrDefault(m => m.EntryID == EntryIDItem) ?? throw new COMException("Item not found.");
        public MailItemClass Deliver(string subject) => Stores[0][0].Put(new MailItemClass { app = this, Subject = subject, Sent = true });
        /// <summary>
        /// Here the sent copy reaches Sent Items, raising ItemAdd, before Send returns. In Outlook
        /// the message goes to the Outbox, and its sent copy arrives later, after transport.
        /// </summary>
        internal void Send(MailItemClass mail) {
            bool cancel = false;
            ItemSend?.Invoke(mail, ref cancel);
            if (cancel) return;
            foreach (_Inspector inspector in InspectorList.Where(i => ((_Inspector)i).CurrentItem == mail).ToList()) inspector.Close(OlInspectorClose.olDiscard);
            // The item itself, with its properties, stands for the sent copy.
            mail.Sent = true;
            ((FolderClass)mail.SaveSentMessageFolder).Put(mail);
        }
    }
    public sealed class WindowsClass : List<object>, Explorers, Inspectors {
        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;
        internal void Open(object window) { Add(window); if (window is Explorer) NewExplorer?.Invoke((Explorer)window); else NewInspector?.Invoke((Inspector)window); }
    }
    public sealed class FolderClass : List<FolderClass>, MAPIFolder, Folders {
        internal ApplicationClass app;
        public readonly ItemsClass Contents = new ItemsClass();
        public string EntryID { get; private set; }
        public string StoreID { get; private set; }
        public string Name { get; private set; }
        public string FolderPath { get; internal set; }
        public Folders Folders => this;
        public Items Items => Contents;
        public FolderClass Add(string name) { var folder = new FolderClass { app = app, EntryID = app.NewId(), Name = name, FolderPath = FolderPath + "\\" + name }; folder.StoreID = StoreID ?? folder.EntryID; Add(folder); return folder; }
        public MailItemClass Put(MailItemClass mail) { mail.EntryID = app.NewId(); mail.Folder = this; Contents.Put(mail); return mail; }
    }
    public sealed class ItemsClass : List<MailItemClass>, Items {
        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        internal void Put(MailItemClass mail) { Add(mail); ItemAdd?.Invoke(mail); }
    }
    public sealed class ExplorerClass : Explorer, Selection {
        MAPIFolder folder;
        public readonly List<MailItemClass> Selected = new List<MailItemClass>();
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        public event ExplorerEvents_10_CloseEventHandler Close;
        public Selection Selection => this;
        public int Count => Selected.Count;
        public object this[object Index] => Selected[(int)Index - 1];
        public IEnumerator GetEnumerator() => Selected.GetEnumerator();
        // As in Outlook, showing another folder clears the selection.
        public MAPIFolder CurrentFolder { get => folder; set { folder = value; Select(); } }
        public void Select(params MailItemClass[] mail) { Selected.Clear(); Selected.AddRange(mail); SelectionChange?.Invoke(); }
        void _Explorer.Close() { ((FolderClass)folder).app.ExplorerList.Remove(this); Close?.Invoke(); }
        public override string ToString() => "main window (" + folder.FolderPath + ")";
    }
    public sealed class InspectorClass : Inspector {
        internal ApplicationClass app;
        public object CurrentItem { get; internal set; }
        public event InspectorEvents_10_CloseEventHandler Close;
        /// <summary>
        /// SaveMode is ignored and the window just closes, whereas Outlook saves, discards or
        /// prompts as the mode says.
        /// </summary>
        void _Inspector.Close(OlInspectorClose SaveMode) { app.InspectorList.Remove(this); Close?.Invoke(); }
        public override string ToString() => (((_MailItem)CurrentItem).Sent ? "read" : "compose") + " window (" + ((_MailItem)CurrentItem).Subject + ")";
    }
    public sealed class MailItemClass : MailItem, PropertyAccessor {
        internal ApplicationClass app;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public FolderClass Folder;
        public string EntryID { get; internal set; }
        public string Subject { get; internal set; }
        public bool Sent { get; internal set; }
        public object Parent => Folder;
        public PropertyAccessor PropertyAccessor => this;
        /// <summary>
        /// Here this is always the first store's Sent Items and is read-only; in Outlook the
        /// property can be set to another folder.
        /// </summary>
        public MAPIFolder SaveSentMessageFolder => app.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
        public event ItemEvents_10_ReplyEventHandler Reply;
        public event ItemEvents_10_ReplyAllEventHandler ReplyAll;
        public void SetProperty(string SchemaName, object Value) => properties[SchemaName] = Value;
        public object GetProperty(string SchemaName) => properties.TryGetValue(SchemaName, out object value) ? value : throw new COMException("Property not found.");
        public object Move(MAPIFolder DestFldr) => Folder != null && Folder.Contents.Remove(this) ? ((FolderClass)DestFldr).Put(this) : throw new COMException("The item has been moved or deleted.");
        MailItem _MailItem.Reply() => Answer(false);
        MailItem _MailItem.ReplyAll() => Answer(true);
        MailItem Answer(bool all) {
            var answer = new MailItemClass { app = app, Subject = "RE: " + Subject };
            bool cancel = false;
            if (all) ReplyAll?.Invoke(answer, ref cancel); else Reply?.Invoke(answer, ref cancel);
            return cancel ? null : answer;
        }
        public void Send() => app.Send(this);
        public void Display() => app.InspectorList.Open(new InspectorClass { app = app, CurrentItem = this });
    }
}
