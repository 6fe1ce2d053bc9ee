// Stand-in for a game's player program: window, frame loop (engine update, the game's texts drawn and printed) and script loader.
extern alias gfxcore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
using Yukar.Common;
using Yukar.Common.Rom;
using Yukar.Engine;
using static System.FormattableString;
using CoreSpriteBatch = gfxcore::SharpZalvabexGfx.SpriteBatch;
using CoreFont = gfxcore::SharpZalvabexGfx.Font;

namespace GamePlayer
{
    static class Program
    {
        /// <summary>
        /// Runs the game in the program's folder; an optional count of frames ends it.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            int frames = args.Length > 0 ? int.Parse(args[0]) : 0;
            string dir = Application.StartupPath;
            Game game = Game.Load(Path.Combine(dir, "game.txt"));
            Console.WriteLine("game: " + game.main.catalog.gameSettings.name + ", " + game.main.catalog.getFullList().Count + " catalog items, from " + dir);
            game.scriptText = LoadScript(Path.Combine(dir, "script.cs"));
            Console.Out.Flush();
            Application.Run(new GameForm(game, frames));
        }

        /// <summary>
        /// Compiles the game's script with its debug symbols and loads both, as the engine does with
        /// game scripts. The script's class GameScript has Text() (drawn as {script}) and Fail(), its
        /// error path: a stack trace from there shows whether the symbols came along. Mono shows
        /// line numbers only when run with --debug; without them the PDB's bytes decide.
        /// </summary>
        static string LoadScript(string path)
        {
            if (!File.Exists(path))
                return null;
            var tree = CSharpSyntaxTree.ParseText(SourceText.From(File.ReadAllText(path), Encoding.UTF8), path: path);
            var compilation = CSharpCompilation.Create("GameScript", new[] { tree },
                new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) },
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Debug));
            var pe = new MemoryStream();
            var pdb = new MemoryStream();
            EmitResult result = compilation.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
            if (!result.Success)
            {
                foreach (var d in result.Diagnostics)
                    Console.WriteLine("script: " + d);
                return null;
            }
            Assembly asm = Assembly.Load(pe.ToArray(), pdb.ToArray());
            Type type = asm.GetType("GameScript");
            string text = (string)type.GetMethod("Text").Invoke(null, null);
            int line = 0;
            try
            {
                type.GetMethod("Fail").Invoke(null, null);
            }
            catch (TargetInvocationException ex)
            {
                line = new StackTrace(ex.InnerException, true).GetFrame(0).GetFileLineNumber();
            }
            string symbols = line > 0 ? "yes (line " + line + ")"
                : new StackFrame(0, true).GetFileLineNumber() > 0 ? "no"
                : (pdb.Length > 0 ? "yes" : "no") + " (no line numbers without mono --debug)";
            Console.WriteLine("script: loaded, pdbBytes=" + pdb.Length + ", symbols=" + symbols + ", text=" + text);
            return text;
        }
    }

    class GameForm : Form
    {
        private readonly Game game;
        private readonly int maxFrames;
        private readonly TextBox box = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly MessageReader messageReader = new MessageReader();
        private readonly SpecialTextRenderer specialText = new SpecialTextRenderer();
        private List<string> last = new List<string>();
        private object lastFont;
        private string lastMessage;
        private int frame;

        public GameForm(Game game, int maxFrames)
        {
            this.game = game;
            this.maxFrames = maxFrames;
            Text = game.main.catalog.gameSettings.name;
            ClientSize = new System.Drawing.Size(720, 360);
            box.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10);
            Controls.Add(box);
            timer.Tick += (s, e) => Frame();
            timer.Start();
        }

        /// <summary>
        /// Lines new since the last frame are printed; the game time and the font every 10 frames
        /// and when the font changes.
        /// </summary>
        private void Frame()
        {
            frame++;
            game.main.Update(0.1f);
            TextRecorder.take();
            Render();
            List<string> lines = TextRecorder.take();
            box.Text = string.Join(Environment.NewLine, lines);
            foreach (string line in lines.Where(l => !last.Contains(l)))
                Console.WriteLine("[" + frame + "] " + line);
            last = lines;
            var font = CoreSpriteBatch.defaultFont;
            if ((object)font != lastFont || frame % 10 == 0)
                Console.WriteLine(Invariant($"[{frame}] gameTime={game.main.gameTime:0.0} font={font?.faceName} size={font?.size}"));
            lastFont = font;
            Console.Out.Flush();
            if (maxFrames > 0 && frame >= maxFrames)
            {
                timer.Stop();
                Close();
            }
        }

        private void Render()
        {
            var main = game.main;
            var sys = main.data.system;
            var messages = new List<string>();
            foreach (var chr in main.mapScene.mapCharList.Where(c => c.rom != null))
            {
                var active = chr.rom.sheetList.LastOrDefault(sheet => sheet.condList.TrueForAll(c =>
                    c.type == Event.ConditionType.SWITCH ? sys.GetSwitch(c.name) == (c.value != 0) : sys.GetVariable(c.name) >= c.value));
                var script = active == null ? null : main.catalog.getItemFromGuid(active.script) as Script;
                if (script != null)
                    messages.AddRange(script.commands.Where(c => c.type == Script.CommandType.MESSAGE).SelectMany(c => c.attrList));
            }
            if (messages.Count > 0)
            {
                string message = messages[(int)(main.gameTime / 2) % messages.Count];
                if (message != lastMessage)
                {
                    var messageFont = CoreFont.newSystemFont(game.messageFace, game.messageSize, false);
                    Console.WriteLine("[" + frame + "] message font: face=" + messageFont.faceName + " size=" + messageFont.size);
                    lastMessage = message;
                }
                messageReader.setText(message);
            }

            var font = CoreSpriteBatch.defaultFont;
            foreach (var d in game.draws)
            {
                string text = Regex.Replace(d.text, @"\{(\w+)(?::([^}]*))?\}", m => Value(m.Groups[1].Value, m.Groups[2].Value));
                switch (d.path)
                {
                    case DrawPath.DrawString: Yukar.Engine.Graphics.DrawString(text, d.x, d.y); break;
                    case DrawPath.DrawStringSoloColor: Yukar.Engine.Graphics.DrawStringSoloColor(text, d.x, d.y, 0xFFFFFF); break;
                    case DrawPath.MeasureString: Yukar.Engine.Graphics.MeasureString(font.size, text); break;
                    case DrawPath.drawText: CoreSpriteBatch.drawText(font, Utf8(text), d.x, d.y); break;
                    case DrawPath.measureString: font.measureString(Utf8(text)); break;
                    case DrawPath.commonDrawText: SharpZalvabexGfx.SpriteBatch.drawText(d.x, d.y, text); break;
                    case DrawPath.commonMeasureString: SharpZalvabexGfx.Font.measureString(text); break;
                    case DrawPath.MessageReader: messageReader.setText(text); break;
                    case DrawPath.SpecialTextRenderer: specialText.Render(text, d.x, d.y); break;
                }
            }
        }

        private static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        /// <summary>
        /// The value of a {key:arg} in a drawn text; an unknown key stays as written.
        /// </summary>
        private string Value(string key, string arg)
        {
            var main = game.main;
            var sys = main.data.system;
            var party = main.data.party;
            switch (key)
            {
                case "money": return party.GetMoney().ToString();
                case "time": return Invariant($"{main.gameTime:0.0}");
                case "var": return Invariant($"{sys.GetVariable(arg)}");
                case "str": return sys.GetStrVariable(arg, Guid.Empty, false);
                case "sw": return sys.GetSwitch(arg) ? "ON" : "OFF";
                case "arr": return Invariant($"{sys.GetFromArray(arg.Split(':')[0], int.Parse(arg.Split(':')[1]))}");
                case "item": return party.GetItemNum(Guid.Parse(arg), false, false).ToString();
                case "party": return string.Join(" / ", party.members.Select(h => h.rom.name + " Lv" + h.level + " HP " + h.hitpoint + "/" + h.maxHitpoint + " MP " + h.magicpoint + "/" + h.maxMagicpoint));
                case "battle":
                    var battle = (BattleSequenceManager)main.mapScene.battleSequenceManager;
                    if (battle.playerData == null)
                        return "";
                    return string.Join(" / ", battle.playerData.Select(p => p.player.rom.name + " HP " + p.HitPoint + "/" + p.MaxHitPoint + " MP " + p.MagicPoint + "/" + p.MaxMagicPoint)
                        .Concat(battle.EnemyViewDataList.Select(e => e.monster.name + " HP " + e.HitPoint + " MP " + e.MagicPoint)));
                case "hero":
                    var hero = main.mapScene.GetHero();
                    if (hero == null)
                        return "";
                    var pos = hero.getPosition();
                    return Invariant($"{hero.name} at {pos.X},{pos.Y},{pos.Z} on {main.mapScene.map.name}");
                case "cam": return Invariant($"{main.camManager.distance}/{main.camManager.angleX}/{main.camManager.angleY}");
                case "script": return game.scriptText;
                case "glossary": return (string)typeof(GameSettings.Glossary).GetField(arg).GetValue(main.catalog.gameSettings.glossary);
                case "title": return (string)typeof(GameSettings.TitleScreen).GetField(arg).GetValue(main.catalog.gameSettings.title);
                default: return "{" + key + (arg == "" ? "" : ":" + arg) + "}";
            }
        }
    }
}
