// Stand-in for the game engine's common assembly (game state): party, heroes, items, money, switches and variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Yukar.Common.Rom;

namespace Yukar.Common.GameData
{
    public class GameDataManager
    {
        public Party party = new Party();
        public SystemData system = new SystemData();
    }

    /// <summary>
    /// A number variable's type prints as DOUBLE: Mono binary-searches the sorted values for the
    /// name, and with these four members the search lands on DOUBLE.
    /// </summary>
    public enum VariableType
    {
        NONE = 0,
        DOUBLE = 1,
        NUMBER = 1,
        STRING = 2,
    }

    public class Variable
    {
        private VariableType type;
        private double number;
        private string text;

        public Variable(double value)
        {
            type = VariableType.NUMBER;
            number = value;
        }

        public Variable(string value)
        {
            type = VariableType.STRING;
            text = value;
        }

        public VariableType getType()
        {
            return type;
        }

        public double getDouble()
        {
            return number;
        }

        public string getString()
        {
            return type == VariableType.STRING ? text : number.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class VariableArray
    {
        public Dictionary<int, Variable> values = new Dictionary<int, Variable>();
    }

    public class EventStatus
    {
        public Vector3 pos;
    }

    /// <summary>
    /// Switches and variables: global ones under Guid.Empty, an event's own under its guid. The
    /// engine's trailing flag (false in every call here) does not change where a value lives.
    /// Unknown names read as off, 0 or "".
    /// </summary>
    public class SystemData
    {
        public Dictionary<string, Variable> Variables = new Dictionary<string, Variable>();
        public Dictionary<string, VariableArray> VariableArrays = new Dictionary<string, VariableArray>();
        public Dictionary<Tuple<Guid, string>, Variable> LocalVariables = new Dictionary<Tuple<Guid, string>, Variable>();
        public Dictionary<Guid, EventStatus> eventStatus = new Dictionary<Guid, EventStatus>();
        private Dictionary<Tuple<Guid, string>, bool> switches = new Dictionary<Tuple<Guid, string>, bool>();

        public bool GetSwitch(string name)
        {
            return GetSwitch(name, Guid.Empty, false);
        }

        public bool GetSwitch(string name, Guid evGuid, bool flag)
        {
            bool value;
            switches.TryGetValue(Tuple.Create(evGuid, name), out value);
            return value;
        }

        public void SetSwitch(string name, bool value)
        {
            SetSwitch(name, value, Guid.Empty, false);
        }

        public void SetSwitch(string name, bool value, Guid evGuid, bool flag)
        {
            switches[Tuple.Create(evGuid, name)] = value;
        }

        public double GetVariable(string name)
        {
            return GetVariable(name, Guid.Empty, false);
        }

        public double GetVariable(string name, Guid evGuid, bool flag)
        {
            Variable v = find(name, evGuid);
            return v == null ? 0 : v.getDouble();
        }

        public string GetStrVariable(string name, Guid evGuid, bool flag)
        {
            Variable v = find(name, evGuid);
            return v == null ? "" : v.getString();
        }

        public void SetVariable(string name, double value)
        {
            SetVariable(name, value, Guid.Empty, false);
        }

        public void SetVariable(string name, double value, Guid evGuid, bool flag)
        {
            store(name, evGuid, new Variable(value));
        }

        public void SetVariable(string name, string value, Guid evGuid, bool flag)
        {
            store(name, evGuid, new Variable(value));
        }

        public double GetFromArray(string name, int index)
        {
            Variable v = element(name, index);
            return v == null ? 0 : v.getDouble();
        }

        public string GetStrFromArray(string name, int index)
        {
            Variable v = element(name, index);
            return v == null ? "" : v.getString();
        }

        public void SetToArray(string name, int index, double value)
        {
            array(name).values[index] = new Variable(value);
        }

        public void SetToArray(string name, int index, string value)
        {
            array(name).values[index] = new Variable(value);
        }

        private Variable find(string name, Guid evGuid)
        {
            Variable v;
            if (evGuid == Guid.Empty)
                Variables.TryGetValue(name, out v);
            else
                LocalVariables.TryGetValue(Tuple.Create(evGuid, name), out v);
            return v;
        }

        private void store(string name, Guid evGuid, Variable v)
        {
            if (evGuid == Guid.Empty)
                Variables[name] = v;
            else
                LocalVariables[Tuple.Create(evGuid, name)] = v;
        }

        private VariableArray array(string name)
        {
            VariableArray a;
            if (!VariableArrays.TryGetValue(name, out a))
                VariableArrays[name] = a = new VariableArray();
            return a;
        }

        private Variable element(string name, int index)
        {
            VariableArray a;
            Variable v = null;
            if (VariableArrays.TryGetValue(name, out a))
                a.values.TryGetValue(index, out v);
            return v;
        }
    }

    /// <summary>
    /// The walking party (members), heroes waiting at the base (reserves), heroes met but not
    /// recruited (others), the bag of items and the money.
    /// </summary>
    public class Party
    {
        public List<Hero> members = new List<Hero>();
        public List<Hero> reserves = new List<Hero>();
        public List<Hero> others = new List<Hero>();
        private Dictionary<Guid, int> items = new Dictionary<Guid, int>();
        private int money;

        public IEnumerable<Hero> Players { get { return members; } }

        public bool ExistMember(Guid guid)
        {
            return members.Exists(h => h.rom.guId == guid);
        }

        /// <summary>
        /// Looks in members, then, with all, in reserves and others; null when not found.
        /// </summary>
        public Hero GetMember(Guid guid, bool all)
        {
            Hero hero = members.Find(h => h.rom.guId == guid);
            if (hero == null && all)
                hero = reserves.Find(h => h.rom.guId == guid) ?? others.Find(h => h.rom.guId == guid);
            return hero;
        }

        /// <summary>
        /// Joins the cast's hero to the members: its kept data when keepData and it is waiting in
        /// reserves or others, else a new level 1 hero; fullHeal fills its HP and MP.
        /// </summary>
        public void AddMember(Cast cast, bool keepData, bool fullHeal)
        {
            if (ExistMember(cast.guId))
                return;
            Hero hero = keepData ? GetMember(cast.guId, true) : null;
            reserves.Remove(hero);
            others.Remove(hero);
            hero = hero ?? new Hero { rom = cast, level = 1 };
            if (fullHeal)
            {
                hero.hitpoint = hero.maxHitpoint;
                hero.magicpoint = hero.maxMagicpoint;
            }
            members.Add(hero);
        }

        /// <summary>
        /// The member's data stays in reserves, or in others with toOthers.
        /// </summary>
        public void RemoveMember(Guid guid, bool toOthers)
        {
            Hero hero = members.Find(h => h.rom.guId == guid);
            if (hero == null)
                return;
            members.Remove(hero);
            (toOthers ? others : reserves).Add(hero);
        }

        /// <summary>
        /// The count in the bag. This party has no equipment slots or storage to add with the two
        /// flags.
        /// </summary>
        public int GetItemNum(Guid guid, bool withEquipped, bool withStorage)
        {
            int num;
            items.TryGetValue(guid, out num);
            return num;
        }

        public void SetItemNum(Guid guid, int num, bool withEquipped)
        {
            if (num > 0)
                items[guid] = num;
            else
                items.Remove(guid);
        }

        public int GetMoney()
        {
            return money;
        }

        public void SetMoney(int value)
        {
            money = value;
        }
    }

    /// <summary>
    /// A hero's state. The stat fields hold totals, equipment included; equipmentEffect holds the
    /// equipment's part.
    /// </summary>
    public class Hero
    {
        public Cast rom;
        public int level;
        public int exp;
        public int hitpoint;
        public int magicpoint;
        public int maxHitpoint;
        public int maxMagicpoint;
        public int power;
        public int vitality;
        public int magic;
        public int speed;
        public int dexterity;
        public EquipmentEffect equipmentEffect = new EquipmentEffect();
        private List<NSkill> skillList = new List<NSkill>();

        public List<NSkill> skills { get { return skillList; } }

        public void AddSkill(NSkill skill, Catalog catalog, Party party, bool showMessage)
        {
            if (!skillList.Contains(skill))
                skillList.Add(skill);
        }

        public void RemoveSkill(NSkill skill, Catalog catalog)
        {
            skillList.Remove(skill);
        }

        /// <summary>
        /// The experience becomes the least the level needs: 10 * (level - 1)^2.
        /// </summary>
        public void SetLevel(int level, Catalog catalog, Party party)
        {
            this.level = level;
            exp = 10 * (level - 1) * (level - 1);
        }
    }

    public class EquipmentEffect
    {
        public int maxHitpoint;
        public int maxMagicpoint;
        public int power;
        public int vitality;
        public int magic;
        public int speed;
        public int dexterity;
    }
}
