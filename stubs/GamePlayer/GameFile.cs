// Stand-in for a game's player program: reads the game file (game.txt) into the engine's catalog, game data and fonts.
//
// game.txt: one record a line, fields split by tabs, blank lines and lines starting with '#' skipped. A record may
// name only items above it. Guids are written in full ("-" is none), flags are 0/1, "\n" in a text is a line break.
//   settings  <name> <author>                     glossary <hp> <mp> <level> <exp> <money>
//   title     <new game> <continue> <exit>        commonEvent <event guid>
//   var       <id> <name> <type> <event guid|-> [<value>...]   type FLAG (a switch), DOUBLE, STRING, CROSS_SAVE or
//             DOUBLE_ARRAY, "<type>, ARRAY" for an array; the values are the initial value or the array's from index 0
//   item|skill|nskill|monster|hero <guid> <name> <description>     ignore|resource <guid> <name>
//   nitem     <guid> <name> <description> <NONE|WEAPON|ARMOR> <consumable> <count in the party>
//   cast      <guid> <name> <description> <level name>
//   member    <cast guid> <members|reserves|others> <level> <exp> <hp> <mp> <max hp> <max mp> <power> <vitality>
//             <magic> <speed> <dexterity> [<nskill guid>...]
//   equip     <cast guid> <max hp> <max mp> <power> <vitality> <magic> <speed> <dexterity>   (equipment bonuses)
//   money     <n>                                 mapobject <guid> <name> <category> <billboard> <foothold>
//   script    <guid> <name>                       cmd <MESSAGE|CHOICES> <text>...   (a command of the last script)
//   event     <guid> <name>                       sheet <name> <script guid> <collidable> <direction>
//   cond      <SWITCH|VARIABLE> <name> <value>    (of the last sheet: switch on 1/off 0, variable >= value)
//   map       <guid> <name> <category> <width> <height> <height scale> <year> <month> <day>
//   row       <height>...   (one a row of the last map, z from 0)      block <x> <z>   (a cell no one can walk)
//   place     <mapobject guid> <x> <y> <z>        mapevent <event guid> <x> <y> <z> <y given> <save position> <cast guid|->
//   evpos     <event guid|cast guid> <x> <y> <z>  (a saved event position)     start <map guid> <x> <y> <z>
//   camera    <distance> <angleX> <angleY>        enemy <monster guid> <hp> <mp>   (the party fights these)
//   font      <face> <size> <gdi> <bold>          (the first is the sprite batch's default font)
//   draw      <path> <x> <y> <text>   drawn every frame; path: DrawString, DrawStringSoloColor, MeasureString,
//             drawText, measureString, commonDrawText, commonMeasureString, MessageReader, SpecialTextRenderer.
//             Text may hold {money} {time} {var:N} {str:N} {sw:N} {arr:N:i} {item:guid} {party} {battle} {hero}
//             {cam} {script} {glossary:field} {title:field}
// Besides the draws, the message window shows the MESSAGE texts of the map events' active sheets (the last sheet
// whose conditions hold), one after another every 2 seconds of game time.
extern alias gfxcore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Yukar.Common;
using Yukar.Common.GameData;
using Yukar.Common.Resource;
using Yukar.Common.Rom;
using Yukar.Engine;
using CoreFont = gfxcore::SharpZalvabexGfx.Font;
using CoreSpriteBatch = gfxcore::SharpZalvabexGfx.SpriteBatch;
using Hero = Yukar.Common.GameData.Hero;
using VarType = Yukar.Common.Rom.VariableDefinitions.VarType;

namespace GamePlayer
{
    enum PartyList { members, reserves, others }

    enum DrawPath { DrawString, DrawStringSoloColor, MeasureString, drawText, measureString, commonDrawText, commonMeasureString, MessageReader, SpecialTextRenderer }

    class DrawCall
    {
        public DrawPath path;
        public int x;
        public int y;
        public string text;
    }

    class Game
    {
        public GameMain main;
        public List<DrawCall> draws = new List<DrawCall>();
        public string scriptText;
        /// <summary>The first font record: the message window makes its font from it anew for each message.</summary>
        public byte[] messageFace;
        public uint messageSize;

