using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TScoreWebService.Tests
{
  /// <summary>
  /// Runs the real MainForm on an STA thread with Application.Run and works it as a user does:
  /// typing into its fields, clicking its buttons and reading its log. The measuring system's
  /// calls and the test database are reached from here too.
  /// </summary>
  public sealed class FormDriver : IDisposable
  {
    // Mono's ApplicationData is $XDG_CONFIG_HOME, read at each call, so the settings file lands in
    // a throwaway folder and never in the user's.
    private static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "tscore-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string SettingsFile = Path.Combine(ConfigFolder, "TScoreWebService", "settings.json");
    public static readonly string DbServer = Environment.GetEnvironmentVariable("TSCORE_TEST_PGSERVER") ?? "127.0.0.1:5432";
    public static readonly string DbName = Environment.GetEnvironmentVariable("TSCORE_TEST_PGDATABASE") ?? "tscore_test";
    private static readonly HttpClient Http = new HttpClient();
    private static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

    static FormDriver()
    {
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
      // Mono's WindowsFormsSynchronizationContext posts every await's continuation to a control
      // of the first UI thread, so all the forms run, one after another, on this one thread.
      var thread = new Thread(() =>
      {
        foreach (Action work in UiWork.GetConsumingEnumerable())
        {
          work();
        }
      });
      thread.SetApartmentState(ApartmentState.STA);
      thread.IsBackground = true;
      thread.Start();
    }

    public readonly MainForm Form;
    private readonly ManualResetEventSlim _closed = new ManualResetEventSlim();

    public FormDriver()
    {
      var shown = new ManualResetEventSlim();
      MainForm? form = null;
      UiWork.Add(() =>
      {
        form = new MainForm();
        form.Shown += (s, e) => shown.Set();
        Application.Run(form);
        _closed.Set();
      });
      Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the form was never shown");
      Form = form!;
    }

    public T OnUi<T>(Func<T> action) => (T)Form.Invoke(action);
    private Control Find(string name) => Form.Controls.Find(name, true)[0];
    public string Text(string name) => OnUi(() => Find(name).Text);
    public bool Enabled(string name) => OnUi(() => Find(name).Enabled);
    public string Log => Text("txtLog");
    public void Type(string name, string text) => OnUi(() => Find(name).Text = text);
    public void Click(string name) => OnUi(() => { ((Button)Find(name)).PerformClick(); return true; });

    public void WaitForLog(string part)
    {
      DateTime until = DateTime.Now.AddSeconds(30);
      while (!Log.Contains(part))
      {
        Assert.True(DateTime.Now < until, $"the log never said \"{part}\":\n{Log}");
        Thread.Sleep(100);
      }
    }

    /// <summary>Types this machine's test database (or the server given) and a free port in, then clicks Start Service.</summary>
    public int StartService(string? server = null)
    {
      Type("txtPGServer", server ?? DbServer);
      Type("txtPGDatabase", DbName);
      var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
      listener.Start();
      int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      OnUi(() => ((NumericUpDown)Find("numPort")).Value = port);
      Click("btnStartStop");
      WaitForLog("Service started successfully");
      return port;
    }

    public static Task<HttpResponseMessage> Get(int port, string path) =>
      Http.GetAsync($"http://127.0.0.1:{port}/{path}");

    public static Task<HttpResponseMessage> Post(int port, string path, string json) =>
      Http.PostAsync($"http://127.0.0.1:{port}/{path}", new StringContent(json, Encoding.UTF8, "application/json"));

    /// <summary>Runs SQL on the test database with $1, $2... as parameters; returns each row's values joined by commas.</summary>
    public static List<string> Sql(string sql, params object[] values)
    {
      using var conn = new NpgsqlConnection($"Host={DbServer};Database={DbName};Username=postgres;Password=postgres");
      conn.Open();
      using var cmd = new NpgsqlCommand(sql, conn);
      foreach (object value in values)
      {
        cmd.Parameters.Add(new NpgsqlParameter { Value = value });
      }
      using var reader = cmd.ExecuteReader();
      var rows = new List<string>();
      while (reader.Read())
      {
        rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
      }
      return rows;
    }

    public void Dispose()
    {
      if (Text("btnStartStop") == "Stop Service")
      {
        Click("btnStartStop");
        WaitForLog("Service stopped.");
      }
      OnUi(() => { Form.Close(); return true; });
      _closed.Wait(TimeSpan.FromSeconds(30));
    }
  }
}
