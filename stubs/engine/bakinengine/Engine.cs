// Stand-in for the game engine's bakinengine assembly: the running game (GameMain), map scene, battle and text drawing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Xna.Framework;
using Yukar.Common;
using Yukar.Common.GameData;
using Yukar.Common.Rom;
using Hero = Yukar.Common.GameData.Hero;

namespace Yukar.Engine
{
    public class GameMain
    {
        public Catalog catalog;
        public GameDataManager data;
        public MapScene mapScene;
        public CameraManager camManager = new CameraManager();
        public double gameTime;

        public GameMain(Catalog catalog, GameDataManager data)
        {
            this.catalog = catalog;
            this.data = data;
            mapScene = new MapScene(this);
        }

        /// <summary>
        /// One frame: the game clock moves on by elapsed seconds and the map scene carries out a
        /// reserved map change.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(float elapsed)
        {
            gameTime += elapsed;
            mapScene.Update();
        }
    }

    public class CameraManager
    {
        public float distance = 10;
        public float angleX = 30;
        public float angleY;
    }

    public class MapScene
    {
        private readonly GameMain owner;
        private MapCharacter hero;
        private bool changeReserved;
        private Guid nextMap;
        private Vector3 nextPos;
        public MapData mapDrawer;
        public List<MapCharacter> mapCharList = new List<MapCharacter>();
        public Map map;
        public BattleSequenceManagerBase battleSequenceManager = new BattleSequenceManager();

        public MapScene(GameMain owner)
        {
            this.owner = owner;
        }

        public MapCharacter GetHero()
        {
            return hero;
        }

        /// <summary>
        /// The change happens on the next update.
        /// </summary>
        public void ReservationChangeMap(Guid mapGuid, Vector3 pos)
        {
            changeReserved = true;
            nextMap = mapGuid;
            nextPos = pos;
        }

        /// <summary>
        /// Remakes the hero's character after a party change: the first member walks, where the
        /// hero stood.
        /// </summary>
        public void RefreshHeroMapChr()
        {
            var members = owner.data.party.members;
            Vector3 pos = hero != null ? hero.getPosition() : nextPos;
            mapCharList.Remove(hero);
            hero = new MapCharacter(null, members.Count > 0 ? members[0].rom.name : "", pos);
            mapCharList.Insert(0, hero);
        }

        /// <summary>
        /// Leaving a map keeps the places of the events that save theirs; entering one places its
        /// events there or where the map sets them.
        /// </summary>
        internal void Update()
        {
            if (!changeReserved)
                return;
            changeReserved = false;
            var next = owner.catalog.getItemFromGuid(nextMap) as Map;
            if (next == null)
                return;
            var status = owner.data.system.eventStatus;
            foreach (var chr in mapCharList)
                if (chr.saveKey != Guid.Empty)
                    status[chr.saveKey] = new EventStatus { pos = chr.getPosition() };
            map = next;
            mapDrawer = new MapData(next);
            mapCharList = new List<MapCharacter>();
            foreach (var evRef in next.getEvents())
            {
                Vector3 pos = evRef.pos;
                if (!evRef.posyLoaded)
                    pos = new Vector3(pos.X + 0.5f, next.getTerrainHeight((int)pos.X, (int)pos.Z) / next.mapHeightScaleFactor, pos.Z + 0.5f);
                Guid key = evRef.guIdCast != Guid.Empty ? evRef.guIdCast : evRef.guId;
                if (evRef.savePosition && status.ContainsKey(key))
                    pos = status[key].pos;
                var ev = owner.catalog.getItemFromGuid(evRef.guId) as Event;
                var chr = new MapCharacter(ev, ev != null ? ev.name : "", pos);
                if (evRef.savePosition)
                    chr.saveKey = key;
                mapCharList.Add(chr);
            }
            hero = null;
            RefreshHeroMapChr();
        }
    }

    public class MapData
    {
        public Map mapRom;

        public MapData(Map map)
        {
            mapRom = map;
        }

        /// <summary>
        /// y is the row (the map's z).
        /// </summary>
        public bool isWalkable(int x, int y)
        {
            return x >= 0 && y >= 0 && x < mapRom.Width && y < mapRom.Height && !mapRom.blocked[y * mapRom.Width + x];
        }
    }

    public class MapCharacter
    {
        public Event rom;
        public string name;
        internal Guid saveKey;
        private Vector3 position;

        public MapCharacter(Event rom, string name, Vector3 pos)
        {
            this.rom = rom;
            this.name = name;
            position = pos;
        }

        public Vector3 getPosition()
        {
            return position;
        }

        public void setPosition(float x, float y, float z)
        {
            position = new Vector3(x, y, z);
        }
    }

    public class BattleSequenceManagerBase
    {
        public List<BattleEnemyData> EnemyViewDataList;
    }

    /// <summary>
    /// Out of battle both lists are null.
    /// </summary>
    public class BattleSequenceManager : BattleSequenceManagerBase
    {
        public List<BattlePlayerData> playerData;

        /// <summary>
        /// The party's members fight the enemies.
        /// </summary>
        public void StartBattle(Party party, List<BattleEnemyData> enemies)
        {
            playerData = new List<BattlePlayerData>();
            foreach (var hero in party.members)
                playerData.Add(new BattlePlayerData(hero));
            EnemyViewDataList = enemies;
        }
    }

    public class BattleStatusData
    {
        public int HitPoint;
        public int MagicPoint;
    }

    public class BattlePlayerData
    {
        public Hero player;
        public int HitPoint;
        public int MaxHitPoint;
        public int MagicPoint;
        public int MaxMagicPoint;
        public BattleStatusData battleStatusData = new BattleStatusData();

        public BattlePlayerData(Hero hero)
        {
            player = hero;
            HitPoint = battleStatusData.HitPoint = hero.hitpoint;
            MagicPoint = battleStatusData.MagicPoint = hero.magicpoint;
            MaxHitPoint = hero.maxHitpoint;
            MaxMagicPoint = hero.maxMagicpoint;
        }
    }

    public class BattleEnemyData
    {
        public Monster monster;
        public int HitPoint;
        public int MagicPoint;
    }

    /// <summary>
    /// The message window's text layout (no member is used here).
    /// </summary>
    public class TextDrawer
    {
    }

    /// <summary>
    /// Draws and measures text: each call turns its text into bytes for the glyph renderer, and
    /// records the text the bytes hold.
    /// </summary>
    public static class Graphics
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int MeasureString(int size, string text)
        {
            string drawn = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(text));
            TextRecorder.record("Graphics.MeasureString", drawn);
            return TextRecorder.width(drawn, size);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawString(string text, int x, int y)
        {
            TextRecorder.record("Graphics.DrawString", Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(text)));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawStringSoloColor(string text, int x, int y, int color)
        {
            TextRecorder.record("Graphics.DrawStringSoloColor", Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>
    /// The message window: shows the message it is given.
    /// </summary>
    public class MessageReader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setText(string text)
        {
            TextRecorder.record("MessageReader.setText", text);
        }
    }

    public class SpecialTextRenderer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render(string text, int x, int y)
        {
            TextRecorder.record("SpecialTextRenderer.Render", text);
        }
    }
}
