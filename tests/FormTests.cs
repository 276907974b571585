/*
 * Checks the main form's settings and log handling: defaults when no settings file exists, values
 * kept across a close and reopen, and clearing the log.
 */
namespace TScoreWebService.Tests
{
  public class FormTests
  {
    [Fact]
    public void StartWithoutSettingsShowsTheDefaults()
    {
      // Every FormDriver shares one settings file, so it is deleted here to make the form start
      // from nothing.
      if (File.Exists(FormDriver.SettingsFile))
      {
        File.Delete(FormDriver.SettingsFile);
      }
      using var app = new FormDriver();
      Assert.Contains("No saved settings found, using defaults", app.Log);
      Assert.Equal("demo_uk_rcc_02", app.Text("txtPGDatabase"));
      Assert.Equal("postgres", app.Text("txtPGLogon"));
      Assert.Equal("8080", app.Text("numPort"));
    }

    [Fact]
    public void TestConnectionReachesTheDatabaseAndKeepsWhatWasTyped()
    {
      using (var app = new FormDriver())
      {
        app.Type("txtPGServer", FormDriver.DbServer);
        app.Type("txtPGDatabase", FormDriver.DbName);
        app.Click("btnTestConnection");
        app.WaitForLog("Database connection successful!");
      }
      // After the form has closed, the settings file must already name the typed database.
      Assert.Contains(FormDriver.DbName, File.ReadAllText(FormDriver.SettingsFile));

      using var again = new FormDriver();
      Assert.Contains("Settings loaded ok", again.Log);
      Assert.Equal(FormDriver.DbServer, again.Text("txtPGServer"));
      Assert.Equal(FormDriver.DbName, again.Text("txtPGDatabase"));
    }

    [Fact]
    public void ClearLogEmptiesTheLog()
    {
      using var app = new FormDriver();
      // The startup settings message means the log has text to clear.
      Assert.NotEqual("", app.Log);
      app.Click("btnClearLog");
      Assert.Equal("", app.Log);
    }
  }
}
