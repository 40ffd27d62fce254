/*
 * Checks for a newer release, downloads its installer, verifies it against a SHA-256 hash from the
 * release metadata, and runs it silently once no Outlook process is running. Main drives every
 * step and calls Read twice: once to fetch the JSON metadata as text, and once to write the
 * installer to disk. State between runs lives in a per-user folder: a "disabled" marker, a
 * "last-check" stamp, the setup file, status.txt and install.log. Exit code is 0 when there is
 * nothing to do or the run is skipped, 1 on bad input or any exception, and otherwise the
 * installer's own exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MailTuck
{
    internal static class UpdateProgram
    {
        /// <summary>
        /// Read once at type initialization; paths beginning with "/downloads/" are appended, so an
        /// override that ends in a slash yields a double slash.
        /// </summary>
        private static readonly string Origin = Environment.GetEnvironmentVariable("MAILTUCK_UPDATE_ORIGIN") ?? "https://mailtuck-updates.example";

        /// <summary>
        /// Returns the body as UTF-8 text when target is null, or writes it to target and returns
        /// null; limit caps the bytes actually received, not a declared length.
        /// </summary>
        private static string Read(string url, string target, int limit)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            // Timeout covers GetResponse, and ReadWriteTimeout covers each stream read, each 8
            // seconds.
            request.Timeout = 8000;
            request.ReadWriteTimeout = 8000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Error statuses make GetResponse throw, and redirects are not followed, so this
                // rejects 3xx and any other non-200 success.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new IOException("Update download failed.");
                }
                using (Stream input = response.GetResponseStream())
                using (Stream output = target == null ? new MemoryStream() : File.Create(target))
                {
                    byte[] buffer = new byte[16384];
                    int total = 0;
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += count;
                        // Checked before writing, so an oversized chunk is never stored; with
                        // limit 16384, a body of exactly 16384 bytes passes, and 16385 fails on
                        // the next read.
                        if (total > limit)
                        {
                            throw new IOException("Update exceeds size limit.");
                        }
                        output.Write(buffer, 0, count);
                    }
                    return target == null ? System.Text.Encoding.UTF8.GetString(((MemoryStream)output).ToArray()) : null;
                }
            }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MailTuck", "updates");
            Directory.CreateDirectory(folder);
            Version installed;
            Version latest;
            try
            {
                // The Local\ prefix scopes the mutex to the session; WaitOne(0) does not wait, so
                // a second instance exits with 0.
                using (Mutex guard = new Mutex(false, "Local\\DrareRia.MailTuck.Update"))
                {
                    if (!guard.WaitOne(0))
                    {
                        return 0;
                    }
                    try
                    {
                        if (File.Exists(Path.Combine(folder, "disabled")))
                        {
                            return 0;
                        }
                        string stamp = Path.Combine(folder, "last-check");
                        // A stamp written at 10:00 UTC skips runs until 22:00, because exactly 12
                        // hours is not less than 12.
                        if (File.Exists(stamp)
                            && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromHours(12))
                        {
                            return 0;
                        }
                        // Sets TLS 1.2 for the whole process before the first request.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                        Dictionary<string, object> metadata = new JavaScriptSerializer()
                            .Deserialize<Dictionary<string, object>>(Read(Origin + "/downloads/classic-release.json", null, 16384));
                        // A missing "version" key throws and is caught below, returning 1; the
                        // stamp is not written on this path, so the next run checks again at once.
                        if (args.Length != 1 || !Version.TryParse(args[0], out installed)
                            || !Version.TryParse(Convert.ToString(metadata["version"]), out latest))
                        {
                            return 1;
                        }
                        // Written before the comparison, so an "already current" result also
                        // starts the 12-hour pause.
                        File.WriteAllText(stamp, DateTime.UtcNow.ToString("o"));
                        // A Version with no build part sorts below one with a build: a latest of
                        // "1.2" against an installed "1.2.0" counts as not newer.
                        if (latest <= installed)
                        {
                            return 0;
                        }
                        string hash = Convert.ToString(metadata["sha256"]);
                        if (!Regex.IsMatch(hash, "^[a-fA-F0-9]{64}$"))
                        {
                            throw new IOException("Invalid update hash.");
                        }
                        // Putting the version in the name keeps different releases apart, and
                        // File.Create overwrites a download of the same version.
                        string setup = Path.Combine(folder, "MailTuck-" + latest + ".exe");
                        // The size cap is 32 MiB.
                        Read(Origin + "/downloads/MailTuck-Classic-Setup.exe?v=" + latest, setup, 33554432);
                        using (SHA256 digest = SHA256.Create())
                        using (FileStream stream = File.OpenRead(setup))
                        {
                            // BitConverter gives uppercase pairs joined by hyphens, so the hyphens
                            // are removed and case is ignored.
                            if (!string.Equals(BitConverter.ToString(digest.ComputeHash(stream)).Replace("-", ""),
                                hash, StringComparison.OrdinalIgnoreCase))
                            {
                                // Closed first because the open FileStream would keep the file
                                // from being deleted.
                                stream.Close();
                                File.Delete(setup);
                                throw new IOException("Update integrity check failed.");
                            }
                        }
                        File.WriteAllText(Path.Combine(folder, "status.txt"),
                            "Update " + latest + " downloaded. It will install after Outlook closes.");
                        DateTime deadline = DateTime.UtcNow.AddHours(24);
                        // Polls every 5 seconds for up to 24 hours, and a "disabled" marker
                        // created meanwhile stops the wait.
                        while (DateTime.UtcNow < deadline)
                        {
                            if (File.Exists(Path.Combine(folder, "disabled")))
                            {
                                return 0;
                            }
                            if (Process.GetProcessesByName("OUTLOOK").Length == 0)
                            {
                                break;
                            }
                            Thread.Sleep(5000);
                        }
                        // Covers a deadline reached while Outlook still runs; the downloaded setup
                        // stays in the folder.
                        if (Process.GetProcessesByName("OUTLOOK").Length > 0)
                        {
                            return 0;
                        }
                        ProcessStartInfo start = new ProcessStartInfo(setup,
                            "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"" + Path.Combine(folder, "install.log") + "\"");
                        // CreateNoWindow only takes effect when UseShellExecute is false.
                        start.UseShellExecute = false;
                        start.CreateNoWindow = true;
                        start.WindowStyle = ProcessWindowStyle.Hidden;
                        using (Process process = Process.Start(start))
                        {
                            process.WaitForExit();
                            File.WriteAllText(Path.Combine(folder, "status.txt"),
                                process.ExitCode == 0 ? "Updated to " + latest : "Update could not finish. Retry after closing Outlook.");
                            return process.ExitCode;
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the inner try, including the early returns, and
                        // this thread owns the mutex because WaitOne succeeded.
                        guard.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure after the folder is created ends up here, and its message is
                // recorded for the user.
                File.WriteAllText(Path.Combine(folder, "status.txt"), "Update check: " + ex.Message);
                return 1;
            }
        }
    }
}
