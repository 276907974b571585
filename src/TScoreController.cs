/*
 * Exposes the HTTP endpoints a scoring client calls: a health check, a fixed ready state, a meta
 * endpoint that only logs, and two routineresult routes. The POST route reads an individual or
 * synchronized result from JSON and scales each element into fixed ten-slot integer arrays. It
 * hands these arrays to DatabaseUtils, then stores the raw JSON with its maturity in the routines
 * table. The GET route returns the newest confirmed raw JSON from that same table. Every action
 * reports through the shared MainForm log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

namespace TScoreWebService
{
    [ApiController]
    public class TScoreController : ControllerBase
    {
        private readonly MainForm _mainForm;
        private readonly string _connectionString;

        /// <summary>
        /// Both values arrive through the constructor. Each action that touches the database opens
        /// its own connection from the string rather than sharing one.
        /// </summary>
        public TScoreController(MainForm mainForm, string connectionString)
        {
            _mainForm = mainForm;
            _connectionString = connectionString;
        }

        [HttpPost("routinemeta")]
        public IActionResult AddRoutineMetaInformation([FromBody] Dictionary<string, string> meta)
        {
            try
            {
                _mainForm.LogMessage($"Received routine meta: {JsonSerializer.Serialize(meta)}");
                return NoContent();
            }
            catch (Exception ex)
            {
                _mainForm.LogMessage($"Error processing meta: {ex.Message}", Color.Red);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("routineresult")]
        public async Task<IActionResult> GetRoutineResult()
        {
            try
            {
                // Fetch the one and only confirmed result (assuming competition end has confirmed it)
                const string sql = @"
                    SELECT full_result 
                    FROM routines 
                    WHERE maturity = 'confirmed'
                    ORDER BY created_at DESC 
                    LIMIT 1";

                await using var conn = new NpgsqlConnection(_connectionString);
                await conn.OpenAsync();

                using var cmd = new NpgsqlCommand(sql, conn);
                // ExecuteScalarAsync returns null when no row matches, and that maps to 404. When
                // several rows are confirmed, the ORDER BY keeps only the newest by created_at.
                var result = await cmd.ExecuteScalarAsync();
                if (result == null)
                {
                    _mainForm.LogMessage("No confirmed routine result found", Color.Yellow);
                    return NotFound();
                }
                else
                {
                    _mainForm.LogMessage("Returned most recent confirmed result");
                    // The stored text is sent unchanged as the body, so the client gets exactly
                    // the JSON that was posted earlier.
                    return Content(result.ToString()!, "application/json");
                }
            }
            catch (Exception ex)
            {
                _mainForm.LogMessage($"Error retrieving result: {ex.Message}", Color.Red);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("state")]
        public IActionResult GetState()
        {
            try
            {
                _mainForm.LogMessage("State requested: ready");
                // Always answers ready; no stored state is consulted.
                return Ok(new { state = "ready" });
            }
            catch (Exception ex)
            {
                _mainForm.LogMessage($"Error getting state: {ex.Message}", Color.Red);
                return StatusCode(500, ex.Message);
            }
        }

        [HttpGet("health")]
        public IActionResult Health()
        {
            _mainForm.LogMessage("Health check received");
            return NoContent();
        }

        [HttpPost("routineresult")]
        public async Task<IActionResult> PostRoutineResult([FromBody] JsonElement result)
        {
            string firstName = "no first name";
            string lastName = "no last name";
            // These values are used when meta is missing. fullName is built here so that a result
            // without meta still saves a name.
            string fullName = firstName + " " + lastName;

            int competitorId = 0;
            int panel = 1;
            int round = 1;
            int length = 10;
            // Each array has ten slots, so upper is 9. Slots past the element count are set to
            // noValue (-1). Arrays a path does not fill stay at 0, such as ToFValues in the
            // synchronized path.
            int[] HDValues = new int[10];
            int[] HDValues2 = new int[10];
            int[] ToFValues = new int[10];
            int[] Score = new int[10];
            int upper = ToFValues.GetUpperBound(0);
            int noValue = -1;

            try
            {
                var rawString = result.GetRawText();
                _mainForm.LogMessage($"Received routine result (length: {rawString.Length} chars)", Color.Cyan);

                // GetProperty throws when type or maturity is absent, and GetString throws when
                // either is a number or object. A JSON null falls back through ??. All of these
                // end in the 400 response below.
                string type = result.GetProperty("type").GetString() ?? "unknown";
                string maturity = result.GetProperty("maturity").GetString() ?? "";

                // Extract individual result
                if (type == "individual" && result.TryGetProperty("individualResult", out var ind))
                {
                    // Meta
                    if (ind.TryGetProperty("meta", out var indHeader))
                    {
                        firstName = indHeader.GetStringOrDefault("firstName", "no first name");
                        lastName = indHeader.GetStringOrDefault("lastName", "no last name");
                        fullName = indHeader.GetStringOrDefault("Name", firstName + " " + lastName);
                        string club = indHeader.GetStringOrDefault("Club", "no club");
                        // Name, when present, overrides the first-and-last combination. With meta
                        // present, a missing Entrant becomes 0, Round becomes 0 and Panel comes
                        // from the shared Settings. Without meta, these stay 0, 1 and 1. A
                        // non-numeric string makes Convert.ToInt32 throw, giving 400.
                        competitorId = Convert.ToInt32(indHeader.GetStringOrDefault("Entrant", "0000"));
                        panel = Convert.ToInt32(indHeader.GetStringOrDefault("Panel", Settings.Default.Panel.ToString()));
                        round = Convert.ToInt32(indHeader.GetStringOrDefault("Round", "0"));
                    }

                    double time = ind.GetProperty("timeOfFlightInSeconds").GetDouble();
                    double compDistance = ind.GetProperty("horizontalDisplacement").GetDouble();
                    // elementCount drives the loop and is passed on unchanged. Above 10, only the
                    // first ten elements are read. If the elements array is shorter than the
                    // count, indexing throws and the request gets 400.
                    length = ind.GetProperty("elementCount").GetInt32();

                    // Loop through elements + pad to 10
                    for (int i = 0; i <= upper; ++i)
                    {
                        if (i < length)
                        {
                            var el = ind.GetProperty("elements")[i];

                            double eleTime = el.GetDoubleOrDefault("timeOfFlightInSeconds");
                            // Displacement is inverted onto a 0 to 10 scale, and Convert.ToInt32
                            // rounds half to even. For example, 0.25 gives 10 * 0.75 = 7.5, stored
                            // as 8. A missing value defaults to 1.0 and is stored as 0.
                            double eleDisplace = 10.0 * (1.0 - el.GetDoubleOrDefault("horizontalDisplacement", 1.0));

                            HDValues[i] = Convert.ToInt32(eleDisplace);
                            // Time of flight is stored in whole milliseconds: 1.2345 s gives
                            // 1234.5, which rounds to even as 1234.
                            ToFValues[i] = Convert.ToInt32(eleTime * 1000.0);
                        }
                        else
                        {
                            HDValues[i] = noValue;
                            ToFValues[i] = noValue;
                        }

                        _mainForm.LogMessage($"    Element {i + 1}: ToF: {ToFValues[i]:N0}ms, HD: {HDValues[i]:N0}", Color.DodgerBlue);
                    }

                    // Save to tscore database
                    await DatabaseUtils.SaveIndToTScore(_mainForm, panel, competitorId, round, HDValues, ToFValues,
                                                  time, length, fullName);

                    _mainForm.LogMessage($"Individual: {length} elements, ToF: {time:F3}s, HD: {compDistance:F2}", Color.Cyan);
                }
                // Extract synchronized result
                else if (type == "synchronized" && result.TryGetProperty("synchronizedResult", out var syn))
                {
                    if (syn.TryGetProperty("meta", out var synHeader))
                    {
                        firstName = synHeader.GetStringOrDefault("firstName", "no first name");
                        lastName = synHeader.GetStringOrDefault("lastName", "no last name");
                        fullName = synHeader.GetStringOrDefault("Name", firstName + " " + lastName);
                        string club = synHeader.GetStringOrDefault("Club", "no club");
                        competitorId = Convert.ToInt32(synHeader.GetStringOrDefault("Entrant", "0000"));
                        panel = Convert.ToInt32(synHeader.GetStringOrDefault("Panel", Settings.Default.Panel.ToString()));
                        round = Convert.ToInt32(synHeader.GetStringOrDefault("Round", "0"));
                    }

                    double scoreValue = syn.GetProperty("synchronizedScore").GetDouble();
                    // effectiveElementCount is only logged.
                    int effectiveCount = syn.GetProperty("effectiveElementCount").GetInt32();
                    length = syn.GetProperty("elementCount").GetInt32();

                    // Loop through elements + pad to 10
                    for (int i = 0; i <= upper; ++i)
                    {
                        if (i < length)
                        {
                            var el = syn.GetProperty("elements")[i];

                            double elementScore = 10.0 * (1.0 - el.GetDoubleOrDefault("synchronizedScore", 1.0));
                            // The sync score uses the same inversion and then a further factor of
                            // 10, giving 0 to 100. For example, 0.9 becomes about 1.0 and is
                            // stored as 10.
                            Score[i] = Convert.ToInt32(elementScore * 10.0);

                            double elementDist1 = 10.0 * (1.0 - el.GetDoubleOrDefault("horizontalDisplacementTrampoline1", 1.0));
                            HDValues[i] = Convert.ToInt32(elementDist1);

                            double elementDist2 = 10.0 * (1.0 - el.GetDoubleOrDefault("horizontalDisplacementTrampoline2", 1.0));
                            HDValues2[i] = Convert.ToInt32(elementDist2);
                        }
                        else
                        {
                            HDValues[i] = noValue;
                            HDValues2[i] = noValue;
                            Score[i] = noValue;
                        }

                        _mainForm.LogMessage($"    Element {i + 1}: Syn: {Score[i]:N0}, HD1: {HDValues[i]:N0}, HD2: {HDValues2[i]:N0}", Color.DodgerBlue);
                    }

                    // Save to tscore database
                    await DatabaseUtils.SaveSynToTScore(_mainForm, panel, competitorId, round, HDValues, HDValues2,
                                                  Score, scoreValue, length, fullName);

                    _mainForm.LogMessage($"  Synchronized: {length} elements ({effectiveCount} effective), Score: {scoreValue:F2}", Color.Cyan);
                }

                // Kept whole, so that GET routineresult can return the latest confirmed result
                await using (var conn = new NpgsqlConnection(_connectionString))
                {
                    // This insert runs after the tscore save, so a failed tscore save skips it. A
                    // result whose type is neither individual nor synchronized skips the tscore
                    // save but is still stored here.
                    await conn.OpenAsync();
                    using var insert = new NpgsqlCommand("INSERT INTO routines (full_result, maturity) VALUES (@full_result, @maturity)", conn);
                    // The raw text is bound as a parameter, not spliced into the SQL.
                    insert.Parameters.AddWithValue("full_result", rawString);
                    insert.Parameters.AddWithValue("maturity", maturity);
                    await insert.ExecuteNonQueryAsync();
                }

                return NoContent();
            }
            catch (Exception ex)
            {
                _mainForm.LogMessage($"Error saving result: {ex.Message}", Color.Red);
                // A missing property, a bad number or a database error is answered with 400 and
                // the exception message, even when the tscore save had already succeeded.
                return BadRequest(ex.Message);
            }
        }

    }
}
