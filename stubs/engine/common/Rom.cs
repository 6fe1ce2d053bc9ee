// Stand-in for the game engine's common assembly (database): settings, variable definitions, events, scripts, maps, items.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;

namespace Yukar.Common.Rom
{
    public class RomItem
    {
        public Guid guId;
        public string name;
    }

    public class GameSettings
    {
        public string name;
        public string author;
        public Glossary glossary = new Glossary();
        public TitleScreen title = new TitleScreen();
        public List<Guid> commonEvents = new List<Guid>();
        public VariableDefinitions varDefs = new VariableDefinitions();

        public class Glossary
        {
            public string hp;
            public string mp;
            public string level;
            public string exp;
            public string money;
        }

        public class TitleScreen
        {
            public string newGame;
            public string continueGame;
            public string exit;
        }
    }

    public class VariableDefinitions
    {
        /// <summary>
        /// Low four bits: the base type; ARRAY marks an array of it.
        /// </summary>
        [Flags]
        public enum VarType
        {
            FLAG = 1,
            DOUBLE = 2,
            STRING = 3,
            DOUBLE_ARRAY = 4,
            CROSS_SAVE = 5,
            ARRAY = 0x100,
        }

        public List<Entry> entries = new List<Entry>();

        public class Entry
        {
            public int id;
            public string name;
            public VarType type;
            public Guid evGuid;

            /// <summary>
            /// A variable that belongs to one event carries that event's guid.
            /// </summary>
            public bool isLocal()
            {
                return evGuid != Guid.Empty;
            }

            /// <summary>
            /// The prefix the game writes before a variable name of this type.
            /// </summary>
            public static string getPrefix(VarType type)
            {
                string prefix;
                switch (type & (VarType)0xF)
                {
                    case VarType.FLAG: prefix = "sw"; break;
                    case VarType.STRING: prefix = "str"; break;
                    case VarType.CROSS_SAVE: prefix = "cross"; break;
                    default: prefix = "var"; break;
                }
                return (type & VarType.ARRAY) != 0 || (type & (VarType)0xF) == VarType.DOUBLE_ARRAY ? prefix + "[]" : prefix;
            }
        }
    }

    public class Event : RomItem
    {
        public List<Sheet> sheetList = new List<Sheet>();

        public class Sheet
        {
            public string name;
            public Guid script;
            public bool collidable = true;
            public int direction;
            public List<Condition> condList = new List<Condition>();
        }

        public enum ConditionType
        {
            SWITCH,
            VARIABLE,
        }

        /// <summary>
        /// A SWITCH condition holds when the switch is on (value 1) or off (value 0); a VARIABLE
        /// condition when the variable is at least value.
        /// </summary>
        public class Condition
        {
            public ConditionType type;
            public string name;
            public double value;
        }

        /// <summary>
        /// The event as text: a line for the event, then one for each sheet and each condition.
        /// </summary>
        public void saveToText(TextWriter writer)
        {
            writer.WriteLine("event " + guId + " " + name);
            foreach (var sheet in sheetList)
            {
                writer.WriteLine("  sheet " + sheet.name + " script=" + sheet.script + " collidable=" + sheet.collidable + " direction=" + sheet.direction);
                foreach (var cond in sheet.condList)
                    writer.WriteLine("    if " + cond.type + " " + cond.name + " " + cond.value);
            }
        }
    }

    public class Script : RomItem
    {
        public List<Command> commands = new List<Command>();

        public enum CommandType
        {
            MESSAGE,
            CHOICES,
        }

        public class Command
        {
            public CommandType type;
            public List<string> attrList = new List<string>();
        }
    }

    public class Map : RomItem
    {
        public string category;
        public DateTime modifiedTime;
        public int Width;
        public int Height;
        public float mapHeightScaleFactor = 1;
        /// <summary>
        /// Row-major, index z * Width + x.
        /// </summary>
        public int[] heights;
        public bool[] blocked;
        public List<MapObjectRef> mapObjects = new List<MapObjectRef>();
        public List<EventRef> events = new List<EventRef>();

        public class MapObjectRef
        {
            public Guid guId;
            public Vector3 pos;
        }

        /// <summary>
        /// An event placed on the map. Without posyLoaded the height comes from the terrain and
        /// the event stands at the cell's centre; with savePosition the place it was left at is
        /// kept in the game data under guIdCast, or guId when that is empty.
        /// </summary>
        public class EventRef
        {
            public Guid guId;
            public Vector3 pos;
            public bool posyLoaded;
            public bool savePosition;
            public Guid guIdCast;
        }

        public int getMapObjectNum()
        {
            return mapObjects.Count;
        }

        public MapObjectRef getMapObject(int index)
        {
            return mapObjects[index];
        }

        public List<EventRef> getEvents()
        {
            return events;
        }

        /// <summary>
        /// 0 outside the map.
        /// </summary>
        public int getTerrainHeight(int x, int z)
        {
            if (x < 0 || z < 0 || x >= Width || z >= Height)
                return 0;
            return heights[z * Width + x];
        }
    }

    public class Skill : RomItem
    {
        public string description;
    }

    public class NSkill : RomItem
    {
        public string description;
    }

    public class Monster : RomItem
    {
        public string description;
    }

    public class Item : RomItem
    {
        public string description;
    }

    public class NItem : RomItem
    {
        public enum EquipType
        {
            NONE,
            WEAPON,
            ARMOR,
        }

        public string description;
        public EquipType equipType;
        public bool Consumption { get; set; }
        public bool UsageWeapon { get { return equipType == EquipType.WEAPON; } }
        public bool UsageArmor { get { return equipType == EquipType.ARMOR; } }
    }

    public class Cast : RomItem
    {
        public string description;
        public string levelName;
    }

    public class IgnoreItem : RomItem
    {
    }

    public class Hero : RomItem
    {
        public string description;
    }
}

namespace Yukar.Common.Resource
{
    public class ResourceItem : Rom.RomItem
    {
    }

    public class GfxResourceBase : Rom.RomItem
    {
        public string category;
        public bool isBillboard;
        public bool isFoothold;
    }

    public class MapObject : GfxResourceBase
    {
    }
}
