/*
 * Keeps a versioned child program up to date and runs it as a worker. StartAsync first calls
 * UpdateAsync, which asks a web endpoint for the newest version number and deletes the other
 * versionN folders under the app path. When needed it also fills versionN, either from a
 * downloaded zip or, in debug mode, from the app's own files. StartAsync then starts the highest
 * installed version's executable and acts on its exit code: it updates and reruns, waits and
 * reruns, or stops. Every step shares Program's cursor and temporary-line state, and each clears
 * the lines it wrote before writing new ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using CyvaRa;
using CyvaRa.Wow;

namespace fenvelin
{
    public class Driver
    {
        /// <summary>
        /// Default base address for client zip downloads, used when the settings give no
        /// ClientStaticUrl.
        /// </summary>
        const string STATIC_URL = "https://static2.dranenix.example/amrbeta/client/";

        readonly string _appPath;
        readonly IOptions<WowSettings> _wowSettings;
        /// <summary>
        /// Client for the version query; only a relative path is passed to it, so its base address
        /// must come from the caller.
        /// </summary>
        readonly HttpClient _httpWeb;
        readonly HttpClient _httpCdn;
        /// <summary>
        /// In debug mode an update runs even when the version is unchanged, and the version folder
        /// is filled from the app's own files instead of a download.
        /// </summary>
        readonly bool _debug;

        public Driver(string appPath, IOptions<WowSettings> wowSettings, HttpClient httpWeb, bool debug)
        {
            _appPath = appPath;
            _wowSettings = wowSettings;
            _httpWeb = httpWeb;
            _debug = debug;
            // The setting (WowSettings:ClientStaticUrl) points the download elsewhere; it needs the trailing slash.
            _httpCdn = new HttpClient { BaseAddress = new Uri(wowSettings.Value.ClientStaticUrl ?? STATIC_URL) };
        }

        /// <summary>
        /// For example, version 57 gives a folder named version57 directly under the app path.
        /// </summary>
        string VersionFolder(int ver)
        {
            return Path.Combine(_appPath, $"version{ver}");
        }

        public async Task StartAsync()
        {
            Console.WriteLine();
            // Records the row below the blank line, so later passes can put the cursor back there
            // and overwrite their temporary output.
            Program.CursorOffset = Console.CursorTop;
            Program.TemporaryTop = Console.CursorTop;
            await UpdateAsync();
            int ret;
            do
            {
                Console.SetCursorPosition(0, Program.CursorOffset);
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
                int ver = FindLatestInstalledVersion();
                ret = RunVersion(ver);
                // Exit code 1 means update and run again, and 4 means wait and then run again; any
                // other code forces ret to 0, which ends the loop.
                if (ret == 1)
                {
                    await UpdateAsync();
                }
                else if (ret == 4)
                {
                    Console.SetCursorPosition(0, Program.CursorOffset);
                    Program.ClearTemporary();
                    Program.TemporaryHeight = 1;
                    Console.WriteLine("Connection error, waiting a few minutes to try reconnecting...");
                    // Waits 10 seconds when a debugger is attached, otherwise 5 minutes.
                    await Task.Delay(Debugger.IsAttached ? 10_000 : 300_000);
                }
                else
                {
                    ret = 0;
                }
            } while (ret > 0);
        }

        int RunVersion(int ver)
        {
            var exe = "garmetra";
            // Prefers garmetra.exe and falls back to the name without an extension, so one folder
            // layout serves Windows and the other listed platforms.
            var exePath = Path.Combine(VersionFolder(ver), $"{exe}.exe");
            if (!File.Exists(exePath))
                exePath = Path.Combine(VersionFolder(ver), exe);
            // Passes the configured sim version to the worker as its second argument; WaitForExit
            // blocks the thread until the child exits.
            var process = Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, Arguments = $"worker {_wowSettings.Value.SimVersion}" });
            process.WaitForExit();
            return process.ExitCode;
        }

        internal async Task UpdateAsync()
        {
            Program.ClearTemporary();
            Program.TemporaryHeight = 0;
            Console.WriteLine($"Ask Mr. Robot client checking for latest version...");
            Program.TemporaryHeight++;
            try
            {
                // The web request starts before the disk scan so the two overlap; its result is
                // awaited only afterwards.
                var taskVersion = GetLatestVersionAsync();
                var oldVer = FindLatestInstalledVersion();
                var newVer = await taskVersion;
                // Deleting old folders is best effort; any failure, such as a file still in use,
                // is swallowed and the update goes on.
                try { DeleteOldVersions(newVer); } catch { }
                if (newVer == oldVer && !_debug)
                    return;
                // Allows at most three attempts, with a random 3 to 7 second wait after each
                // failure; the third failure throws instead of retrying.
                int retryCount = 3;
                while (retryCount > 0)
                {
                    bool error;
                    try
                    {
                        Program.ClearTemporary();
                        Program.TemporaryHeight = 0;
                        Console.WriteLine($"Updating to version {newVer}...");
                        Program.TemporaryHeight++;
                        var versionFolder = VersionFolder(newVer);
                        if (_debug)
                        {
                            // If deleting garmetra.dll fails, the loop breaks without installing
                            // and without counting the attempt as an error.
                            try
                            {
                                var garmetraPath = Path.Combine(versionFolder, "garmetra.dll");
                                if (File.Exists(garmetraPath))
                                    File.Delete(garmetraPath);
                            }
                            catch { break; }
                        }
                        // The folder is emptied or created before it is filled; the pause that
                        // follows gives the file system time to settle.
                        Utility.EmptyOrCreateDirectory(versionFolder);
                        await Task.Delay(300);
                        if (_debug)
                        {
                            // Copying itself only makes sense when the running build is the newest
                            // version, so a mismatch throws and counts as a failed attempt.
                            if (_wowSettings.Value.SimVersion != newVer)
                                throw new InvalidOperationException("Cannot used debug mode unless this is the latest version.");
                            CopySelfAsVersion(newVer);
                        }
                        else
                        {
                            await InstallLatestVersionAsync(newVer);
                        }
                        break;
                    }
                    catch
                    {
                        error = true;
                    }
                    if (error)
                    {
                        retryCount--;
                        Program.ClearTemporary();
                        Program.TemporaryHeight = 0;
                        if (retryCount <= 0)
                            throw new ChillInvalidOperationException("Could not update. Try exiting and manually deleting any versionXXX folders, then start again.");
                        Console.WriteLine("Retrying update, file was in use...");
                        Program.TemporaryHeight++;
                        await Task.Delay(new Random().Next(3000, 7000));
                    }
                }
            }
            finally
            {
                // Runs on early return, success and failure alike, so the temporary lines are
                // always cleared and the cursor restored.
                Program.ClearTemporary();
                Program.TemporaryHeight = 0;
                Console.SetCursorPosition(0, Program.CursorOffset);
            }
        }

        /// <summary>
        /// Returns the largest N among folders named versionN, or 0 when there are none; version9
        /// and version12 give 12, because the numbers are compared, not the text.
        /// </summary>
        int FindLatestInstalledVersion()
        {
            int latest = 0;
            var di = new DirectoryInfo(_appPath);
            foreach (var d in di.GetDirectories())
            {
                if (d.Name.StartsWith("version"))
                {
                    latest = Math.Max(latest, int.Parse(d.Name.Substring("version".Length)));
                }
            }
            return latest;
        }

        async Task<int> GetLatestVersionAsync()
        {
            // The response body is read as nothing but the version number in text.
            var streamTask = _httpWeb.GetAsync("api/wow/sim/version2");
            var str = await (await streamTask).Content.ReadAsStringAsync();
            return int.Parse(str);
        }

        void DeleteOldVersions(int latest)
        {
            var di = new DirectoryInfo(_appPath);
            foreach (var d in di.GetDirectories())
            {
                // Deletes every versionN folder whose N differs from latest, newer ones included.
                if (d.Name.StartsWith("version") && int.Parse(d.Name.Substring("version".Length)) != latest)
                {
                    d.Delete(true);
                }
            }
        }

        void CopySelfAsVersion(int ver)
        {
            var versionFolder = VersionFolder(ver);
            foreach (var f in Directory.GetFiles(_appPath))
            {
                // The running driver holds its lock file (Program) open without sharing, so it cannot be copied.
                if (Path.GetFileName(f) == "zamr")
                    continue;
                // File.Copy does not overwrite, so this relies on the target folder having just
                // been emptied.
                File.Copy(f, Path.Combine(versionFolder, Path.GetFileName(f)));
            }
            var di = new DirectoryInfo(_appPath);
            foreach (var d in di.GetDirectories())
            {
                // Skips the target folder, which would otherwise be copied into itself, and the
                // cache folder.
                if (d.Name == $"version{ver}" || d.Name == "cache")
                    continue;
                Utility.CopyDirectory(d.FullName, Path.Combine(versionFolder, d.Name));
            }
        }

        /// <summary>
        /// Runtime identifiers; runtime.txt only needs to hold a prefix of one of them.
        /// </summary>
        static readonly List<string> _supportedClientPlatforms = new List<string>
        {
            "win7-x64",
            "osx.10.11-x64",
            "ubuntu.14.04-x64",
            "debian.8-x64",
        };

        async Task InstallLatestVersionAsync(int ver)
        {
            // The default prefix is "win", taken from the first entry; runtime.txt can supply
            // another, such as "osx". The first entry starting with that prefix is chosen, and if
            // none matches, First throws and the attempt fails.
            var runtime = _supportedClientPlatforms.First().Substring(0, 3);
            var runtimePath = Path.Combine(_appPath, "runtime.txt");
            if (File.Exists(runtimePath))
            {
                runtime = File.ReadAllText(runtimePath).Trim();
            }
            runtime = _supportedClientPlatforms.First(x => x.StartsWith(runtime));
            // For example, version 57 with prefix "win" gives DraneNixClient-57-win7-x64.zip.
            var fileName = $"DraneNixClient-{ver}-{runtime}.zip";
            var zipPath = Path.Combine(_appPath, fileName);
            using (var stream = await _httpCdn.GetStreamAsync(fileName))
            using (var output = File.Create(zipPath))
                stream.CopyTo(output);

            var tempZipPath = Path.Combine(_appPath, "temp");
            Utility.EmptyOrCreateDirectory(tempZipPath);
            await Task.Delay(300);
            ZipFile.ExtractToDirectory(zipPath, tempZipPath);
            string versionFolder = VersionFolder(ver);
            // The archive holds a top-level DraneNixClient folder, and only that folder's contents
            // go into the version folder.
            Utility.CopyDirectory(Path.Combine(tempZipPath, "DraneNixClient"), versionFolder);
            // Emptying the temp folder first lets the non-recursive Directory.Delete below remove
            // it.
            Utility.EmptyOrCreateDirectory(tempZipPath);

            await Task.Delay(300); // maybe annoying Windows wont let us instantly delete what we just copied
            Directory.Delete(tempZipPath);
            if (File.Exists(zipPath))
                File.Delete(zipPath);
        }
    }
}
