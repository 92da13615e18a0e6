using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa;
using fenvelin;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Garmetra.Tests
{
  // The driver installs the version the web service names into versionN/ (needs the stand-ins: stubs/start.sh zips the
  // published program for the version it serves).
  public class DriverTests
  {
    [Fact]
    public async Task InstallsTheLatestVersionFromItsZipAndRemovesOldVersions()
    {
      using var app = new AppFolder();
      app.Write("runtime.txt", "debian");
      Directory.CreateDirectory(app.Combine("version1"));
      using var services = Services(app);
      var latest = await services.HttpWeb.GetStringAsync("api/wow/sim/version2");

      await new Driver(app.Path, services.WowOptions, services.HttpWeb, false).UpdateAsync();

      // The only folder left is the new one, so the version1 folder made above has been removed.
      Assert.Equal(new[] { $"version{latest}" }, Directory.GetDirectories(app.Path).Select(Path.GetFileName));
      Assert.True(File.Exists(app.Combine($"version{latest}", "garmetra.dll")));
      Assert.True(File.GetUnixFileMode(app.Combine($"version{latest}", "garmetra")).HasFlag(UnixFileMode.UserExecute));
      // runtime.txt is still the only top-level file, so nothing downloaded stays beside it.
      Assert.Equal(new[] { "runtime.txt" }, Directory.GetFiles(app.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task DebugCopiesItsOwnFolderButNotTheVersionFolderTheCacheOrTheLockFile()
    {
      using var app = new AppFolder();
      app.Write("garmetra.dll", "this build");
      app.Write("settings.json", "{}");
      app.Write(Path.Combine("logs", "errors.txt"), "log");
      app.Write(Path.Combine("cache", "data.csv"), "csv");
      using var services = Services(app);
      var latest = int.Parse(await services.HttpWeb.GetStringAsync("api/wow/sim/version2"));
      // Pointing SimVersion at the latest version makes the copy land in the folder that already
      // holds an older garmetra.dll, which must be overwritten.
      services.WowOptions.Value.SimVersion = latest;
      app.Write(Path.Combine($"version{latest}", "garmetra.dll"), "an older copy");
      // The program holds its lock file open without sharing while the driver runs.
      using var lockFile = File.Open(app.Write("zamr", ""), FileMode.Open, FileAccess.ReadWrite, FileShare.None);

      await new Driver(app.Path, services.WowOptions, services.HttpWeb, true).UpdateAsync();

      var version = app.Combine($"version{latest}");
      Assert.Equal("this build", File.ReadAllText(Path.Combine(version, "garmetra.dll")));
      Assert.True(File.Exists(Path.Combine(version, "settings.json")));
      Assert.True(File.Exists(Path.Combine(version, "logs", "errors.txt")));
      // logs is the only copied subfolder; cache and the version folder itself are left out.
      Assert.Equal(new[] { Path.Combine(version, "logs") }, Directory.GetDirectories(version));
      Assert.False(File.Exists(Path.Combine(version, "zamr")));
    }

    [Fact]
    public async Task AMissingZipIsRetriedThenCannotUpdate()
    {
      using var app = new AppFolder();
      // The stand-in serves no zip for this runtime.
      app.Write("runtime.txt", "win7");
      using var services = Services(app);
      var watch = Stopwatch.StartNew();

      var error = await Assert.ThrowsAsync<ChillInvalidOperationException>(
        () => new Driver(app.Path, services.WowOptions, services.HttpWeb, false).UpdateAsync());

      Assert.StartsWith("Could not update.", error.Message);
      // Three tries with a wait of at least 3 seconds before each retry.
      Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(6), $"gave up after {watch.Elapsed}");
    }

    // The services as the program builds them from settings.json, pointed at the stand-in.
    private static ClientServices Services(AppFolder app)
    {
      // Only the host and the static URL are set, so every other setting keeps its default.
      var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
      {
        ["WowSettings:SimWebHost"] = "localhost",
        ["WowSettings:ClientStaticUrl"] = "https://localhost/amrbeta/client/",
      }).Build();
      return new ClientServices(config, app.Combine("logs"));
    }

    private sealed class AppFolder : IDisposable
    {
      /// <summary>
      /// A GUID in the name gives each AppFolder a folder of its own.
      /// </summary>
      public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garmetra-driver-" + Guid.NewGuid().ToString("N"))).FullName;

      public string Combine(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

      /// <summary>
      /// Parent folders are created first, so nested names such as logs/errors.txt work; the full
      /// path is returned for opening the lock file.
      /// </summary>
      public string Write(string file, string text)
      {
        var path = Combine(file);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
      }

      /// <summary>
      /// Deletes recursively, including anything the driver wrote.
      /// </summary>
      public void Dispose() => Directory.Delete(Path, true);
    }
  }
}