        public static Game Load(string path)
        {
            var game = new Game();
            var catalog = new Catalog();
            var data = new GameDataManager();
            var settings = catalog.gameSettings;
            var party = data.party;
            var enemies = new List<BattleEnemyData>();
            var camera = new CameraManager();
            Script script = null;
            Event ev = null;
            Event.Sheet sheet = null;
            Map map = null;
            int row = 0;
            Guid startMap = Guid.Empty;
            Vector3 startPos = new Vector3();
            using (var rd = new BinaryReaderWrapper(File.OpenRead(path)))
            {
                string kind;
                while ((kind = rd.NextRecord()) != null)
                {
                    switch (kind)
                    {
                        case "settings":
                            settings.name = rd.ReadString();
                            settings.author = rd.ReadString();
                            break;
                        case "glossary":
                            var g = settings.glossary;
                            g.hp = rd.ReadString();
                            g.mp = rd.ReadString();
                            g.level = rd.ReadString();
                            g.exp = rd.ReadString();
                            g.money = rd.ReadString();
                            break;
                        case "title":
                            settings.title.newGame = rd.ReadString();
                            settings.title.continueGame = rd.ReadString();
                            settings.title.exit = rd.ReadString();
                            break;
                        case "commonEvent": settings.commonEvents.Add(rd.ReadGuid()); break;
                        case "var": ReadVariable(rd, settings.varDefs, data.system); break;
                        case "item": catalog.addItem(new Item { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString() }); break;
                        case "skill": catalog.addItem(new Skill { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString() }); break;
                        case "nskill": catalog.addItem(new NSkill { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString() }); break;
                        case "monster": catalog.addItem(new Monster { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString() }); break;
                        case "hero": catalog.addItem(new Yukar.Common.Rom.Hero { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString() }); break;
                        case "ignore": catalog.addItem(new IgnoreItem { guId = rd.ReadGuid(), name = rd.ReadString() }); break;
                        case "resource": catalog.addItem(new ResourceItem { guId = rd.ReadGuid(), name = rd.ReadString() }); break;
                        case "nitem":
                            var nitem = new NItem { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString(), equipType = rd.ReadEnum<NItem.EquipType>(), Consumption = rd.ReadBoolean() };
                            catalog.addItem(nitem);
                            party.SetItemNum(nitem.guId, rd.ReadInt32(), false);
                            break;
                        case "cast": catalog.addItem(new Cast { guId = rd.ReadGuid(), name = rd.ReadString(), description = rd.ReadString(), levelName = rd.ReadString() }); break;
                        case "member":
                            var hero = new Hero { rom = (Cast)catalog.getItemFromGuid(rd.ReadGuid()) };
                            var list = rd.ReadEnum<PartyList>();
                            hero.level = rd.ReadInt32();
                            hero.exp = rd.ReadInt32();
                            hero.hitpoint = rd.ReadInt32();
                            hero.magicpoint = rd.ReadInt32();
                            hero.maxHitpoint = rd.ReadInt32();
                            hero.maxMagicpoint = rd.ReadInt32();
                            hero.power = rd.ReadInt32();
                            hero.vitality = rd.ReadInt32();
                            hero.magic = rd.ReadInt32();
                            hero.speed = rd.ReadInt32();
                            hero.dexterity = rd.ReadInt32();
                            while (rd.HasMore)
                                hero.AddSkill((NSkill)catalog.getItemFromGuid(rd.ReadGuid()), catalog, party, false);
                            (list == PartyList.members ? party.members : list == PartyList.reserves ? party.reserves : party.others).Add(hero);
                            break;
                        case "equip":
                            var h = party.GetMember(rd.ReadGuid(), true);
                            var e = h.equipmentEffect;
                            h.maxHitpoint += e.maxHitpoint = rd.ReadInt32();
                            h.maxMagicpoint += e.maxMagicpoint = rd.ReadInt32();
                            h.power += e.power = rd.ReadInt32();
                            h.vitality += e.vitality = rd.ReadInt32();
                            h.magic += e.magic = rd.ReadInt32();
                            h.speed += e.speed = rd.ReadInt32();
                            h.dexterity += e.dexterity = rd.ReadInt32();
                            break;
                        case "money": party.SetMoney(rd.ReadInt32()); break;
                        case "mapobject": catalog.addItem(new MapObject { guId = rd.ReadGuid(), name = rd.ReadString(), category = rd.ReadString(), isBillboard = rd.ReadBoolean(), isFoothold = rd.ReadBoolean() }); break;
                        case "script": catalog.addItem(script = new Script { guId = rd.ReadGuid(), name = rd.ReadString() }); break;
                        case "cmd":
                            var cmd = new Script.Command { type = rd.ReadEnum<Script.CommandType>() };
                            while (rd.HasMore)
                                cmd.attrList.Add(rd.ReadString());
                            script.commands.Add(cmd);
                            break;
                        case "event": catalog.addItem(ev = new Event { guId = rd.ReadGuid(), name = rd.ReadString() }); break;
                        case "sheet": ev.sheetList.Add(sheet = new Event.Sheet { name = rd.ReadString(), script = rd.ReadGuid(), collidable = rd.ReadBoolean(), direction = rd.ReadInt32() }); break;
                        case "cond": sheet.condList.Add(new Event.Condition { type = rd.ReadEnum<Event.ConditionType>(), name = rd.ReadString(), value = rd.ReadDouble() }); break;
                        case "map":
                            map = new Map { guId = rd.ReadGuid(), name = rd.ReadString(), category = rd.ReadString(), Width = rd.ReadInt32(), Height = rd.ReadInt32(), mapHeightScaleFactor = (float)rd.ReadDouble() };
                            map.modifiedTime = new DateTime(rd.ReadInt32(), rd.ReadInt32(), rd.ReadInt32());
                            map.heights = new int[map.Width * map.Height];
                            map.blocked = new bool[map.Width * map.Height];
                            catalog.addItem(map);
                            row = 0;
                            break;
                        case "row":
                            for (int x = 0; x < map.Width; x++)
                                map.heights[row * map.Width + x] = rd.ReadInt32();
                            row++;
                            break;
                        case "block":
                            int bx = rd.ReadInt32();
                            map.blocked[rd.ReadInt32() * map.Width + bx] = true;
                            break;
                        case "place": map.mapObjects.Add(new Map.MapObjectRef { guId = rd.ReadGuid(), pos = ReadVector(rd) }); break;
                        case "mapevent": map.events.Add(new Map.EventRef { guId = rd.ReadGuid(), pos = ReadVector(rd), posyLoaded = rd.ReadBoolean(), savePosition = rd.ReadBoolean(), guIdCast = rd.ReadGuid() }); break;
                        case "evpos": data.system.eventStatus[rd.ReadGuid()] = new EventStatus { pos = ReadVector(rd) }; break;
                        case "start":
                            startMap = rd.ReadGuid();
                            startPos = ReadVector(rd);
                            break;
                        case "camera":
                            camera.distance = (float)rd.ReadDouble();
                            camera.angleX = (float)rd.ReadDouble();
                            camera.angleY = (float)rd.ReadDouble();
                            break;
                        case "enemy": enemies.Add(new BattleEnemyData { monster = (Monster)catalog.getItemFromGuid(rd.ReadGuid()), HitPoint = rd.ReadInt32(), MagicPoint = rd.ReadInt32() }); break;
                        case "font":
                            byte[] face = Encoding.Unicode.GetBytes(rd.ReadString());
                            uint size = (uint)rd.ReadInt32();
                            bool gdi = rd.ReadBoolean();
                            bool bold = rd.ReadBoolean();
                            CoreFont font = gdi ? CoreFont.newSystemFontGdi(face, size, bold) : CoreFont.newSystemFont(face, size, bold);
                            Console.WriteLine("font: " + (gdi ? "newSystemFontGdi" : "newSystemFont") + " face=" + font.faceName + " size=" + font.size);
                            if (CoreSpriteBatch.defaultFont == null)
                            {
                                CoreSpriteBatch.defaultFont = font;
                                game.messageFace = face;
                                game.messageSize = size;
                            }
                            break;
                        case "draw": game.draws.Add(new DrawCall { path = rd.ReadEnum<DrawPath>(), x = rd.ReadInt32(), y = rd.ReadInt32(), text = rd.ReadString() }); break;
                        default: throw new InvalidDataException(path + ": unknown record " + kind);
                    }
                }
            }
            game.main = new GameMain(catalog, data);
            game.main.camManager = camera;
            game.main.mapScene.ReservationChangeMap(startMap, startPos);
            if (enemies.Count > 0)
                ((BattleSequenceManager)game.main.mapScene.battleSequenceManager).StartBattle(party, enemies);
            return game;
        }

