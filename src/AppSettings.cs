/*
 * Keeps a settable copy of the database, port, panel and round settings; each property starts from
 * Settings.Default when an instance is created, and setting a property here does not change
 * Settings.Default.
 */
namespace TScoreWebService
{
  // Provides access to the program settings.
  public class AppSettings
  {
    public string ConnectionString { get; set; }
      = Settings.Default.ConnectionString;
    public string PGServer { get; set; }
      = Settings.Default.PGServer;
    public string PGDatabase { get; set; }
      = Settings.Default.PGDatabase;
    public string PGUserAccount { get; set; }
      = Settings.Default.PGUserAccount;
    public string PGPassword { get; set; }
      = Settings.Default.PGPassword;
    public int ServicePort { get; set; }
      = Settings.Default.ServicePort;
    public int Panel { get; set; }
      = Settings.Default.Panel;
    public int Round { get; set; }
      = Settings.Default.Round;
  }
}
