/*
 * Starts the program by running MainForm on an STA thread with visual styles.
 */
namespace TScoreWebService
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm());
    }
  }
}
