/*
 * Starts and stops the service through the form and checks the health, state and routinemeta
 * endpoints and the refusal of bad routineresult bodies.
 */
using System.Net;

namespace TScoreWebService.Tests
{
  public class ServiceTests
  {
    [Fact]
    public async Task StartServiceAnswersHealthAndStopReleasesThePort()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      // While running, the label names the port, the button offers Stop and the server field is
      // locked.
      Assert.Equal($"Status:   Listening for QIRA on port {port}", app.Text("lblStatus"));
      Assert.Equal("Stop Service", app.Text("btnStartStop"));
      Assert.False(app.Enabled("txtPGServer"));
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Get(port, "health")).StatusCode);
      app.WaitForLog("Health check received");

      app.Click("btnStartStop");
      app.WaitForLog("Service stopped.");
      Assert.Equal("Status: Stopped", app.Text("lblStatus"));
      Assert.Equal("Start Service", app.Text("btnStartStop"));
      Assert.True(app.Enabled("txtPGServer"));

      // Clearing the log first means the wait below can only match the new start message, not the
      // earlier one.
      app.Click("btnClearLog");
      app.Click("btnStartStop");
      app.WaitForLog("Service started successfully");
      // The same port answers again, so stopping released it.
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Get(port, "health")).StatusCode);
    }

    [Fact]
    public async Task StateAnswersReady()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      var response = await FormDriver.Get(port, "state");
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      Assert.Equal("{\"state\":\"ready\"}", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RoutineMetaIsLogged()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      var response = await FormDriver.Post(port, "routinemeta", "{\"Entrant\":\"12\",\"Name\":\"Ann Smith\"}");
      Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
      // The body is logged exactly as posted.
      app.WaitForLog("Received routine meta: {\"Entrant\":\"12\",\"Name\":\"Ann Smith\"}");
    }

    [Fact]
    public async Task RoutineResultThatIsNotAResultIsRefused()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      // Valid JSON without a result type reaches saving and fails there.
      Assert.Equal(HttpStatusCode.BadRequest, (await FormDriver.Post(port, "routineresult", "{\"maturity\":\"confirmed\"}")).StatusCode);
      app.WaitForLog("Error saving result");
      // A body that is not JSON fails JsonElementInputFormatter's parse, which records a model
      // error, and is also answered 400.
      Assert.Equal(HttpStatusCode.BadRequest, (await FormDriver.Post(port, "routineresult", "not json")).StatusCode);
    }
  }
}
