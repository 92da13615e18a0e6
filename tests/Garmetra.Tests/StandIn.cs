using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using fenvelin;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmetra.Tests
{
  // What the tests share: the web stand-in (tests/run.sh starts it), the data set of stubs/data and the worker's services pointed
  // at the stand-in.
  internal static class StandIn
  {
    public static readonly HttpClient Web = new HttpClient { BaseAddress = new Uri("https://localhost/") };

    // stubs/data of the repository (the folder above the tests' build that holds garmetra.sln).
    public static readonly string Data = Path.Combine(FindRoot(), "stubs", "data");

    private static string FindRoot()
    {
      var dir = AppContext.BaseDirectory;
      while (!File.Exists(Path.Combine(dir, "garmetra.sln")))
      {
        dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
      }
      return dir;
    }

    public static JObject SampleReport() => JObject.Parse(File.ReadAllText(Path.Combine(Data, "sample-report.json")));

    public static StringContent Json(JObject value) => new StringContent(value.ToString(), Encoding.UTF8, "application/json");

    // Signs the user in with its password (user-pass) as the client does and returns the token.
    public static async Task<string> SignInAsync(string user)
    {
      var login = await Web.PostAsync("account/loginclient", Json(new JObject { ["Username"] = user, ["Password"] = user + "-pass" }));
      return (string)JObject.Parse(await login.Content.ReadAsStringAsync())["Token"];
    }

    // Queues the report through the stand-in (path: queue/{user} or gnqueue/{user}, with its query) and returns its id.
    public static async Task<string> QueueAsync(string path, JObject report)
    {
      var queued = await Web.PostAsync("standin/" + path, new StringContent(report.ToString()));
      queued.EnsureSuccessStatusCode();
      return (string)JObject.Parse(await queued.Content.ReadAsStringAsync())["ReportId"];
    }

    // The services as the worker builds them, its hosts at the stand-in, signed in as the user; settings adds to them.
    public static async Task<ClientServices> ServicesAsync(string user, string folder, Dictionary<string, string> settings = null)
    {
      var config = new Dictionary<string, string>(settings ?? new Dictionary<string, string>())
      {
        ["WowSettings:SimWebHost"] = "localhost",
        ["WowSettings:SimNotifierHost"] = "localhost",
        ["ClientUserSettings:Username"] = user,
        ["ClientUserSettings:Token"] = await SignInAsync(user)
      };
      return new ClientServices(new ConfigurationBuilder().AddInMemoryCollection(config).Build(), folder);
    }

    // Signs in and connects as the worker does, with the storage credentials the stand-in hands out; the user's queues start empty.
    public static async Task<ClientServices> ConnectAsync(string user, string folder, Dictionary<string, string> settings = null)
    {
      var services = await ServicesAsync(user, folder, settings);
      Assert.True(await services.ConnectAsync(Path.Combine(folder, "version1")));
      await services.InitializeAsync();
      await services.ClearQueuesAsync();
      return services;
    }
  }
}
