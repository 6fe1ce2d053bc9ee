/*
 * Runs the wrapper with setting files placed in its loaders directory and checks the game output
 * and the log for their effect. Each test builds its own GameRun inside a using block and writes
 * the files before StartWrapper. The game and the companion run as separate processes, so every
 * check first waits for a matching output line.
 */
using System.IO;
using Xunit;

namespace TalteVia.Tests
{
    /// <summary>
    /// The wrapper's own files change how it hooks: font overrides, the emit patch turned off, and
    /// a font size that is no number.
    /// </summary>
    public class LoaderFilesTests
    {
        [Fact]
        public void FontOverridesSymbolsOnAndReconnect()
        {
            using (var run = new GameRun())
            {
                // The offset file holds 2. The base size seen without an offset is 18, so
                // newSystemFont reports 20 (18 plus 2), while the Gdi variant below still reports
                // 18.
                File.WriteAllText(Path.Combine(run.LoadersDir, "fixFontSizeOffBakin"), "2");
                File.WriteAllText(Path.Combine(run.LoadersDir, "fixFontName"), "Fixed Face");
                File.WriteAllText(Path.Combine(run.LoadersDir, "disableBakinEmitPatch"), "");
                run.StartCompanion();
                run.StartWrapper();
                GameRun.WaitFor(run.CompanionOut, "^wrapper connected");
                string game = GameRun.Text(run.GameOut);
                Assert.Contains("font: newSystemFont face=Fixed Face size=20", game);
                Assert.Contains("font: newSystemFontGdi face=Fixed Face size=18", game);
                // With disableBakinEmitPatch present, the script loads with symbols and a nonzero
                // pdb byte count, and no EmitPrefix entry reaches the log;
                // ScriptLoadsWithoutSymbols shows the opposite.
                Assert.Matches("script: loaded, pdbBytes=[1-9][0-9]*, symbols=yes", game);
                Assert.Contains("SharpZalvabexCompat.Font.newSystemFontGdi font='Fixed Face', height=18", run.Log);
                Assert.DoesNotContain("EmitPrefix", run.Log);

                // The line count taken before the commands is passed to WaitFor, so lines printed
                // earlier cannot satisfy the waits. The expected size 23 is the base 18 plus the
                // new offset 5.
                int from = GameRun.Count(run.GameOut);
                run.Command("setFontSizeOff 5");
                run.Command("setFontName Other");
                GameRun.WaitFor(run.GameOut, @"^\[\d+\] message font: face=Other size=23$", 10000, from);
                run.Command("fixFontDefault");
                GameRun.WaitFor(run.GameOut, @"^\[\d+\] gameTime=[\d.]+ font=Other size=16$", 10000, from);

                // The companion goes away and comes back on another port: the wrapper finds it again.
                run.StopCompanion();
                run.StartCompanion();
                // A longer timeout is used here, as the wrapper has to find the companion again;
                // the whoareyou answer then shows commands travel over the new connection.
                GameRun.WaitFor(run.CompanionOut, "^wrapper connected", 20000);
                Assert.Equal("Bakin", run.Command("whoareyou"));
            }
        }

        [Fact]
        public void NonNumericFontSizeAbortsHookingButTheGameRuns()
        {
            using (var run = new GameRun())
            {
                // With a non-numeric offset, the log shows the hooking abort and no hook reports
                // patched, yet frames still print and the font keeps face Noto Sans and size 18.
                File.WriteAllText(Path.Combine(run.LoadersDir, "fixFontSizeOffBakin"), "big");
                run.StartWrapper("20");
                GameRun.WaitFor(run.GameOut, @"^\[20\] ");
                Assert.Contains("initHook aborted", run.Log);
                Assert.DoesNotContain("patched", run.Log);
                Assert.Contains("font: newSystemFont face=Noto Sans size=18", GameRun.Text(run.GameOut));
            }
        }
    }
}
