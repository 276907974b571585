/*
 * Posts results to routineresult as the measuring system would, then checks the HTTP status, the
 * log, and the Scores and panelStatus rows the service writes for the seeded entrant.
 */
using System.Net;

namespace TScoreWebService.Tests
{
  /// <summary>
  /// Results posted as the measuring system does, against a database seeded with entrant 12 in
  /// round 2 on panel 1.
  /// </summary>
  public class ResultTests
  {
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts from these rows, with all three
    /// statuses Waiting.
    /// </summary>
    public ResultTests()
    {
      FormDriver.Sql("TRUNCATE Scores, panelStatus, Entrants, routines");
      FormDriver.Sql("INSERT INTO Entrants (id, name) VALUES ($1, $2)", 12, "Ann Smith");
      FormDriver.Sql("INSERT INTO panelStatus (panel, entrant, round, statusTF, StatusJ7, StatusJ8) VALUES ($1, $2, $3, $4, $4, $4)", 1, 12, 2, "Waiting");
    }

    // Element i flies (i + 1) / 2 seconds with a displacement of 0.2.
    private static string Individual(int count, string panel = "1") =>
      "{\"type\":\"individual\",\"maturity\":\"confirmed\",\"individualResult\":{\"meta\":{\"Panel\":\"" + panel + "\"}," +
      $"\"timeOfFlightInSeconds\":3.5,\"horizontalDisplacement\":0.2,\"elementCount\":{count},\"elements\":[" +
      string.Join(",", Enumerable.Range(1, count).Select(i => $"{{\"timeOfFlightInSeconds\":{i * 0.5},\"horizontalDisplacement\":0.2}}")) + "]}}";

    /// <summary>
    /// The trampoline displacements differ, 0.2 and 0.3, so the two judges' rows can be told apart.
    /// </summary>
    private static string Synchronized()
    {
      string element = "{\"synchronizedScore\":0.1,\"horizontalDisplacementTrampoline1\":0.2,\"horizontalDisplacementTrampoline2\":0.3}";
      return "{\"type\":\"synchronized\",\"maturity\":\"provisional\",\"synchronizedResult\":{\"meta\":{\"Panel\":\"1\"}," +
        $"\"synchronizedScore\":8.5,\"effectiveElementCount\":2,\"elementCount\":2,\"elements\":[{element},{element}]}}}}";
    }

    /// <summary>
    /// Scores are read under entrant -12, the negated seeded entrant, which is where the service is
    /// expected to write them.
    /// </summary>
    private static List<string> Scores() =>
      FormDriver.Sql("SELECT judge, tof, d1, d2, d3, d10, d11 FROM Scores WHERE entrant = $1 AND round = $2 AND panel = $3 ORDER BY judge", -12, 2, 1);

    private static List<string> Status() =>
      FormDriver.Sql("SELECT statusTF, StatusJ7, StatusJ8 FROM panelStatus WHERE panel = $1", 1);

    [Fact]
    public async Task IndividualResultReplacesThePanelsScores()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Post(port, "routineresult", Individual(2))).StatusCode);
      // Element times 0.5 and 1.0 seconds become 500 and 1000 for judge 100, unused element
      // columns hold -1, and d11 holds the count 2.
      Assert.Equal(new[] { "7,,8,8,-1,-1,", "100,3.5,500,1000,-1,-1,2" }, Scores());
      // An individual result marks statusTF and StatusJ7 as ScoreOK and leaves StatusJ8 Waiting.
      Assert.Equal(new[] { "ScoreOK,ScoreOK,Waiting" }, Status());

      // Past nine elements the count is stored as -1, and only the first ten are kept.
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Post(port, "routineresult", Individual(12))).StatusCode);
      // There are still two rows, so the earlier scores were replaced; element 10 at 5.0 seconds
      // gives 5000.
      Assert.Equal(new[] { "7,,8,8,8,8,", "100,3.5,500,1000,1500,5000,-1" }, Scores());
    }

    [Fact]
    public async Task SynchronizedResultFillsThreeJudges()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Post(port, "routineresult", Synchronized())).StatusCode);
      // Judge 200 takes the overall synchronized score 8.5 in tof, and judges 7 and 8 differ as
      // their trampoline displacements do.
      Assert.Equal(new[] { "7,,8,8,-1,-1,", "8,,7,7,-1,-1,", "200,8.5,90,90,-1,-1,2" }, Scores());
      Assert.Equal(new[] { "ScoreOK,ScoreOK,ScoreOK" }, Status());
    }

    [Fact]
    public async Task UnreachableDatabaseFailsTheResultAndLogsNoSummary()
    {
      using var app = new FormDriver();
      // Starting succeeds even with an unreachable database server; the failure shows only when a
      // result is saved.
      int port = app.StartService(server: "127.0.0.1:1");
      Assert.Equal(HttpStatusCode.BadRequest, (await FormDriver.Post(port, "routineresult", Individual(2))).StatusCode);
      Assert.Equal(HttpStatusCode.BadRequest, (await FormDriver.Post(port, "routineresult", Synchronized())).StatusCode);
      // Waiting for the error first lets the log catch up, so the absence checks cannot pass
      // merely because it lags.
      app.WaitForLog("Error saving result: Failed to connect to 127.0.0.1:1");
      // The failed save reaches the request's own error handling, before the summary line.
      Assert.DoesNotContain("Individual:", app.Log);
      Assert.DoesNotContain("Synchronized:", app.Log);
    }

    [Fact]
    public async Task PanelWithoutStatusRowWritesNothing()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      // Panel 2 has no status row, yet the post still answers 204; only the log and the empty
      // Scores table show the problem.
      Assert.Equal(HttpStatusCode.NoContent, (await FormDriver.Post(port, "routineresult", Individual(2, panel: "2"))).StatusCode);
      app.WaitForLog("missing entrant or round");
      Assert.Empty(FormDriver.Sql("SELECT * FROM Scores"));
    }

    [Fact]
    public async Task ConfirmedResultIsReturnedOncePosted()
    {
      using var app = new FormDriver();
      int port = app.StartService();
      // Before any result is posted there is nothing to return.
      Assert.Equal(HttpStatusCode.NotFound, (await FormDriver.Get(port, "routineresult")).StatusCode);

      string json = Individual(2);
      await FormDriver.Post(port, "routineresult", json);
      var response = await FormDriver.Get(port, "routineresult");
      Assert.Equal(HttpStatusCode.OK, response.StatusCode);
      // The stored body comes back as the exact text posted.
      Assert.Equal(json, await response.Content.ReadAsStringAsync());
    }
  }
}
