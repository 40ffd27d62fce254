/*
 * Connects the add-in to Outlook and keeps track of its windows. OnConnection keeps the
 * application, watches each explorer and inspector already open and each one opened later, hooks
 * ItemSend, and starts a five-second timer handled by DeferredStartupTick. Watching a window
 * attaches its handlers and records in unhooks, keyed by the window object, a closure that
 * detaches exactly those delegates. Closed runs and drops that closure, forgets the window, then
 * closes and releases it. Cleanup reverses OnConnection: it stops the timer, detaches the
 * application events, passes every watched window through Closed, and releases and clears the
 * shared fields.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using Exception = System.Exception;

namespace MailTuck {
    public sealed partial class Addin {
        readonly Dictionary<object, System.Action> unhooks = new Dictionary<object, System.Action>();
        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom) {
            Instance = this; App = (Microsoft.Office.Interop.Outlook.Application)application;
            explorers = App.Explorers; inspectors = App.Inspectors;
            foreach (Explorer explorer in explorers) WatchExplorer(explorer);
            foreach (Inspector inspector in inspectors) WatchInspector(inspector);
            explorers.NewExplorer += WatchExplorer; inspectors.NewInspector += WatchInspector; App.ItemSend += ItemSend;
            deferredStartup = new System.Windows.Forms.Timer { Interval = 5000 };
            deferredStartup.Tick += DeferredStartupTick; deferredStartup.Start();
        }
        void WatchExplorer(Explorer explorer) {
            var events = (ExplorerEvents_10_Event)explorer;
            // The handlers are held in locals so that the closure stored below removes the very
            // delegates that were added; removing a newly written lambda would match nothing and
            // leave them attached.
            ExplorerEvents_10_SelectionChangeEventHandler changed = () => SelectionChanged(explorer); ExplorerEvents_10_CloseEventHandler closed = () => Closed(explorer);
            events.SelectionChange += changed; events.Close += closed; watchedExplorers.Add(explorer);
            unhooks[explorer] = () => { events.SelectionChange -= changed; events.Close -= closed; };
        }
        void WatchInspector(Inspector inspector) {
            var events = (InspectorEvents_10_Event)inspector;
            InspectorEvents_10_CloseEventHandler closed = () => Closed(inspector);
            events.Close += closed; watchedInspectors.Add(inspector);
            unhooks[inspector] = () => events.Close -= closed;
            WatchReply(inspector);
        }
        void Closed(object window) {
            try {
                // A window closed a second time, or never watched, has no entry, so the indexer
                // throws and the catch logs it, skipping the later steps.
                unhooks[window](); unhooks.Remove(window);
                watchedExplorers.Remove(window as Explorer); watchedInspectors.Remove(window as Inspector);
                CloseWindow(window); NativeStore.Release(window);
            } catch (Exception e) { Log(e); }
        }
        void Cleanup() {
            if (deferredStartup != null) { deferredStartup.Stop(); deferredStartup.Dispose(); deferredStartup = null; }
            if (App != null) { App.ItemSend -= ItemSend; explorers.NewExplorer -= WatchExplorer; inspectors.NewInspector -= WatchInspector; }
            // ToList takes a copy first because Closed removes each window from these same lists,
            // which would break enumerating them directly.
            foreach (object window in watchedExplorers.Cast<object>().Concat(watchedInspectors).ToList()) Closed(window);
            NativeStore.Release(explorers); NativeStore.Release(inspectors); NativeStore.Release(factory); NativeStore.Release(App);
            explorers = null; inspectors = null; factory = null; App = null; store = null; Instance = null;
        }

        sealed partial class ReplyBinding {
            internal ReplyBinding(MailItem mail) { this.mail = mail; var events = (ItemEvents_10_Event)mail; events.Reply += Reply; events.ReplyAll += Reply; }
            public void Dispose() { var events = (ItemEvents_10_Event)mail; events.Reply -= Reply; events.ReplyAll -= Reply; NativeStore.Release(mail); }
        }
    }
}
