/*
 * Loads a game through the GamePlayer assembly's Game.Load on the sample file and hands its
 * GameMain to HookGameMain, so that BakinClass's static calls act on that game. xUnit builds a new
 * class instance for each test, so every test starts from a freshly loaded game. The assertions
 * check money, items, party, skills, stats, healing and damage, teleports, setValue path handling
 * and variable queries against the sample data. TranslationCacheTests separately check how
 * TranslationCache grows, shrinks and clears its capacity, and that a reader running alongside a
 * writer always gets the value stored under its own key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BakinPlayerWrapper;
using TalteVia;
using Xunit;
using Yukar.Engine;

namespace TalteVia.Tests
{
    /// <summary>
    /// BakinClass on a game that the stand-in player loads from the sample file, with
    /// HookGameMain holding its GameMain as in a run.
    /// </summary>
    public class GameStateTests
    {
        /// <summary>
        /// Fixed ids that the assertions look up, so they must equal the ids in the sample game
        /// file.
        /// </summary>
        static readonly Guid Village = new Guid("00000000-0000-0000-0005-000000000001");
        static readonly Guid Cave = new Guid("00000000-0000-0000-0005-000000000002");
        static readonly Guid Elder = new Guid("00000000-0000-0000-0006-000000000001");
        static readonly Guid Alice = new Guid("00000000-0000-0000-0001-000000000001");
        static readonly Guid Bob = new Guid("00000000-0000-0000-0001-000000000002");
        static readonly Guid Carol = new Guid("00000000-0000-0000-0001-000000000003");
        static readonly Guid Heal = new Guid("00000000-0000-0000-0003-000000000003");
        /// <summary>
        /// Kept as a string because setItemNumByGuidStringS takes one and getItemsAmount is keyed
        /// by one.
        /// </summary>
        const string Potion = "00000000-0000-0000-0002-000000000002";

        readonly GameMain main;

        public GameStateTests()
        {
            // With throwOnError set to true, a missing GamePlayer assembly fails right here rather
            // than later with a null.
            Type game = Type.GetType("GamePlayer.Game, GamePlayer", true);
            // Load is static, so it is invoked with a null target.
            object loaded = game.GetMethod("Load").Invoke(null, new object[] { Path.Combine(GameRun.Root, "stubs", "GamePlayer", "sample", "game.txt") });
            main = (GameMain)game.GetField("main").GetValue(loaded);
            // The first frame enters the start map.
            main.Update(0.1f);
            // Set after the first frame, so BakinClass sees a game that is already on its start
            // map.
            HookGameMain.instance = main;
        }

        static BakinClass.HeroRuntimeData Hero(Guid guid)
        {
            // Single throws if no hero, or more than one, has the guid.
            return BakinClass.getHeroesRuntimeData().Single(h => h.guId == guid);
        }

        [Fact]
        public void GameStateCallsChangeTheRunningGame()
        {
            BakinClass.setMoney("777");
            // The money is given as a string and read back as a number.
            Assert.Equal(777, BakinClass.getMoney());
            BakinClass.setItemNumByGuidStringS(Potion, "9");
            Assert.Equal(9, BakinClass.getItemsAmount()[Potion]);

            BakinClass.setHeroInParty(Carol, true);
            BakinClass.setHeroInParty(Bob, false);
            Assert.True(Hero(Carol).inTeam);
            Assert.False(Hero(Bob).inTeam);
            BakinClass.setHeroSkill(Alice, Heal, true);
            Assert.Contains(Heal, Hero(Alice).skills);
            BakinClass.setHeroLevel(Alice, 8);
            Assert.Equal(8, Hero(Alice).level);
            // The base value given; the equipment's bonus (7) is added back.
            BakinClass.setHeroArg(Alice, "power", 10);
            // The hero's power reads 10 + 7 = 17 after setting base power 10 to a hero whose
            // equipment adds 7.
            Assert.Equal(17, main.data.party.GetMember(Alice, true).power);

            BakinClass.HealMembers();
            var battle = (BattleSequenceManager)main.mapScene.battleSequenceManager;
            // Both the battle's player data and the party must be at full HP afterwards.
            Assert.All(battle.playerData, p => Assert.Equal(p.MaxHitPoint, p.HitPoint));
            Assert.All(main.data.party.Players, h => Assert.Equal(h.maxHitpoint, h.hitpoint));
            BakinClass.DamageEnemys();
            // Every enemy is left at 1 HP and 0 MP.
            Assert.All(battle.EnemyViewDataList, e => { Assert.Equal(1, e.HitPoint); Assert.Equal(0, e.MagicPoint); });

            // On the loaded map the hero moves in place, standing on the terrain (height 2 / scale 2 + 1).
            BakinClass.tpToMap(Village, 4, 0, 1);
            Assert.Equal(2f, main.mapScene.GetHero().getPosition().Y);
            BakinClass.tpToMap(Cave, 1, 0, 1);
            // Switching to another map takes an Update before the map name changes, unlike the
            // move within the loaded map, which is read at once.
            main.Update(0.1f);
            Assert.Equal("Cave", main.mapScene.map.name);
        }

        [Fact]
        public void SetValueWalksPathsAndConvertsByType()
        {
            // An empty path returns the object itself.
            Assert.Same(main, BakinClass.setValue(main, ""));
            Assert.Equal(5, BakinClass.setValue(main.data, "party.members.[0].level"));
            // With a value, the string "11" is converted to the field's int type and the new value
            // returned.
            Assert.Equal(11, BakinClass.setValue(main.data, "party.members.[0].level", "11"));
            // A list element is replaced, converted by the type of the element there.
            var list = new List<object> { 1, "a", 2.5, true };
            Assert.Equal(4, BakinClass.setValue(list, "[0]", "4"));
            // "FALSE" is parsed whatever its case.
            Assert.Equal(false, BakinClass.setValue(list, "[3]", "FALSE"));
            Assert.Equal(DayOfWeek.Friday, BakinClass.setValue(new object[] { DayOfWeek.Monday }, "[0]", "Friday"));
            // Properties without a setter and reads of methods.
            Assert.Equal(3, BakinClass.setValue("abc", "Length", "9"));
            Assert.Equal("ABC", BakinClass.setValue("abc", "ToUpper"));
            // An unknown member at the end of the path gives null, whereas one partway along, as
            // below, throws.
            Assert.Null(BakinClass.setValue(main, "noSuchMember", "1"));
            // A string that does not convert to the field's type throws FormatException.
            Assert.Throws<FormatException>(() => BakinClass.setValue(main.data, "party.members.[0].level", "many"));
            var ex = Assert.Throws<Exception>(() => BakinClass.setValue(main, "nothing.level"));
            Assert.Equal("Cannot find field, property or method: nothing in type GameMain", ex.Message);
        }

        [Fact]
        public void VariableQueriesFilterByEvent()
        {
            // Variables local to the Elder event come back in definition order.
            Assert.Equal(new[] { "talked", "greeting", "met" }, BakinClass.getVariablesDefinition(Elder.ToString()).Select(d => d.name));
            Assert.DoesNotContain(BakinClass.getVariablesDefinition(), d => d.isLocal);
            // Data lists numbers and strings, not switches or arrays.
            Assert.Equal(new[] { "steps", "player_title", "clears" }, BakinClass.getVariablesData().Select(d => d.name));
            // "steps" comes first, with the value 3.0; getVariableValue below reads the same 3.
            Assert.Equal(3.0, BakinClass.getVariablesData().First().value);
            // Returns true on success, and the local value then reads back as 4.
            Assert.True(BakinClass.setVariableValue("talked", 4, Elder.ToString()));
            Assert.Equal(4, BakinClass.getVariableValue("talked", Elder.ToString()));
            Assert.Equal(3, BakinClass.getVariableValue("steps"));
            // An array variable's values are keyed by their index.
            Assert.Equal(new Dictionary<int, double> { { 0, 10 }, { 1, 20 }, { 2, 30 } }, BakinClass.getVariableArrayAllValues("scores"));
        }
    }

    public class TranslationCacheTests
    {
        [Fact]
        public void CacheGrowsWithManyNewKeysAndClearEmptiesIt()
        {
            // Sixty distinct keys go in; by the end, 1.5 × 60 = 90 gives the capacity asserted
            // below.
            var cache = new TranslationCache(10, 500, 50);
            Assert.Null(cache.Get("a"));
            for (int i = 0; i < 60; i++)
                cache.Put("k" + i, "v" + i);
            // At the 40th Put, 60 would differ from 50 by no more than the threshold of 10; at the
            // 60th, 60 new keys in the window are over 70% of 50: 1.5 times them.
            Assert.Equal(90, cache.Capacity);
            // Early keys are still found after the capacity has grown.
            Assert.Equal("v3", cache.Get("k3"));
            Assert.Equal("v59", cache.Get("k59"));
            cache.Clear();
            Assert.Null(cache.Get("k59"));
            Assert.Equal(0, cache.Count);
            // Clear empties the entries but keeps the capacity.
            Assert.Equal(90, cache.Capacity);
        }

        [Fact]
        public void CacheShrinksWhenFewKeysRepeatAndKeepsOnlyWhatFits()
        {
            // Twenty Puts of one key: repeats rather than new keys.
            var cache = new TranslationCache(10, 500, 400);
            for (int i = 0; i < 20; i++)
                cache.Put("same", "v");
            // One key is under 20% of 400: the capacity drops to max(10, 2.5).
            Assert.Equal(10, cache.Capacity);
            Assert.Equal("v", cache.Get("same"));
            // A null key is ignored, so the count stays at 1.
            cache.Put(null, "x");
            Assert.Equal(1, cache.Count);
        }

        [Fact]
        public void ReadersNeverPairOneKeyWithAnothersValueWhileAWriterPuts()
        {
            var cache = new TranslationCache();
            cache.Put("a", "A");
            cache.Put("b", "B");
            // The writer Puts the same two pairs 300000 times while this thread keeps reading
            // them.
            var writer = new Thread(() =>
            {
                for (int i = 0; i < 300000; i++)
                {
                    cache.Put("a", "A");
                    cache.Put("b", "B");
                }
            });
            writer.Start();
            var wrong = new List<string>();
            // Reads stop once the writer ends; a read that misses or gets the other key's value is
            // recorded.
            while (writer.IsAlive)
            {
                if (cache.Get("a") != "A") wrong.Add("a");
                if (cache.Get("b") != "B") wrong.Add("b");
            }
            Assert.Empty(wrong);
        }
    }
}
