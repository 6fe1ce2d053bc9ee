/*
 * Drives the sample game through one shared wrapper run and checks the hooks, the text command
 * interface and the translation of drawn text. SampleGameFixture adds a drawn line and a
 * translation table, starts the wrapper, and only later starts the companion. xUnit builds the
 * fixture once and hands the same GameRun to every SampleGameTests test. The game keeps running
 * and keeps every write, and xUnit sets no order among the tests, so each test reads back only
 * values it wrote itself, and a new test must not rely on another's writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TalteVia.Tests
{
    /// <summary>
    /// The wrapper started on the sample game; the companion stand-in started once the game runs,
    /// so the wrapper has to keep retrying until it comes.
    /// </summary>
    public sealed class SampleGameFixture : IDisposable
    {
        /// <summary>
        /// Owned by the fixture and disposed in Dispose, so the one game stays up across all tests
        /// of the class.
        /// </summary>
        public readonly GameRun Run = new GameRun();

        public SampleGameFixture()
        {
            // A one-character text, never sent for translation.
            File.AppendAllText(Path.Combine(Run.GameDir, "game.txt"), "draw\tDrawString\t8\t220\tZ\n");
            // Each line holds a source text and its translation, separated by a tab. The file sits
            // in the parent of the game directory and its path goes to StartCompanion. Entries
            // such as Z and Steps let tests show those texts are never asked for.
            string table = Path.Combine(Run.GameDir, "..", "table.tsv");
            File.WriteAllText(table, string.Join("\n",
                "Gold: 500\tOr: 500",
                "Potions: 5\tPotions: cinq",
                "Door: OFF, score 2: 20\tPorte fermée, score 2 : 20",
                "Welcome to the village, traveller.\tBienvenue au village, voyageur.",
                "New Game / Continue / Quit\tNouveau / Suite / Fin",
                "Alice at 1,0,1 on Village\tAlice au village",
                "Steps: 3, title: Wanderer\tPas",
                "Z\tZed") + "\n");
            // The wrapper starts first, and the fixture waits for frame 1 and three more seconds,
            // so the game is well under way before the companion exists. The wait for wrapper
            // connected then proves the wrapper got through late.
            Run.StartWrapper();
            GameRun.WaitFor(Run.GameOut, @"^\[1\] ");
            Thread.Sleep(3000);
            Run.StartCompanion(table);
            GameRun.WaitFor(Run.CompanionOut, "^wrapper connected");
        }

        public void Dispose()
        {
            Run.Dispose();
        }
    }

    public class SampleGameTests : IClassFixture<SampleGameFixture>
    {
        /// <summary>
        /// GUIDs used as command arguments: Village for getMapInfo, and Elder for event position,
        /// local variable, switch and string variable commands.
        /// </summary>
        const string Village = "00000000-0000-0000-0005-000000000001";
        const string Elder = "00000000-0000-0000-0006-000000000001";
        readonly GameRun run;

        public SampleGameTests(SampleGameFixture fixture)
        {
            run = fixture.Run;
        }

        [Fact]
        public void WrapperRunsTheGameWithEveryHookAndConnectsLate()
        {
            string log = run.Log;
            // Every listed hook must report patched and nothing may be reported not found. Frame
            // 1's untranslated Gold line shows text was drawn before the companion connected.
            foreach (string hook in new[] { "HookGameMain", "GraphicsCoreHook", "SharpZalvabexGfxSpriteBatchHook", "CommonSharpZalvabexGfxTextHook",
                "SharpZalvabexGfxFontFactoryHook", "Yukar_Engine_MessageReader", "Yukar_Engine_SpecialTextRenderer" })
                Assert.Contains(hook + ": patched", log);
            Assert.DoesNotContain("not found", log);
            Assert.Contains("GameMain instance captured", log);
            Assert.Contains("[1] Graphics.DrawString: Gold: 500", GameRun.Text(run.GameOut));
            Assert.Equal("Bakin", run.Command("whoareyou"));
        }

        [Fact]
        public void InfoCommandsAnswer()
        {
            // getRealCWD answers the game directory's parent, the same directory that holds
            // table.tsv.
            Assert.Equal(run.GameDir, run.Command("getGameDir"));
            Assert.Equal(Path.GetDirectoryName(run.GameDir), run.Command("getRealCWD"));
            Assert.Equal("Sample Quest", run.Command("gameName"));
            Assert.Equal("ok", run.Command("descrambleDataFile"));
            bool error;
            // An unknown command answers with a fixed text and the error flag set.
            Assert.Equal("No Such Cmd", run.Command("noSuchThing", out error));
            Assert.True(error);
        }

        [Fact]
        public void TextListsHoldTheGamesStrings()
        {
            // List commands answer JSON arrays. Exact matches check both contents and order, and
            // Contains is used where only part of the answer is checked.
            Assert.Equal("[\"Sample Quest\",\"Sample Author\",\"HP\",\"MP\",\"Level\",\"Experience\",\"Gold\",\"New Game\",\"Continue\",\"Quit\"]", run.Command("getGameSettingString"));
            Assert.Equal("[\"Rest\",\"You rest and feel better.\"]", run.Command("getCommonEventsString"));
            Assert.Equal("[\"Village\",\"Towns\",\"Cave\",\"Dungeons\"]", run.Command("getMapsString"));
            Assert.Equal("[\"Slime\",\"A wobbling blob.\",\"Bat\",\"Flies in the dark.\"]", run.Command("getMonstersString"));
            Assert.Equal("[\"Old Key\",\"A rusty key from the well.\"]", run.Command("getItemsString"));
            Assert.Equal("[\"(unused)\"]", run.Command("getIgnoreItemsString"));
            Assert.Equal("[\"Alice\",\"The heroine of the tale.\"]", run.Command("getHerosString"));
            Assert.Equal("[\"Town Theme\"]", run.Command("getResourceItemString"));
            Assert.Equal("[\"Well\",\"Props\",\"Oak Tree\",\"Nature\"]", run.Command("getMapObjectString"));
            Assert.Contains("\"Village Elder\",\"Welcome to the village, traveller.\"", run.Command("getEventsString"));
            Assert.Contains("\"Merchant\",\"ようこそ! Potions for sale.\"", run.Command("getScriptsString"));
            Assert.Contains("\"Burns one enemy.\"", run.Command("getSkillsString"));
            Assert.Contains("\"Bronze Sword\"", run.Command("getAllName"));
            // Every string the game read through ReadString, in order.
            Assert.Contains("\"door_open\",\"steps\",\"player_title\",\"Wanderer\"", run.Command("allString"));
        }

        [Fact]
        public void GameDataCommandsAnswerFromTheGame()
        {
            Assert.Equal("500", run.Command("getMoney"));
            // Item amounts and event positions come back as JSON objects keyed by GUID; the
            // elder's position is [2,0,1].
            Assert.Contains("\"00000000-0000-0000-0002-000000000002\":5", run.Command("getItemsAmount"));
            Assert.Contains("\"" + Elder + "\":[2,0,1]", run.Command("getMapEvPos"));
            string walkable = run.Command("getCurrentWalkAbleMap");
            // Blocked cells (3,2), (6,4) and (7,4) of the 8-wide village.
            var cells = walkable.Trim('[', ']').Split(',');
            // With 48 cells and 8 per row there are 6 rows, and cell (x, y) sits at index y*8+x,
            // so (3,2) is 19, (6,4) is 38 and (7,4) is 39.
            Assert.Equal(48, cells.Length);
            Assert.Equal(new[] { 19, 38, 39 }, Enumerable.Range(0, 48).Where(i => cells[i] == "false").ToArray());
            string info = run.Command("getMapInfo " + Village);
            Assert.Contains("\"name\":\"Village\"", info);
            Assert.Contains("\"mapObjsCnt\":2", info);
            Assert.Contains("Village Elder", info);
            bool error;
            // An id that is not a GUID comes back as text starting with Err:.
            Assert.StartsWith("Err: ", run.Command("getMapInfo not-a-guid", out error));
            Assert.Contains("\"name\":\"Fire\"", run.Command("getSkillsRom"));
            Assert.Contains("\"levelName\":\"Rank\"", run.Command("getHerosRom"));
            Assert.Contains("\"name\":\"Carol\"", run.Command("getHeroesRuntimeData"));
            Assert.Contains("\"amount\":5", run.Command("getItemsWithAmount"));
            Assert.Contains("\"category\":\"Dungeons\"", run.Command("getMapBasicList"));
            // getFileList takes a directory and a pattern; the exact match requires game.* to find
            // game.txt alone.
            Assert.Equal("[\"" + Path.Combine(run.GameDir, "game.txt") + "\"]", run.Command("getFileList " + run.GameDir + " game.*"));
            Assert.Contains(Path.Combine(run.LoadersDir, "logs"), run.Command("getDirectoriesList " + run.LoadersDir + " *"));

            // A dump that can't be written leaves the game running, and a later request builds it again.
            string dump = Path.Combine(run.GameDir, "allListDump.json");
            // A directory at the dump path makes writing the file fail. getFullList answers 0
            // twice, with waits between, while no dump can be written.
            Directory.CreateDirectory(dump);
            Assert.Equal("0", run.Command("getFullList"));
            Thread.Sleep(2000);
            Assert.Equal("0", run.Command("getFullList"));
            Thread.Sleep(1000);
            Directory.Delete(dump);
            // After the blocking directory is removed, the loop polls for up to 20 seconds until 1
            // comes back, then checks that the written dump holds an item name.
            var watch = Stopwatch.StartNew();
            while (run.Command("getFullList") != "1" && watch.ElapsedMilliseconds < 20000)
                Thread.Sleep(200);
            Assert.Contains("\"Old Key\"", File.ReadAllText(dump));
        }

        [Fact]
        public void ValuesByPathAreReadAndWritten()
        {
            // Paths are dot-separated, with [n] for list items. Set commands answer the value they
            // stored, and strings come back quoted.
            Assert.Equal("5", run.Command("getGameDataVal party.members.[0].level"));
            Assert.Equal("7", run.Command("setGameDataVal party.members.[1].level 7"));
            Assert.Equal("7", run.Command("getGameDataVal party.members.[1].level"));
            Assert.Equal("\"Someone\"", run.Command("setGameSettingsVal author Someone"));
            Assert.Equal("\"Someone\"", run.Command("getGameSettingsVal author"));
            Assert.Equal("\"Village\"", run.Command("getMapSceneVal map.name"));
            Assert.Equal("12.0", run.Command("getCameraManagerVal distance"));
            Assert.Equal("3.5", run.Command("setCameraManagerVal angleY 3.5"));
            // Writing the game time moves it; the game then goes on from there.
            double time = double.Parse(run.Command("setGameMainVal gameTime 1000"));
            Assert.Equal(1000, time);
            Assert.True(double.Parse(run.Command("getGameMainVal gameTime")) >= 1000);
            bool error;
            // A path whose first step does not exist answers Err: naming that step.
            Assert.StartsWith("Err: Cannot find field, property or method: nothing", run.Command("getGameDataVal nothing.level", out error));
        }

        [Fact]
        public void SwitchesAndVariablesAreReadAndWritten()
        {
            // Set commands answer 0 on success. Numeric variables read back as doubles, so 4
            // becomes 4.0, and string values come back quoted.
            Assert.Equal("0", run.Command("setVariable clears 4"));
            Assert.Equal("4.0", run.Command("getVariable clears"));
            Assert.Equal("0", run.Command("setStrVariableArray notes 1 changed"));
            Assert.Equal("\"changed\"", run.Command("getStrVariableArray notes 1"));
            Assert.Equal("0", run.Command("setVariableArray scores 2 31"));
            Assert.Equal("31.0", run.Command("getVariableArray scores 2"));
            // Index 2 holds the 31 just written, while indices 0 and 1 keep 10.0 and 20.0.
            Assert.Equal("{\"0\":10.0,\"1\":20.0,\"2\":31.0}", run.Command("getVariableArrayAllValues scores"));
            Assert.Equal("0", run.Command("setLocalVariable " + Elder + " talked 6"));
            Assert.Equal("6.0", run.Command("getLocalVariable " + Elder + " talked"));
            Assert.Equal("0", run.Command("setStrVariableValue greeting Hi " + Elder));
            Assert.Equal("\"Hi\"", run.Command("getStrVariableValue greeting " + Elder));
            // Writing 0 to the switch reads back as false.
            Assert.Equal("0", run.Command("setSwitchValue met 0 " + Elder));
            Assert.Equal("false", run.Command("getSwitchValue met " + Elder));
            Assert.Equal("\"Wanderer\"", run.Command("getStrVariable player_title"));
            Assert.Contains("\"clears\":4.0", run.Command("getAllVariables"));
            Assert.Contains("\"notes\":{\"0\":\"first note\",\"1\":\"changed\"}", run.Command("getAllVariableArrays"));
            // Only the elder's own variables, typed by their definitions.
            string local = run.Command("getVariablesData " + Elder);
            Assert.Contains("{\"name\":\"talked\",\"type\":\"DOUBLE\",\"value\":6.0,\"isLocal\":true", local);
            Assert.DoesNotContain("clears", local);
            Assert.Contains("\"prefix\":\"var[]\"", run.Command("getVariablesDefinition"));
        }

        [Fact]
        public void BadArgumentsAnswerWithAnError()
        {
            bool error;
            // Parse and argument-count problems answer a plain message without the Err: prefix,
            // and each sets the error flag.
            Assert.Equal("Invalid number format", run.Command("setVariable clears many", out error));
            Assert.True(error);
            Assert.Equal("Invalid index format", run.Command("getVariableArrayValue scores x", out error));
            Assert.True(error);
            Assert.Equal("Invalid arguments: requires variable name and value", run.Command("setSwitch", out error));
            Assert.True(error);
            // Thrown errors come back as text with the exception's message.
            Assert.StartsWith("Err: Guid should contain 32 digits", run.Command("getLocalVariable not-a-guid talked", out error));
            Assert.StartsWith("Err: Input string was not in a correct format", run.Command("setFontSizeOff big", out error));
        }

        [Fact]
        public void DrawnTextComesBackTranslatedAndCached()
        {
            // The count is taken before enableTranslate, so only later frames satisfy the waits.
            // Each expected line is the table translation of text from a different hook; the lines
            // keep their own trailing spaces, and " *$" allows more.
            int from = GameRun.Count(run.GameOut);
            run.Command("enableTranslate");
            foreach (string line in new[] { "Graphics.DrawString: Or: 500  ", "SpriteBatch.drawText: Potions: cinq", "common.SpriteBatch.drawText: Porte fermée, score 2 : 20",
                "MessageReader.setText: Bienvenue au village, voyageur.", "SpecialTextRenderer.Render: Nouveau / Suite / Fin", "Graphics.MeasureString: Alice au village         " })
                GameRun.WaitFor(run.GameOut, @"^\[\d+\] " + Regex.Escape(line) + " *$", 10000, from);
            Thread.Sleep(1000);
            string asked = GameRun.Text(run.CompanionOut);
            // The Gold text was drawn over many frames but asked for only once, so later frames
            // took it from the cache.
            Assert.Single(Regex.Matches(asked, "trs\\? Gold: 500 ->"));
            // One-character text and texts measured from other callers are not sent.
            Assert.DoesNotContain("trs? Z ", asked);
            Assert.DoesNotContain("trs? Steps", asked);

            run.Command("clearOldTrsCache");
            // After clearOldTrsCache, the Gold text is asked for again. The wait starts after the
            // lines already captured in asked, so the earlier request does not count.
            GameRun.WaitFor(run.CompanionOut, "trs\\? Gold: 500 ->", 10000, asked.Split('\n').Length);
            from = GameRun.Count(run.GameOut);
            run.Command("disableTranslate");
            // Once translation is disabled, later frames draw the source text again.
            GameRun.WaitFor(run.GameOut, @"^\[\d+\] Graphics.DrawString: Gold: 500$", 10000, from);
        }

        [Fact]
        public void SpeedKeysChangeTheGameSpeed()
        {
            // xdotool focuses the window titled exactly Sample Quest and presses F5, after which
            // getSpeed must answer 2.0. F7 at the end must bring it back to 1.0, so the shared run
            // continues at normal speed.
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --name \"^Sample Quest$\" windowfocus --sync key F5") { UseShellExecute = false });
            xdotool.WaitForExit();
            Assert.Equal("2.0", run.Command("getSpeed"));
            // Each frame's update of 0.1 s runs at double speed: the game time printed every ten
            // frames moves by 2.0.
            int from = GameRun.Count(run.GameOut);
            const string tick = @"^\[(\d+)\] gameTime=([\d.]+) ";
            Match first = Regex.Match(GameRun.WaitFor(run.GameOut, tick, 10000, from), tick);
            // The lookahead skips lines carrying the first line's frame number, so the frame
            // difference is not zero. For example, gameTime 10.0 at frame 100 and 12.0 at frame
            // 110 give 0.2 per frame; the range allows for rounding in the printed times.
            Match next = Regex.Match(GameRun.WaitFor(run.GameOut, "^\\[(?!" + first.Groups[1].Value + "\\])\\d+\\] gameTime=", 10000, from), tick);
            double perFrame = (double.Parse(next.Groups[2].Value) - double.Parse(first.Groups[2].Value)) / (int.Parse(next.Groups[1].Value) - int.Parse(first.Groups[1].Value));
            Assert.InRange(perFrame, 0.19, 0.21);
            Process.Start(new ProcessStartInfo("xdotool", "search --name \"^Sample Quest$\" windowfocus --sync key F7") { UseShellExecute = false }).WaitForExit();
            Assert.Equal("1.0", run.Command("getSpeed"));
        }

        [Fact]
        public void ScriptLoadsWithoutSymbols()
        {
            // Without disableBakinEmitPatch, the emit prefix runs with a pdb stream set, yet the
            // script loads with zero pdb bytes and no symbols.
            Assert.Contains("script: loaded, pdbBytes=0, symbols=no", GameRun.Text(run.GameOut));
            Assert.Contains("BattleSystemNetPatch: EmitPrefix hit, pdbStream=set", run.Log);
        }
    }
}
