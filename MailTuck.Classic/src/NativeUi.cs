/*
 * Hosts a local web page inside a COM-visible WinForms control and relays the page's requests to a
 * native store. Pane builds a WebView2 only after Initialize has supplied an Addin owner and the
 * control has loaded. It maps a virtual host to the add-in's public folder and opens native.html
 * with the current action. Each page message is a JSON envelope with id, method and args, which
 * goes to owner.Store.Call. The result or the error goes back tagged with the same id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MailTuck
{
    /// <summary>
    /// COM clients bind to this dual interface through the Guid and DispId values, so changing them
    /// breaks existing bindings.
    /// </summary>
    [ComVisible(true), Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        [DispId(1)]
        void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, int connectMode, [MarshalAs(UnmanagedType.IDispatch)] object addInInst, [In,MarshalAs(UnmanagedType.SafeArray,SafeArraySubType=VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)]
        void OnDisconnection(int removeMode, ref Array custom);
        [DispId(3)]
        void OnAddInsUpdate(ref Array custom);
        [DispId(4)]
        void OnStartupComplete(ref Array custom);
        [DispId(5)]
        void OnBeginShutdown(ref Array custom);
    }


    [ComVisible(true), Guid("970F2D1E-5D16-4444-8930-DDE20741EB2D"), ProgId("MailTuck.Classic.Pane"), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class Pane : UserControl
    {
        /// <summary>
        /// Passed as the last argument to every Store.Call; Initialize sets it.
        /// </summary>
        internal object Window;
        private Addin owner;
        private WebView2 web;
        /// <summary>
        /// Sent as the action query value in the start URL until Initialize or Navigate replaces
        /// it.
        /// </summary>
        private string action = "filein";
        /// <summary>
        /// Set once and never cleared, so Start builds at most one WebView2 even if both Load and
        /// Initialize trigger it.
        /// </summary>
        private bool starting;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 104857600 };

        public Pane()
        {
            Dock = DockStyle.Fill;
            Load += async (s, e) => await Start();
        }
        internal void Initialize(Addin addin, object window, string command)
        {
            owner = addin; Window = window; action = command;
            // If Load fired before an owner existed, Start returned early; this retries it on the
            // UI thread once the handle exists.
            if (IsHandleCreated) BeginInvoke((Action)async delegate { await Start(); });
        }

        private async Task Start()
        {
            if (starting || owner == null || IsDisposed) return; starting = true;
            web = new WebView2 { Dock = DockStyle.Fill }; Controls.Add(web);
            try
            {
                // Browser profile data lives in a "webview" folder under the store's directory.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(owner.Store.DirectoryPath,"webview"));
                await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("mailtuck.local", Path.Combine(Addin.Root,"public"), CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // Pop-up windows are swallowed and every permission request is denied.
                web.CoreWebView2.NewWindowRequested += delegate(object s,CoreWebView2NewWindowRequestedEventArgs e){ e.Handled = true; };
                web.CoreWebView2.NavigationStarting += delegate(object s,CoreWebView2NavigationStartingEventArgs e){ if(!Trusted(e.Uri)) e.Cancel=true; };
                web.CoreWebView2.PermissionRequested += delegate(object s,CoreWebView2PermissionRequestedEventArgs e){ e.State=CoreWebView2PermissionState.Deny; };
                web.CoreWebView2.WebMessageReceived += async delegate(object s,CoreWebView2WebMessageReceivedEventArgs e)
                {
                    string id = null;
                    try
                    {
                        // Messages from any page other than native.html get no reply at all.
                        if (!Trusted(e.Source)) return;
                        var raw = e.WebMessageAsJson;
                        // Parsing runs on a worker thread with its own serializer instance.
                        var envelope = await Task.Run(()=> new JavaScriptSerializer{MaxJsonLength=104857600}.Deserialize<Dictionary<string,object>>(raw));
                        id = NativeStore.Text(envelope,"id");
                        var method = NativeStore.Text(envelope,"method");
                        var args = envelope.ContainsKey("args") ? envelope["args"] as Dictionary<string,object> : null;
                        if (method == "folders") Addin.Trace("Folder scan requested");
                        // A missing or non-object args becomes an empty dictionary.
                        var result = await owner.Store.Call(method, args ?? new Dictionary<string,object>(), Window);
                        if (method == "folders") Addin.Trace("Folder scan returned");
                        // Only "state" results are serialized on a worker thread; others use the
                        // shared serializer on the calling thread.
                        var response = method == "state"
                            ? await Task.Run(() => new JavaScriptSerializer{MaxJsonLength=104857600}.Serialize(new { id = id, result = result }))
                            : json.Serialize(new { id = id, result = result });
                        if(!IsDisposed) web.CoreWebView2.PostWebMessageAsJson(response);
                    }
                    catch(Exception x){ Addin.Log(x); if(!IsDisposed) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { id=id, error=x.Message })); }
                };
                // Escaping keeps the action a single query value, e.g. "file in" becomes
                // "file%20in".
                web.Source = new Uri("https://mailtuck.local/native.html?action=" + Uri.EscapeDataString(action));
            }
            catch(Exception x){ Addin.Log(x); Controls.Add(new Label{Dock=DockStyle.Fill,Text="MailTuck Classic could not start. Install Microsoft Edge WebView2 Runtime.\n"+x.Message,AutoSize=false}); }
        }
        internal static bool Trusted(string url)
        { Uri uri; return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme=="https" && uri.Host=="mailtuck.local" && uri.IsDefaultPort && uri.AbsolutePath=="/native.html"; }
        /// <summary>
        /// Before the core is ready this only stores the command, which Start then puts into the
        /// initial URL.
        /// </summary>
        internal void Navigate(string command)
        { action=command; if(web!=null && web.CoreWebView2!=null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{action=command})); }
        /// <summary>
        /// Disposes the browser control before the base control.
        /// </summary>
        protected override void Dispose(bool disposing) { if(disposing && web!=null) web.Dispose(); base.Dispose(disposing); }
    }
}
