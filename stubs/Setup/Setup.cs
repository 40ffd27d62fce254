// Stand-in for the MailTuck Classic installer: installs nothing, writes its arguments to the file that /LOG= names, exits 0.
using System.IO;
using System.Linq;

static class Setup {
    static void Main(string[] args) {
        foreach (string log in args.Where(a => a.StartsWith("/LOG="))) File.WriteAllText(log.Substring(5), string.Join(" ", args));
    }
}
