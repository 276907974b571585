/*
 * Writes judged scores for a panel into a PostgreSQL database through Npgsql, with one method for
 * individual entries and one for synchronised entries. Each method opens its own connection and
 * reads the panel's current entrant, round and name from panelStatus joined to Entrants. Then,
 * inside one transaction, it deletes and re-inserts the panel's rows in Scores and marks the
 * panel's status columns 'ScoreOK'. Entrant ids are stored negated, so the deletes only match rows
 * stored under the negated id. Progress and save failures go to mainForm.LogMessage rather than
 * back to the caller, but errors before the transaction's try block propagate.
 */
using Npgsql;
using System;
using System.Drawing;

namespace TScoreWebService
{
    /// <summary>
    /// Holds only static save methods. Each call builds and disposes its own connection from
    /// Settings.Default.ConnectionString, so calls share nothing in memory and meet only through
    /// the database rows they touch.
    /// </summary>
    public class DatabaseUtils
    {

        /// <summary>
        /// Saves one individual result: a judge 100 row carrying ToF, the ten ToFs values and
        /// moves, and a judge 7 row with the ten HDScores values. The entrant, round and fullName
        /// arguments are only fallbacks, because the panel lookup always runs and overwrites them
        /// when a row is found. ToFs and HDScores must each hold at least ten items; any further
        /// items are ignored.
        /// </summary>
        public static async Task SaveIndToTScore(MainForm mainForm, int panel, int entrant, int round, int[] HDScores, int[] ToFs, double ToF, int moves, string fullName)
        {
            // Improved code - look up panel first, then lookup entrant 
            bool usePanelLookup = true;

            // If we only have a panel number, look it up
            await using (NpgsqlConnection conn = new NpgsqlConnection(Settings.Default.ConnectionString))
            {

                // A failure to open is not caught here and reaches the caller as a faulted task.
                await conn.OpenAsync();

                // This needs to be the normal code
                if ((entrant == 0 || round == 0) || usePanelLookup)
                {

                    // Get the entrant, round and panel status ----------------------------------------------------------------------
                    var lookupPanel = new NpgsqlCommand(@"
                    SELECT entrant, round, statusTF, name FROM panelStatus INNER JOIN Entrants ON panelStatus.entrant = Entrants.id
                    WHERE Panel = @panel
                    LIMIT 1", conn);
                    // The inner join drops any panel whose entrant has no Entrants row, and LIMIT
                    // 1 keeps a single row even if several panelStatus rows share this panel
                    // number.
                    lookupPanel.Parameters.AddWithValue("panel", panel);

                    // The reader is closed below before any other command runs on this connection,
                    // since Npgsql allows only one open reader per connection.
                    var lookupPanelReader = await lookupPanel.ExecuteReaderAsync();
                    if (lookupPanelReader != null)
                    {
                        // When no row comes back, entrant, round and fullName keep the values
                        // passed in; a caller that passed zeros then reaches the missing entrant
                        // or round log below instead of saving.
                        if (lookupPanelReader.Read())
                        {
                            // Indexes follow the SELECT list: 0 is entrant, 1 is round and 3 is
                            // name.
                            entrant = Convert.ToInt32(lookupPanelReader[0]);
                            round = Convert.ToInt32(lookupPanelReader[1]);
                            // A NULL name keeps the caller's fullName for the log messages.
                            fullName = lookupPanelReader[3] as string ?? fullName;
                        }
                        lookupPanelReader.Close();
                    }
                    else
                    {
                        mainForm.LogMessage("Could not find entrant ID for name: " + fullName, Color.Red);
                        return;
                    }
                }

                // Save the result if there is an entrant and round
                if (entrant > 0 && round > 0)
                {

                    // The deletes, inserts and status update all run inside this transaction, so
                    // they commit together or are rolled back together. BeginTransaction sits
                    // outside the try, so a failure to start it propagates to the caller.
                    await using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Send a minus entrant to indicate not seen by yet
                            entrant = -entrant;

                            // Delete any ToF
                            var cmd = new NpgsqlCommand(@"
                            DELETE FROM Scores WHERE entrant=@entrant AND round=@round AND panel=@panel AND judge=@judge", conn);
                            // Because entrant was negated just above, every delete, insert and log
                            // line below uses the negative id. For entrant 42 the rows are written
                            // and logged as -42, and the deletes only clear rows stored under -42.
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 100);
                            // The DELETE's scalar result is discarded, and deleting zero rows is
                            // not an error, so the first save for a panel goes through.
                            await cmd.ExecuteScalarAsync();

                            // Delete any HD
                            cmd = new NpgsqlCommand(@"
                            DELETE FROM Scores WHERE entrant = @entrant AND round = @round AND panel = @panel AND judge = @judge", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 7);
                            await cmd.ExecuteScalarAsync();

                            //  Now insert the result for the ToF
                            cmd = new NpgsqlCommand(@"
                            INSERT INTO Scores (entrant, round, panel, judge, tof, d1, d2, d3, d4, d5, d6, d7, d8, d9, d10, d11)
                            VALUES (@entrant, @round, @panel, @judge, @tof, @d1, @d2, @d3, @d4, @d5, @d6, @d7, @d8, @d9, @d10, @moves)
                            ", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 100);
                            cmd.Parameters.AddWithValue("tof", ToF);
                            cmd.Parameters.AddWithValue("d1", ToFs[0]);
                            cmd.Parameters.AddWithValue("d2", ToFs[1]);
                            cmd.Parameters.AddWithValue("d3", ToFs[2]);
                            cmd.Parameters.AddWithValue("d4", ToFs[3]);
                            cmd.Parameters.AddWithValue("d5", ToFs[4]);
                            cmd.Parameters.AddWithValue("d6", ToFs[5]);
                            cmd.Parameters.AddWithValue("d7", ToFs[6]);
                            cmd.Parameters.AddWithValue("d8", ToFs[7]);
                            cmd.Parameters.AddWithValue("d9", ToFs[8]);
                            cmd.Parameters.AddWithValue("d10", ToFs[9]);
                            // Move counts above 9 are stored as -1 in column d11: moves 12 saves
                            // -1, while 7 saves 7. Zero and negative values pass through
                            // unchanged.
                            cmd.Parameters.AddWithValue("moves", moves > 9 ? -1 : moves);
                            // The ToF insert runs before HDScores is read, so an HDScores shorter
                            // than ten items throws only after this insert, and the rollback in
                            // the catch undoes it.
                            await cmd.ExecuteScalarAsync();
                            mainForm.LogMessage($"Saved ToF for {fullName} ({entrant}), Round: {round}", Color.Cyan);

                            // Now the HD
                            cmd = new NpgsqlCommand(@"
                            INSERT INTO Scores (entrant, round, panel, judge, d1, d2, d3, d4, d5, d6, d7, d8, d9, d10)
                            VALUES (@entrant, @round, @panel, @judge, @d1, @d2, @d3, @d4, @d5, @d6, @d7, @d8, @d9, @d10)
                            ", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 7);
                            cmd.Parameters.AddWithValue("d1", HDScores[0]);
                            cmd.Parameters.AddWithValue("d2", HDScores[1]);
                            cmd.Parameters.AddWithValue("d3", HDScores[2]);
                            cmd.Parameters.AddWithValue("d4", HDScores[3]);
                            cmd.Parameters.AddWithValue("d5", HDScores[4]);
                            cmd.Parameters.AddWithValue("d6", HDScores[5]);
                            cmd.Parameters.AddWithValue("d7", HDScores[6]);
                            cmd.Parameters.AddWithValue("d8", HDScores[7]);
                            cmd.Parameters.AddWithValue("d9", HDScores[8]);
                            cmd.Parameters.AddWithValue("d10", HDScores[9]);
                            await cmd.ExecuteScalarAsync();
                            mainForm.LogMessage($"Saved HD  for {fullName} ({entrant}), Round: {round}", Color.Cyan);

                            // Change the status to Score OK
                            var update = new NpgsqlCommand(@"
                    UPDATE panelStatus
                    SET statusTF = 'ScoreOK', StatusJ7 = 'ScoreOK' 
                    WHERE panel = @panel", conn);
                            // The update matches on panel alone, so every panelStatus row with
                            // this panel number is marked, not only the entrant's row.
                            update.Parameters.AddWithValue("panel", panel);
                            await update.ExecuteNonQueryAsync();
                            mainForm.LogMessage("Updated Panel Status to ScoreOK", Color.Cyan);


                            // Until this commit succeeds, the Cyan log lines above describe work
                            // that can still be rolled back. A failing commit also lands in the
                            // catch.
                            await transaction.CommitAsync();

                        }
                        catch (Exception e)
                        {
                            // The exception is logged and not rethrown, so the returned task
                            // completes normally and the caller cannot tell a failed save from a
                            // successful one.
                            await transaction.RollbackAsync();
                            mainForm.LogMessage($"Could not save result - {e.Message} for ({fullName} ({entrant}), Round: {round})", Color.Red);
                        }
                    }
                }
                else
                {
                    // Reached when the lookup found no row and the caller passed a zero or
                    // negative entrant or round.
                    mainForm.LogMessage($"Could not save TScore result - missing entrant or round ({fullName} ({entrant}), Round: {round}", Color.Red);
                }
                // Also runs on the missing entrant or round path; the await using block disposes
                // the connection in any case.
                conn.Close();
            }
        }




        /// <summary>
        /// Synchronised variant with the same lookup, negation and transaction as SaveIndToTScore,
        /// but it replaces three rows. Judge 200 holds scoreSyn, the ten Sync values and moves;
        /// judge 7 holds HDScores; judge 8 holds HDScore2. All three arrays need at least ten
        /// items, and StatusJ8 is marked along with statusTF and StatusJ7.
        /// </summary>
        public static async Task SaveSynToTScore(MainForm mainForm, int panel, int entrant, int round, int[] HDScores, int[] HDScore2, int[] Sync, double scoreSyn, int moves, string fullName)
        {
            // Improved code - look up panel first, then lookup entrant 
            bool usePanelLookup = true;

            // If we only have a panel number, look it up
            await using (NpgsqlConnection conn = new NpgsqlConnection(Settings.Default.ConnectionString))
            {

                // As in the individual save, errors from opening, the lookup and BeginTransaction
                // sit outside the try and reach the caller.
                await conn.OpenAsync();

                // This needs to be the normal code
                if ((entrant == 0 || round == 0) || usePanelLookup)
                {

                    // Get the entrant, round and panel status ----------------------------------------------------------------------
                    var lookupPanel = new NpgsqlCommand(@"
                SELECT entrant, round, statusTF, name FROM panelStatus INNER JOIN Entrants ON panelStatus.entrant = Entrants.id
                WHERE Panel = @panel
                LIMIT 1", conn);
                    lookupPanel.Parameters.AddWithValue("panel", panel);

                    // Closed before the transaction begins, for the same one-open-reader reason as
                    // in the individual save.
                    var lookupPanelReader = await lookupPanel.ExecuteReaderAsync();
                    if (lookupPanelReader != null)
                    {
                        if (lookupPanelReader.Read())
                        {
                            // Same column mapping as the individual save; if no row is returned,
                            // the passed-in entrant, round and fullName stay.
                            entrant = Convert.ToInt32(lookupPanelReader[0]);
                            round = Convert.ToInt32(lookupPanelReader[1]);
                            fullName = lookupPanelReader[3] as string ?? fullName;
                        }
                        lookupPanelReader.Close();
                    }
                    else
                    {
                        mainForm.LogMessage("Could not find entrant ID for name: " + fullName, Color.Red);
                        return;
                    }
                }

                // Save the result if there is an entrant and round
                if (entrant > 0 && round > 0)
                {

                    await using (var transaction = conn.BeginTransaction())
                    {
                        try
                        {
                            // Send a minus entrant to indicate not seen by yet
                            entrant = -entrant;

                            // Delete any ToF
                            var cmd = new NpgsqlCommand(@"
                            DELETE FROM Scores WHERE entrant=@entrant AND round=@round AND panel=@panel AND judge=@judge", conn);
                            // The negated entrant is used here as well. The judge 7 delete below
                            // therefore also clears a judge 7 row that the individual save stored
                            // under the same negated entrant, round and panel.
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 200);
                            // All three deletes, for judges 200, 7 and 8, run before any insert,
                            // so resending the same panel result replaces the rows instead of
                            // adding copies.
                            await cmd.ExecuteScalarAsync();

                            // Delete any HD1
                            cmd = new NpgsqlCommand(@"
                            DELETE FROM Scores WHERE entrant = @entrant AND round = @round AND panel = @panel AND judge = @judge", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 7);
                            await cmd.ExecuteScalarAsync();

                            // Delete any HD2
                            cmd = new NpgsqlCommand(@"
                            DELETE FROM Scores WHERE entrant = @entrant AND round = @round AND panel = @panel AND judge = @judge", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 8);
                            await cmd.ExecuteScalarAsync();

                            //  Now insert the result for the ToF
                            cmd = new NpgsqlCommand(@"
                            INSERT INTO Scores (entrant, round, panel, judge, tof, d1, d2, d3, d4, d5, d6, d7, d8, d9, d10, d11)
                            VALUES (@entrant, @round, @panel, @judge, @tof, @d1, @d2, @d3, @d4, @d5, @d6, @d7, @d8, @d9, @d10, @moves)
                            ", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 200);
                            // scoreSyn goes into the same tof column that the individual save
                            // fills from ToF, and Sync fills d1 to d10.
                            cmd.Parameters.AddWithValue("tof", scoreSyn);
                            cmd.Parameters.AddWithValue("d1", Sync[0]);
                            cmd.Parameters.AddWithValue("d2", Sync[1]);
                            cmd.Parameters.AddWithValue("d3", Sync[2]);
                            cmd.Parameters.AddWithValue("d4", Sync[3]);
                            cmd.Parameters.AddWithValue("d5", Sync[4]);
                            cmd.Parameters.AddWithValue("d6", Sync[5]);
                            cmd.Parameters.AddWithValue("d7", Sync[6]);
                            cmd.Parameters.AddWithValue("d8", Sync[7]);
                            cmd.Parameters.AddWithValue("d9", Sync[8]);
                            cmd.Parameters.AddWithValue("d10", Sync[9]);
                            // Same rule as the individual save: moves above 9 become -1 in d11,
                            // for example 10 becomes -1.
                            cmd.Parameters.AddWithValue("moves", moves > 9 ? -1 : moves);
                            await cmd.ExecuteScalarAsync();
                            mainForm.LogMessage($"Saved ToF for {fullName} ({entrant}), Round: {round}", Color.Cyan);

                            // Now the HD1
                            cmd = new NpgsqlCommand(@"
                            INSERT INTO Scores (entrant, round, panel, judge, d1, d2, d3, d4, d5, d6, d7, d8, d9, d10)
                            VALUES (@entrant, @round, @panel, @judge, @d1, @d2, @d3, @d4, @d5, @d6, @d7, @d8, @d9, @d10)
                            ", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 7);
                            cmd.Parameters.AddWithValue("d1", HDScores[0]);
                            cmd.Parameters.AddWithValue("d2", HDScores[1]);
                            cmd.Parameters.AddWithValue("d3", HDScores[2]);
                            cmd.Parameters.AddWithValue("d4", HDScores[3]);
                            cmd.Parameters.AddWithValue("d5", HDScores[4]);
                            cmd.Parameters.AddWithValue("d6", HDScores[5]);
                            cmd.Parameters.AddWithValue("d7", HDScores[6]);
                            cmd.Parameters.AddWithValue("d8", HDScores[7]);
                            cmd.Parameters.AddWithValue("d9", HDScores[8]);
                            cmd.Parameters.AddWithValue("d10", HDScores[9]);
                            await cmd.ExecuteScalarAsync();
                            mainForm.LogMessage($"Saved HD1  for {fullName} ({entrant}), Round: {round}", Color.Cyan);

                            // Now the HD2
                            cmd = new NpgsqlCommand(@"
                            INSERT INTO Scores (entrant, round, panel, judge, d1, d2, d3, d4, d5, d6, d7, d8, d9, d10)
                            VALUES (@entrant, @round, @panel, @judge, @d1, @d2, @d3, @d4, @d5, @d6, @d7, @d8, @d9, @d10)
                            ", conn);
                            cmd.Parameters.AddWithValue("entrant", entrant);
                            cmd.Parameters.AddWithValue("round", round);
                            cmd.Parameters.AddWithValue("panel", panel);
                            cmd.Parameters.AddWithValue("judge", 8);
                            cmd.Parameters.AddWithValue("d1", HDScore2[0]);
                            cmd.Parameters.AddWithValue("d2", HDScore2[1]);
                            cmd.Parameters.AddWithValue("d3", HDScore2[2]);
                            cmd.Parameters.AddWithValue("d4", HDScore2[3]);
                            cmd.Parameters.AddWithValue("d5", HDScore2[4]);
                            cmd.Parameters.AddWithValue("d6", HDScore2[5]);
                            cmd.Parameters.AddWithValue("d7", HDScore2[6]);
                            cmd.Parameters.AddWithValue("d8", HDScore2[7]);
                            cmd.Parameters.AddWithValue("d9", HDScore2[8]);
                            cmd.Parameters.AddWithValue("d10", HDScore2[9]);
                            // Because of the insert order, a short HDScore2 throws after two
                            // inserts have run; the rollback in the catch removes both.
                            await cmd.ExecuteScalarAsync();
                            mainForm.LogMessage($"Saved HD2  for {fullName} ({entrant}), Round: {round}", Color.Cyan);


                            // Change the status to Score OK
                            var update = new NpgsqlCommand(@"
                                        UPDATE panelStatus
                                        SET statusTF = 'ScoreOK', StatusJ7 = 'ScoreOK', StatusJ8 = 'ScoreOK' 
                                        WHERE panel = @panel", conn);
                            // Matches every panelStatus row for this panel, and adds StatusJ8 to
                            // the two columns that the individual save marks.
                            update.Parameters.AddWithValue("panel", panel);
                            await update.ExecuteNonQueryAsync();
                            mainForm.LogMessage("Updated Panel Status to ScoreOK", Color.Cyan);

                            // A failure here also goes to the catch and its rollback.
                            await transaction.CommitAsync();

                        }
                        catch (Exception e)
                        {
                            // Logged and not rethrown, as in the individual save, so the task
                            // still completes normally.
                            await transaction.RollbackAsync();
                            mainForm.LogMessage($"Could not save result - {e.Message} for ({fullName} ({entrant}), Round: {round})", Color.Red);
                        }
                    }
                }
                else
                {
                    // Same missing entrant or round case as in the individual save, reached only
                    // when the lookup returned no row.
                    mainForm.LogMessage($"Could not save TScore result - missing entrant or round ({fullName} ({entrant}), Round: {round}", Color.Red);
                }
                conn.Close();
            }
        }

    }
}
