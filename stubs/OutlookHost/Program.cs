// Stand-in for Outlook as a program, and the start: loads the add-in by its ProgId, connects it, runs the message loop
// and reads what a user does in Outlook, one command a line (see README).
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Loads the add-in assembly from the first argument's path or a default, creates the add-in,
/// connects it through reflection, hands it the task-pane factory and prints whether each of three
/// ribbons gets custom UI. A background thread reads console lines and marshals each to the UI
/// thread through a hidden control, waiting for its task before reading on, so commands run one at
/// a time. Quit, on "quit", end of input or no active explorer, disconnects the add-in and ends the
/// message loop.
/// </summary>
static class Program {
    static readonly ApplicationClass app = new ApplicationClass();
    static readonly CTPFactory factory = new CTPFactory();
    static object addin;

    [STAThread]
    static void Main(string[] args) {
        Assembly.LoadFrom(Path.GetFullPath(args.Length > 0 ? args[0] : "MailTuck.Classic/bin/MailTuck.Classic.dll"));
        addin = CTPFactory.Create("MailTuck.Classic");
        Invoke(addin, "OnConnection", app, 1, addin, new object[0]);
        ((ICustomTaskPaneConsumer)addin).CTPFactoryAvailable(factory);
        foreach (string ribbon in new[] { "Explorer", "Mail.Read", "Mail.Compose" }) Console.WriteLine("ribbon " + ribbon + ": " + (((IRibbonExtensibility)addin).GetCustomUI("Microsoft.Outlook." + ribbon) != null));
        var ui = new Control(); ui.CreateControl();
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") ((Task)ui.Invoke(new Func<string, Task>(Run), line)).Wait();
            ui.Invoke((System.Action)Quit);
        }) { IsBackground = true }.Start();
        System.Windows.Forms.Application.Run();
    }
    static object Invoke(object target, string method, params object[] args) => target.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
    static void Quit() {
        Invoke(addin, "OnBeginShutdown", (object)new object[0]); Invoke(addin, "OnDisconnection", 0, new object[0]);
        System.Windows.Forms.Application.ExitThread();
    }
    static async Task Run(string line) {
        string command = line.Trim().Split(' ')[0], rest = line.Trim().Substring(command.Length).Trim();
        var main = (ExplorerClass)app.ActiveExplorer(); var shown = (FolderClass)main.CurrentFolder; object active = app.ActiveWindow();
        var json = new JavaScriptSerializer(); string id = null;
        try {
            if (command == "list")
                foreach (FolderClass folder in app.AllFolders()) Console.WriteLine((folder == shown ? "* " : "  ") + folder.FolderPath + string.Concat(folder.Contents.Select((mail, i) => "\n      " + (i + 1) + ". " + mail.Subject)));
            else if (command == "mail") app.Deliver(rest);
            else if (command == "select") main.Select(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => shown.Contents[int.Parse(n) - 1]).ToArray());
            else if (command == "open") shown.Contents[int.Parse(rest) - 1].Display();
            else if (command.StartsWith("reply")) { var mail = (_MailItem)(active is Inspector ? ((_Inspector)active).CurrentItem : main[1]); (command == "reply" ? mail.Reply() : mail.ReplyAll()).Display(); }
            else if (command == "click") {
                Invoke(addin, rest, new RibbonControl { Context = active });
                foreach (TaskPane pane in factory.Panes) Console.WriteLine("pane on " + pane.Window + ": " + pane.ContentControl.GetType().GetField("action", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pane.ContentControl));
            }
            else if (command == "send") ((_MailItem)((_Inspector)active).CurrentItem).Send();
            else if (command == "close") { if (active is Inspector) ((_Inspector)active).Close(OlInspectorClose.olDiscard); else ((_Explorer)active).Close(); }
            else if (command == "page") {
                // The page's message goes to the add-in's store as its pane hands it, and the reply is printed as the pane would post it.
                var envelope = json.Deserialize<Dictionary<string, object>>(rest);
                Func<string, object> get = key => envelope.TryGetValue(key, out object value) ? value : null;
                id = get("id")?.ToString();
                object result = await (Task<object>)Invoke(Invoke(addin, "get_Store"), "Call", get("method")?.ToString(), get("args") as Dictionary<string, object> ?? new Dictionary<string, object>(), active);
                Console.WriteLine(json.Serialize(new { id, result }));
            }
            else Console.WriteLine("commands: list, mail, select, open, reply, replyall, click, send, close, page, quit (see README)");
        } catch (Exception e) { Console.WriteLine(json.Serialize(new { id, error = (e.InnerException ?? e).Message })); }
        if (app.ActiveExplorer() == null) Quit(); else if (app.ActiveWindow() != active) Console.WriteLine("active: " + app.ActiveWindow());
    }
}