        static Vector3 ReadVector(BinaryReaderWrapper rd)
        {
            return new Vector3((float)rd.ReadDouble(), (float)rd.ReadDouble(), (float)rd.ReadDouble());
        }

        /// <summary>
        /// A definition and its initial value: a FLAG is a switch, an array takes its values from
        /// index 0; without a value a variable starts at 0, "" or off.
        /// </summary>
        static void ReadVariable(BinaryReaderWrapper rd, VariableDefinitions defs, SystemData sys)
        {
            var def = new VariableDefinitions.Entry { id = rd.ReadInt32(), name = rd.ReadString(), type = rd.ReadEnum<VarType>(), evGuid = rd.ReadGuid() };
            defs.entries.Add(def);
            VarType baseType = def.type & (VarType)0xF;
            if ((def.type & VarType.ARRAY) != 0 || baseType == VarType.DOUBLE_ARRAY)
            {
                for (int i = 0; rd.HasMore; i++)
                {
                    if (baseType == VarType.STRING)
                        sys.SetToArray(def.name, i, rd.ReadString());
                    else
                        sys.SetToArray(def.name, i, rd.ReadDouble());
                }
            }
            else if (baseType == VarType.FLAG)
                sys.SetSwitch(def.name, rd.HasMore && rd.ReadBoolean(), def.evGuid, false);
            else if (baseType == VarType.STRING)
                sys.SetVariable(def.name, rd.HasMore ? rd.ReadString() : "", def.evGuid, false);
            else
                sys.SetVariable(def.name, rd.HasMore ? rd.ReadDouble() : 0, def.evGuid, false);
        }
    }
}
