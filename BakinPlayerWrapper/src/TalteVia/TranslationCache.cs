/*
 * Caches translated text by its source string behind one lock, with the last key/value pair
 * checked before a dictionary. Put writes both levels and logs each key with a timestamp. Every
 * 20th Put runs AdaptiveAdjust, which counts the distinct keys written within a short window and
 * may move the capacity toward that count, within the configured bounds. When the capacity moves
 * by more than a threshold, or the map holds more entries than the new capacity allows, the
 * dictionary is rebuilt from at most that many entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteVia
{
    /// <summary>
    /// 翻译缓存管理类 - 自适应容量多键缓存实现
    /// 使用两级缓存结构:
    /// 1. 快速访问: 与上次请求比较(O(1)时间复杂度)
    /// 2. 通用访问: 使用Dictionary缓存映射(减少重复翻译)
    /// 特性: 根据访问频率自动调整缓存容量(最小10，最大500)
    /// </summary>
    public class TranslationCache
    {
        /// <summary>
        /// Fast path: the last key and value, read and written together under the lock, so a reader
        /// never pairs one key with another key's value.
        /// </summary>
        private string lastInput;
        private string lastResult;
        /// <summary>
        /// Holds every cached pair. AdaptiveAdjust may replace it with a rebuilt dictionary.
        /// Because only every 20th Put trims it, it can hold up to 19 new keys beyond
        /// currentCapacity between checks.
        /// </summary>
        private Dictionary<string, string> cacheMap;
        private readonly object lockObj = new object();

        //容量自适应参数
        private readonly int minCapacity;        // 最小容量(默认10)
        private readonly int maxCapacity;        // 最大容量(默认500)
        private int currentCapacity;            // 当前容量
        /// <summary>
        /// Every accepted Put is logged here. Records leave only when AdaptiveAdjust finds them
        /// older than windowTicks, so the queue keeps growing until the next check.
        /// </summary>
        private readonly Queue<PutRecord> recentPuts = new Queue<PutRecord>();
        private const int checkInterval = 20;    // 容量检查间隔(每20次Put)
        /// <summary>
        /// DateTime ticks are 100 ns each, so this window is 30 ms. Only keys written in the last
        /// 30 ms before a check count toward sizing.
        /// </summary>
        private const long windowTicks = 300000L; // 统计时间窗口(单位: Ticks)
        private int putCount;                   // 当前Put计数器

        /// <summary>
        /// 写入记录结构(记录时间戳和Key)
        /// </summary>
        private class PutRecord
        {
            public long Ticks;
            public string Key;

            public PutRecord(long ticks, string key)
            {
                Ticks = ticks;
                Key = key;
            }
        }

        /// <summary>
        /// 创建自适应容量的翻译缓存
        /// </summary>
        /// <param name="minCapacity">最小容量阈值(默认10)</param>
        /// <param name="maxCapacity">最大容量阈值(默认500)</param>
        /// <param name="initialCapacity">初始容量(默认50)</param>
        public TranslationCache(int minCapacity = 10, int maxCapacity = 500, int initialCapacity = 50)
        {
            this.minCapacity = minCapacity;
            this.maxCapacity = maxCapacity;
            // Clamps the starting capacity into [min, max]. With the defaults, an initialCapacity
            // of 600 becomes 500 and 5 becomes 10.
            this.currentCapacity = Math.Max(minCapacity, Math.Min(maxCapacity, initialCapacity));
            this.cacheMap = new Dictionary<string, string>(currentCapacity);
        }

        /// <summary>
        /// 缓存查询方法
        /// </summary>
        public string Get(string key)
        {
            if (key == null)
                return null;

            // The last pair is kept apart from the map. A key trimmed out by AdaptiveAdjust can
            // therefore still be answered here until a later Put or dictionary hit replaces the
            // pair.
            lock (lockObj)
            {
                //快速路径: 与上次输入比较
                if (key == this.lastInput)
                    return this.lastResult;

                //通用路径: 字典查找
                if (cacheMap.TryGetValue(key, out string value))
                {
                    //更新快速路径缓存
                    lastInput = key;
                    lastResult = value;
                    return lastResult;
                }
            }

            return null;
        }

        /// <summary>
        /// 缓存存储方法 - 带容量自动调节功能
        /// </summary>
        public void Put(string key, string value)
        {
            // Null keys or values are ignored entirely, so they are neither cached nor counted
            // toward the 20-Put check.
            if (key == null || value == null)
                return;

            var now = DateTime.Now.Ticks;

            lock (lockObj)
            {
                //更新快速路径
                lastInput = key;
                lastResult = value;

                //更新通用缓存(字典)
                cacheMap[key] = value;

                //记录Put操作(Key和时间戳)
                recentPuts.Enqueue(new PutRecord(now, key));

                //递增计数器并检查是否需要调整容量
                putCount++;
                // Fires on the 20th, 40th and later Puts since construction or the last Clear.
                // Overwrites of existing keys count as well.
                if (putCount % checkInterval == 0)
                {
                    AdaptiveAdjust(now);
                }
            }
        }

        /// <summary>
        /// 容量自动调节算法
        /// 1. 清理旧时间窗口数据
        /// 2. 统计唯一Key数量
        /// 3. 判断是否需要扩容或缩容
        /// 4. 应用新容量
        /// </summary>
        private void AdaptiveAdjust(long now)
        {
            // 清理旧数据(超过时间窗口)
            while (recentPuts.Count > 0 && now - recentPuts.Peek().Ticks > windowTicks)
            {
                // Records are queued in Put order, so removal stops at the first one still inside
                // the window.
                recentPuts.Dequeue();
            }

            //统计唯一Key数量(不同原始文本)
            var uniqueKeys = new Dictionary<string, bool>();
            foreach (var record in recentPuts)
                uniqueKeys[record.Key] = true;

            int uniqueCount = uniqueKeys.Count;
            int newCapacity = currentCapacity;

            //计算新容量:唯一Key超过当前容量的70%则扩容
            if (uniqueCount > currentCapacity * 0.7 && currentCapacity < maxCapacity)
            {
                // Grow example: capacity 50 with 48 distinct keys (more than 35) gives min(500,
                // 72) = 72.
                newCapacity = Math.Min(maxCapacity, (int)(uniqueCount * 1.5));
            }
            //唯一Key低于当前容量的20%则缩容(需至少保持2倍最小容量)
            else if (uniqueCount < currentCapacity * 0.2 && currentCapacity > minCapacity * 2)
            {
                // Shrink example: capacity 50 with 4 distinct keys (fewer than 10) gives max(10,
                // 10) = 10. The guard stops any shrink once capacity is at most twice the minimum.
                newCapacity = Math.Max(minCapacity, (int)(uniqueCount * 2.5));
            }

            //仅当变动超过阈值时才实际调整
            // A map that has outgrown its capacity is cut back to it as well, so it stays bounded.
            int delta = Math.Abs(newCapacity - currentCapacity);
            // Capacity 50 with 40 distinct keys proposes 60. That is a delta of 10, which does not
            // exceed max(10, 5), so capacity stays 50 unless the map holds more than 60 entries,
            // in which case it is rebuilt at 60.
            int threshold = Math.Max(10, (int)(currentCapacity * 0.1));
            if (delta > threshold || cacheMap.Count > newCapacity)
            {
                // 创建新字典并迁移数据
                var newDict = new Dictionary<string, string>(newCapacity);

                //迁移旧数据(直到达到新容量上限)
                int migrated = 0;
                foreach (var kv in cacheMap)
                {
                    // Dictionary enumeration order is unspecified, so the entries kept by a cut
                    // are not chosen by age or use.
                    if (migrated >= newCapacity) break;
                    newDict[kv.Key] = kv.Value;
                    migrated++;
                }

                //替换缓存字典和容量
                cacheMap = newDict;
                currentCapacity = newCapacity;
            }
        }

        /// <summary>
        /// 清除所有缓存数据
        /// </summary>
        public void Clear()
        {
            lock (lockObj)
            {
                // The adapted capacity is kept. Only the entries, the Put log and the counter are
                // reset.
                lastInput = null;
                lastResult = null;
                cacheMap.Clear();
                recentPuts.Clear();
                putCount = 0;
            }
        }

        /// <summary>当前缓存容量(包含容量自适应)</summary>
        public int Capacity => currentCapacity;

        /// <summary>当前缓存条目数量</summary>
        public int Count
        {
            get
            {
                lock (lockObj)
                {
                    return cacheMap.Count;
                }
            }
        }
    }
}
