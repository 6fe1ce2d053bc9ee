/*
 * Exposes a running Bakin game's catalog, settings, party, map scene and variables to outside
 * callers through static methods, reading most engine internals by reflection so that differing
 * member names or signatures are tolerated. The catalog, data and mapScene properties pull their
 * values from HookGameMain.instance on each access, and gameSettings caches its first non-null
 * result, so nothing here works until that instance is set. Read paths turn engine objects into
 * plain transfer classes (map, event, hero, item and variable snapshots) or flat string lists.
 * Write paths look up engine methods under several signatures and mostly cache the first
 * MethodInfo found. setValue lets callers read or write any member reached through a dotted path.
 */
using Yukar.Common;
using Yukar.Common.GameData;
using Yukar.Common.Resource;
using Yukar.Common.Rom;
using Yukar.Common.Tool;
using Yukar.Common.Util;
using Yukar.Engine;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using System.Reflection;
using System.Linq;

namespace BakinPlayerWrapper
{
    public partial class BakinClass
    {
        /// <summary>
        /// Lets the lookups below find instance and static members whether public or not, which is
        /// how private engine fields such as catalog, data and mapCharList are reached.
        /// </summary>
        public static BindingFlags allFlag = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.CreateInstance;
        /// <summary>
        /// A wider combination that adds case-insensitive matching, inherited static members and
        /// the InvokeMember action bits on top of the scope that allFlag covers.
        /// </summary>
        public static BindingFlags allFlagS = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod | BindingFlags.CreateInstance | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty | BindingFlags.PutDispProperty | BindingFlags.PutRefDispProperty | BindingFlags.SuppressChangeType | BindingFlags.OptionalParamBinding | BindingFlags.IgnoreReturn;
        private static Yukar.Common.Catalog __catalog;
        private static GameDataManager __data;
        /// <summary>
        /// Reads a member by name, trying a readable property first, then a field, then a
        /// parameterless get_ method, so the caller gets the value whichever of the three forms the
        /// runtime type declares. Returns null for a null instance, an empty name, or a name
        /// matching none of them; a property with no getter is passed over rather than treated as a
        /// failure.
        /// </summary>
        private static object GetMemberValueCompat(object instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName))
            {
                return null;
            }

            Type t = instance.GetType();
            PropertyInfo property = t.GetProperty(memberName, allFlag);
            if (property != null && property.CanRead)
            {
                return property.GetValue(instance);
            }

            FieldInfo field = t.GetField(memberName, allFlag);
            if (field != null)
            {
                return field.GetValue(instance);
            }

            MethodInfo getter = t.GetMethod("get_" + memberName, allFlag, null, Type.EmptyTypes, null);
            if (getter != null)
            {
                return getter.Invoke(instance, null);
            }

            return null;
        }
        /// <summary>
        /// Reads the private catalog field of HookGameMain.instance by reflection on every access;
        /// nothing is cached, so a catalog swapped in by the engine is seen at once. Null while no
        /// instance is set.
        /// </summary>
        public static Yukar.Common.Catalog catalog
        {
            get
            {
                if (HookGameMain.instance == null)
                {
                    return null;
                }

                return (Yukar.Common.Catalog)HookGameMain.instance.GetType().GetField("catalog", allFlag).GetValue(HookGameMain.instance);
            }
        }
        /// <summary>
        /// Cache behind gameSettings. It is filled by the first access that finds settings and then
        /// returned unchanged, so a later replacement of the catalog's settings object is not
        /// picked up.
        /// </summary>
        private static GameSettings _GameSettings = null;
        /// <summary>
        /// Looks first for a catalog field named gameSettings, then falls back to a getGameSettings
        /// method, invoking it with true when it takes one argument or with no arguments when it
        /// takes none. Returns null while catalog is null; a null result is not cached, so the
        /// lookup runs again on the next access.
        /// </summary>
        public static GameSettings gameSettings
        {
            get
            {
                if (_GameSettings != null)
                {
                    return _GameSettings;
                }

                if (catalog == null)
                {
                    return null;
                }

                Type catalogType = catalog.GetType();
                FieldInfo gameSettingsField = catalogType.GetField("gameSettings", allFlag);
                if (gameSettingsField != null)
                {
                    _GameSettings = (GameSettings)gameSettingsField.GetValue(catalog);
                }

                if (_GameSettings == null)
                {
                    MethodInfo getGameSettings = catalogType.GetMethod("getGameSettings", allFlag);
                    if (getGameSettings.GetParameters().Length == 1)
                    {
                        _GameSettings = (GameSettings)getGameSettings.Invoke(catalog, new object[] { true });
                    }
                    if (getGameSettings.GetParameters().Length == 0)
                    {
                        _GameSettings = (GameSettings)getGameSettings.Invoke(catalog, null);
                    }
                }

                return _GameSettings;
            }
        }
        /// <summary>
        /// Same pattern as catalog: the private data field of HookGameMain.instance, read fresh on
        /// each access. The party, system variables and event status used throughout this class all
        /// come through here.
        /// </summary>
        public static GameDataManager data
        {
            get
            {
                if (HookGameMain.instance == null)
                {
                    return null;
                }

                return (GameDataManager)HookGameMain.instance.GetType().GetField("data", allFlag).GetValue(HookGameMain.instance);
            }
        }
        private static MapData md = null;

        /// <summary>
        /// Resolved through GetMemberValueCompat, so mapScene works whether the hooked type exposes
        /// it as a property, a field or a getter method.
        /// </summary>
        public static MapScene mapScene
        {
            get
            {
                if (HookGameMain.instance == null)
                {
                    return null;
                }

                return (MapScene)GetMemberValueCompat(HookGameMain.instance, "mapScene");
            }
        }

        /// <summary>
        /// Chains through mapScene, so it is null when no game instance is set or the scene is
        /// missing; otherwise the member named battleSequenceManager is read with the same
        /// three-way lookup.
        /// </summary>
        public static BattleSequenceManagerBase battleSequenceManager
        {
            get
            {
                if (mapScene == null)
                {
                    return null;
                }

                return (BattleSequenceManagerBase)GetMemberValueCompat(mapScene, "battleSequenceManager");
            }
        }

        /// <summary>
        /// Returns an empty string when no game is hooked or its catalog is not loaded yet.
        /// </summary>
        public static string gameName()
        {
            if (HookGameMain.instance == null)
            {
                return "";
            }

            return gameSettings == null ? "" : gameSettings.name;
        }

        /// <summary>
        /// Reports whether the catalog can be read yet. Most catalog queries below dereference
        /// catalog without their own null check, so callers can poll this first.
        /// </summary>
        public static bool CheckInit()
        {
            if (catalog == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks a dot-separated member path from instance and either reads the final member or,
        /// when value is anything other than the sentinel "getValueh", converts value to that
        /// member's type, writes it and returns what the member holds afterwards. For example
        /// "a.b.[2].c" reads a, then b, then element 2, then reads or writes c. An empty path
        /// returns instance itself.
        /// </summary>
        public static object setValue(object instance, string path, string value = "getValueh")
        {
            if (path == "") { return instance; }
            // Splitting on '.' means an index must be its own segment wrapped fully in brackets,
            // as in "list.[2]"; "list[2]" would be looked up as one member name. The last segment
            // is kept in path and handled after the loop; earlier segments only move instance
            // forward.
            String[] pathList = path.Split('.');
            path = pathList[pathList.Length - 1];

            FieldInfo field_info;
            // Each intermediate segment replaces instance with the value it names, so a null part
            // way along makes the next GetType call throw a NullReferenceException.
            for (int i = 0; i < pathList.Length - 1; i++)
            {
                Type t = instance.GetType();
                String p = pathList[i];

                if (p.StartsWith("[") && p.EndsWith("]"))
                {
                    PropertyInfo item_prop = instance.GetType().GetProperty("Item", allFlag);

                    // The brackets are stripped and the rest is parsed as an int, so "[3]" gives
                    // index 3; a non-numeric index makes int.Parse throw. Without an Item property
                    // (a plain array) the instance is used as an IList, as for the last segment.
                    int index = int.Parse(p.Replace("[", "").Replace("]", ""));
                    instance = item_prop == null ? ((System.Collections.IList)instance)[index] : item_prop.GetValue(instance, new object[] { index });
                }
                else
                {
                    // Non-index segments resolve as a field first, then a readable property, then
                    // a parameterless method of exactly that name, then a get_ method; the first
                    // form found wins.
                    FieldInfo f = t.GetField(p, allFlag);
                    if (f != null)
                    {
                        instance = f.GetValue(instance);
                    }
                    else
                    {
                        PropertyInfo pr = t.GetProperty(p, allFlag);
                        if (pr != null && pr.CanRead)
                        {
                            instance = pr.GetValue(instance, null);
                        }
                        else
                        {
                            MethodInfo m = t.GetMethod(p, allFlag, null, Type.EmptyTypes, null);
                            if (m != null)
                            {
                                instance = m.Invoke(instance, new object[] { });
                            }
                            else
                            {
                                MethodInfo getter = t.GetMethod("get_" + p, allFlag, null, Type.EmptyTypes, null);
                                if (getter != null)
                                {
                                    instance = getter.Invoke(instance, new object[] { });
                                }
                                else
                                {
                                    // A segment that matches none of the four forms aborts the
                                    // whole call with this exception. Nothing has been written at
                                    // that point, because writes happen only on the last segment.
                                    throw new Exception("Cannot find field, property or method: " + p + " in type " + t.Name);
                                }
                            }
                        }
                    }
                }
            }

            // A bracketed last segment addresses an element of the current instance. Reading
            // returns the element directly; writing converts value by the element's type and
            // returns the element read back afterwards.
            if (path.StartsWith("[") && path.EndsWith("]"))
            {
                var index = int.Parse(path.Replace("[", "").Replace("]", ""));
                var item_prop = instance.GetType().GetProperty("Item", allFlag);
                if (item_prop == null)
                {
                    var lst = (System.Collections.IList)instance;

                    if (value == "getValueh")
                    {
                        return lst[index];
                    }

                    // The conversion follows the runtime type of the element already stored at the
                    // index, or the array's element type when that slot is null.
                    var tp = lst[index] != null ? lst[index].GetType() : (instance.GetType().GetElementType() ?? typeof(object));
                    if (value == null) { lst[index] = null; }
                    // For a non-null value the supported element types are string, int, float,
                    // double, bool and enums; a slot of any other type is left as it was and its
                    // current value is returned.
                    if (tp == typeof(string)) { lst[index] = value; }
                    if (tp == typeof(int)) { lst[index] = int.Parse(value); }
                    if (tp == typeof(float)) { lst[index] = float.Parse(value); }
                    if (tp == typeof(double)) { lst[index] = double.Parse(value); }
                    // Any text other than "true", in any letter case, stores false, so "yes" and
                    // "1" both give false.
                    if (tp == typeof(bool)) { lst[index] = value.ToLower() == "true"; }
                    if (tp.IsEnum)
                    {
                        // Enums accept a number or a member name: "2" becomes the member whose
                        // underlying value is 2 via Enum.ToObject, and text that int.Parse rejects
                        // falls through to Enum.Parse, which is case-sensitive and throws for an
                        // unknown name.
                        try
                        {
                            lst[index] = Enum.ToObject(tp, int.Parse(value));
                        }
                        catch (Exception e)
                        {
                            lst[index] = Enum.Parse(tp, value);
                        }
                    }

                    return lst[index];
                }

                // Indexer path: the current element is read first so that its runtime type can
                // choose the conversion.
                var pval = item_prop.GetValue(instance, new object[] { index });

                if (value == "getValueh")
                {
                    return pval;
                }

                // A null slot converts by the indexer's declared type.
                var tpe = pval != null ? pval.GetType() : item_prop.PropertyType;
                if (value == null) { item_prop.SetValue(instance, null, new object[] { index }); }
                if (tpe == typeof(string)) { item_prop.SetValue(instance, value, new object[] { index }); }
                if (tpe == typeof(int)) { item_prop.SetValue(instance, int.Parse(value), new object[] { index }); }
                if (tpe == typeof(float)) { item_prop.SetValue(instance, float.Parse(value), new object[] { index }); }
                if (tpe == typeof(double)) { item_prop.SetValue(instance, double.Parse(value), new object[] { index }); }
                if (tpe == typeof(bool)) { item_prop.SetValue(instance, value.ToLower() == "true", new object[] { index }); }
                if (tpe.IsEnum)
                {
                    try
                    {
                        // If SetValue refuses the plain int, the catch retries with Enum.Parse,
                        // which also accepts a numeric string and returns it as the enum type, so
                        // "2" still lands as the right member.
                        item_prop.SetValue(instance, int.Parse(value), new object[] { index });
                    }
                    catch (Exception e)
                    {
                        item_prop.SetValue(instance, Enum.Parse(tpe, value), new object[] { index });
                    }
                }

                // The element is read back after the write so the caller sees what the indexer
                // actually stored.
                pval = item_prop.GetValue(instance, new object[] { index });

                return pval;
            }

            // Past this point the last segment is a member name; a null reached through the path
            // yields null here instead of an exception.
            if (instance == null)
            {
                return null;
            }

            Type objType = instance.GetType();

            //Field
            field_info = objType.GetField(path, allFlag);
            // Fields are tried before properties. With the read sentinel no conversion happens and
            // the current value is returned; with any other value the field is written by its
            // declared type and then read back, so writing "5" to an int field returns the boxed
            // int 5.
            if (field_info != null)
            {
                if (value != "getValueh")
                {

                    Type type = field_info.FieldType;
                    // A null value is handed straight to SetValue whatever the field type; field
                    // types outside string, int, float, double, bool and enums are not written,
                    // but their current value is still returned.
                    if (value == null) { field_info.SetValue(instance, null); }
                    else if (type == typeof(string)) { field_info.SetValue(instance, value); }
                    else if (type == typeof(int)) { field_info.SetValue(instance, int.Parse(value)); }
                    else if (type == typeof(float)) { field_info.SetValue(instance, float.Parse(value)); }
                    else if (type == typeof(double)) { field_info.SetValue(instance, double.Parse(value)); }
                    else if (type == typeof(bool)) { field_info.SetValue(instance, value.ToLower() == "true"); }
                    else if (type.IsEnum)
                    {
                        try
                        {
                            // As with the indexer, a rejected int drops into the catch, where
                            // Enum.Parse accepts either a member name or a numeric string.
                            field_info.SetValue(instance, int.Parse(value));
                        }
                        catch (Exception e)
                        {
                            field_info.SetValue(instance, Enum.Parse(type, value));
                        }
                    }
                }

                return field_info.GetValue(instance);
            }
            PropertyInfo property_info = objType.GetProperty(path, allFlag);
            if (property_info != null)
            {
                // A property is written only when it has a setter; a read-only property is
                // silently not written but its value is still returned, so a write with no effect
                // is not reported as an error.
                if (value != "getValueh" && property_info.CanWrite)
                {
                    Type type = property_info.PropertyType;
                    if (value == null) { property_info.SetValue(instance, null, null); }
                    else if (type == typeof(string)) { property_info.SetValue(instance, value, null); }
                    else if (type == typeof(int)) { property_info.SetValue(instance, int.Parse(value), null); }
                    else if (type == typeof(float)) { property_info.SetValue(instance, float.Parse(value), null); }
                    else if (type == typeof(double)) { property_info.SetValue(instance, double.Parse(value), null); }
                    else if (type == typeof(bool)) { property_info.SetValue(instance, value.ToLower() == "true", null); }
                    else if (type.IsEnum)
                    {
                        try
                        {
                            // Same int-then-Enum.Parse sequence as the field branch; a numeric
                            // string also succeeds through the catch.
                            property_info.SetValue(instance, int.Parse(value), null);
                        }
                        catch (Exception e)
                        {
                            property_info.SetValue(instance, Enum.Parse(type, value), null);
                        }
                    }
                }
                // A property without a getter does not return here; the call continues to the
                // method search below.
                if (property_info.CanRead)
                {
                    return property_info.GetValue(instance, null);
                }
            }

            // No field or readable property matched. A read invokes a parameterless method named
            // exactly as the segment, then a get_ accessor, and returns null when neither exists.
            if (value == "getValueh")
            {
                MethodInfo method_info = objType.GetMethod(path, allFlag, null, Type.EmptyTypes, null);
                if (method_info != null)
                {
                    return method_info.Invoke(instance, new object[] { });
                }
                MethodInfo getter = objType.GetMethod("get_" + path, allFlag, null, Type.EmptyTypes, null);
                if (getter != null)
                {
                    return getter.Invoke(instance, new object[] { });
                }
                return null;
            }
            else
            {
                // A write calls the first one-parameter method named set_ plus the segment with
                // the converted value, then returns the value of a matching get_ accessor, or the
                // converted value itself when there is no getter. With no such setter the result
                // is null.
                var methods = objType.GetMethods(allFlag);
                foreach (var method in methods)
                {
                    if (method.Name == "set_" + path)
                    {
                        var paras = method.GetParameters();
                        if (paras.Length == 1)
                        {
                            Type type = paras[0].ParameterType;
                            object val = null;
                            if (value == null) { val = null; }
                            else if (type == typeof(string)) { val = value; }
                            else if (type == typeof(int)) { val = int.Parse(value); }
                            else if (type == typeof(float)) { val = float.Parse(value); }
                            else if (type == typeof(double)) { val = double.Parse(value); }
                            else if (type == typeof(bool)) { val = value.ToLower() == "true"; }
                            else if (type.IsEnum)
                            {
                                try
                                {
                                    val = int.Parse(value);
                                }
                                catch
                                {
                                    val = Enum.Parse(type, value);
                                }
                            }
                            method.Invoke(instance, new object[] { val });

                            var getter = objType.GetMethod("get_" + path, allFlag, null, Type.EmptyTypes, null);
                            if (getter != null)
                            {
                                return getter.Invoke(instance, new object[] { });
                            }

                            return val;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recursive listings under path: filter is passed as the search pattern to
        /// file.getDirectories and file.getFiles along with SearchOption.AllDirectories.
        /// </summary>
        public static string[] getDirectoriesList(string path, string filter)
        {
            return file.getDirectories(path, filter, SearchOption.AllDirectories);
        }
        public static string[] getFileList(string path, string filter)
        {
            return file.getFiles(path, filter, SearchOption.AllDirectories);
        }
        /// <summary>
        /// Collects every string-typed field value of GameSettings, then of its glossary and title
        /// objects, in the order reflection lists those fields, which .NET does not guarantee.
        /// Fields holding null are added as null entries.
        /// </summary>
        public static List<string> getGameSettingStrings()
        {
            List<string> ret = new List<string>();
            GameSettings setting = gameSettings;
            foreach (FieldInfo info in typeof(GameSettings).GetFields(allFlag))
            {
                if (info.FieldType == typeof(string))
                {
                    ret.Add((string)info.GetValue(setting));
                }
            }
            foreach (FieldInfo info in typeof(GameSettings.Glossary).GetFields(allFlag))
            {
                if (info.FieldType == typeof(string))
                {
                    ret.Add((string)info.GetValue(setting.glossary));
                }
            }
            foreach (FieldInfo info in typeof(GameSettings.TitleScreen).GetFields(allFlag))
            {
                if (info.FieldType == typeof(string))
                {
                    ret.Add((string)info.GetValue(setting.title));
                }
            }
            return ret;
        }
        /// <summary>
        /// For each GUID in the common-event list, adds the event's name and then hands each
        /// sheet's script commands, together with the result list, to
        /// CommandList.getCommandListStrings. GUIDs that do not resolve to an Event are skipped.
        /// </summary>
        public static List<string> getCommonEventsString()
        {
            List<string> ret = new List<string>();
            foreach (Guid guid in gameSettings.commonEvents)
            {
                Event evRom = catalog.getItemFromGuid(guid) as Event;
                if (evRom != null)
                {
                    ret.Add(evRom.name);
                    foreach (Event.Sheet sheet in evRom.sheetList)
                    {
                        CommandList.getCommandListStrings((catalog.getItemFromGuid(sheet.script) as Script).commands, ret);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Adds two entries per map, name then category, so entry 2n is a name and 2n+1 its
        /// category. The exact-type comparison leaves out items of types derived from Map; the same
        /// holds for every GetType() == typeof(...) filter in this class.
        /// </summary>
        public static List<string> getMapsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Map))
                {
                    Map map = (Map)item;
                    ret.Add(map.name);
                    ret.Add(map.category);
                }
            }
            return ret;
        }
        /// <summary>
        /// One name per catalog item of any type, in getFullList order, with duplicates kept.
        /// </summary>
        public static List<string> getAllName()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                ret.Add(item.name);
            }

            return ret;
        }
        /// <summary>
        /// Both Skill and NSkill entries contribute a name followed by a description, interleaved
        /// in catalog order.
        /// </summary>
        public static List<string> getSkillsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Skill))
                {
                    Skill skill = (Skill)item;
                    ret.Add(skill.name);
                    ret.Add(skill.description);
                }
                if (item.GetType() == typeof(NSkill))
                {
                    NSkill skill = (NSkill)item;
                    ret.Add(skill.name);
                    ret.Add(skill.description);
                }
            }

            return ret;
        }
        /// <summary>
        /// Adds each script's name, followed by whatever CommandList.getCommandListStrings
        /// contributes from that script's commands.
        /// </summary>
        public static List<string> getScriptsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Script))
                {
                    Script script = (Script)item;
                    ret.Add(script.name);
                    CommandList.getCommandListStrings(script.commands, ret);
                }
            }
            return ret;
        }
        /// <summary>
        /// Name then description for each Monster entry.
        /// </summary>
        public static List<string> getMonstersString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Monster))
                {
                    Monster monster = (Monster)item;
                    ret.Add(monster.name);
                    ret.Add(monster.description);
                }
            }
            return ret;
        }
        /// <summary>
        /// Only items whose runtime type is exactly Item; the NItem entries used by getItems and
        /// the inventory methods below are a separate type and are not collected here.
        /// </summary>
        public static List<string> getItemsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Item))
                {
                    Item i = (Item)item;
                    ret.Add(i.name);
                    ret.Add(i.description);
                }
            }
            return ret;
        }
        /// <summary>
        /// Names of catalog entries whose type is exactly ResourceItem.
        /// </summary>
        public static List<string> getResourceItemString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(ResourceItem))
                {
                    ResourceItem i = (ResourceItem)item;
                    ret.Add(i.name);
                }
            }
            return ret;
        }
        /// <summary>
        /// Name then category for each MapObject entry, in the same paired layout as getMapsString.
        /// </summary>
        public static List<string> getMapObjectString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(MapObject))
                {
                    MapObject i = (MapObject)item;
                    ret.Add(i.name);
                    ret.Add(i.category);
                }
            }
            return ret;
        }
        /// <summary>
        /// The MapObject entries themselves rather than strings from them.
        /// </summary>
        public static List<MapObject> getMapObjects()
        {
            List<MapObject> ret = new List<MapObject>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(MapObject))
                {
                    MapObject i = (MapObject)item;
                    ret.Add(i);
                }
            }
            return ret;
        }
        /// <summary>
        /// The NItem entries that getItemsDefinition and getItemsAmount also iterate.
        /// </summary>
        public static List<NItem> getItems()
        {
            List<NItem> ret = new List<NItem>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(NItem))
                {
                    NItem i = (NItem)item;
                    ret.Add(i);
                }
            }
            return ret;
        }
        /// <summary>
        /// Builds one ItemWithAmount per NItem with amount 0; getItemsWithAmount fills in the
        /// counts afterwards.
        /// </summary>
        public static List<ItemWithAmount> getItemsDefinition()
        {
            List<ItemWithAmount> ret = new List<ItemWithAmount>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(NItem))
                {
                    NItem i = (NItem)item;
                    bool consumption = false;
                    bool usageWeapon = false;
                    bool usageArmor = false;
                    string equipType = "NONE";
                    string itemType = "UNKNOWN";
                    
                    // Consumption, UsageWeapon, UsageArmor and equipType are read only when
                    // present. Any exception is swallowed, leaving false or "NONE" for whatever
                    // had not been read yet; equipable, expendable, expendableWithSkill and weapon
                    // stay false and itemType stays "UNKNOWN" for every item.
                    try
                    {
                        Type type = i.GetType();
                        
                        var consumptionProp = type.GetProperty("Consumption", allFlag);
                        if (consumptionProp != null)
                        {
                            consumption = (bool)consumptionProp.GetValue(i);
                        }
                        
                        var usageWeaponProp = type.GetProperty("UsageWeapon", allFlag);
                        if (usageWeaponProp != null)
                        {
                            usageWeapon = (bool)usageWeaponProp.GetValue(i);
                        }
                        
                        var usageArmorProp = type.GetProperty("UsageArmor", allFlag);
                        if (usageArmorProp != null)
                        {
                            usageArmor = (bool)usageArmorProp.GetValue(i);
                        }
                        
                        var equipTypeField = type.GetField("equipType", allFlag);
                        if (equipTypeField != null)
                        {
                            var et = equipTypeField.GetValue(i);
                            if (et != null)
                            {
                                // The value is stored as its ToString text, so an enum value gives
                                // its member name.
                                equipType = et.ToString();
                            }
                        }
                    }
                    catch
                    {
                    }
                    
                    ret.Add(new ItemWithAmount()
                    {
                        guId = i.guId,
                        name = i.name,
                        description = i.description,
                        amount = 0,
                        equipable = false,
                        expendable = false,
                        expendableWithSkill = false,
                        weapon = false,
                        consumption = consumption,
                        usageWeapon = usageWeapon,
                        usageArmor = usageArmor,
                        equipType = equipType,
                        itemType = itemType
                    });
                }
            }
            return ret;
        }
        /// <summary>
        /// Lookup caches for the party's SetItemNum and GetItemNum. Each Checked flag is set before
        /// its search, so a failed search is not retried and later calls go straight to the "could
        /// not find" exception.
        /// </summary>
        private static MethodInfo cachedSetItemNumMethod = null;
        private static bool setItemNumMethodChecked = false;
        private static MethodInfo cachedGetItemNumMethod = null;
        private static bool getItemNumMethodChecked = false;

        /// <summary>
        /// Returns the party's count for one item by calling GetItemNum with (Guid, bool, bool)
        /// when that overload exists, otherwise (Guid, bool), passing false for each flag. The
        /// overload is resolved once from data.party's runtime type and reused for all later calls.
        /// </summary>
        private static int GetItemNumSafe(Guid guid)
        {
            if (!getItemNumMethodChecked)
            {
                getItemNumMethodChecked = true;
                Type partyType = data.party.GetType();
                
                try
                {
                    cachedGetItemNumMethod = partyType.GetMethod("GetItemNum", 
                        allFlag, null,
                        new Type[] { typeof(Guid), typeof(bool), typeof(bool) },
                        null);
                }
                catch
                {
                }
                
                if (cachedGetItemNumMethod == null)
                {
                    try
                    {
                        cachedGetItemNumMethod = partyType.GetMethod("GetItemNum", 
                            allFlag, null,
                            new Type[] { typeof(Guid), typeof(bool) },
                            null);
                    }
                    catch
                    {
                    }
                }
            }
            
            if (cachedGetItemNumMethod != null)
            {
                try
                {
                    if (cachedGetItemNumMethod.GetParameters().Length == 3)
                    {
                        return (int)cachedGetItemNumMethod.Invoke(data.party, new object[] { guid, false, false });
                    }
                    else
                    {
                        return (int)cachedGetItemNumMethod.Invoke(data.party, new object[] { guid, false });
                    }
                }
                catch (Exception ex)
                {
                    // Invocation failures are rethrown with the original as the inner exception;
                    // getItemsAmount catches them and records 0.
                    throw new Exception("Failed to invoke GetItemNum method: " + ex.Message, ex);
                }
            }
            else
            {
                throw new Exception("Could not find GetItemNum method with signature (Guid, bool, bool) or (Guid, bool). The game version may be incompatible.");
            }
        }

        /// <summary>
        /// Maps each NItem's GUID, in Guid.ToString() default format, to its party count. A failed
        /// lookup or call records 0 for that item instead of aborting the whole dictionary.
        /// </summary>
        public static Dictionary<string, int> getItemsAmount()
        {
            Dictionary<string, int> ret = new Dictionary<string, int>();

            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(NItem))
                {
                    NItem i = (NItem)item;
                    try
                    {
                        int amount = GetItemNumSafe(i.guId);
                        ret[i.guId.ToString()] = amount;
                    }
                    catch
                    {
                        ret[i.guId.ToString()] = 0;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins definitions and counts on the GUID string; a definition whose key is absent keeps
        /// amount 0.
        /// </summary>
        public static List<ItemWithAmount> getItemsWithAmount()
        {
            List<ItemWithAmount> definitions = getItemsDefinition();
            Dictionary<string, int> amounts = getItemsAmount();

            foreach (ItemWithAmount item in definitions)
            {
                string guidStr = item.guId.ToString();
                if (amounts.ContainsKey(guidStr))
                {
                    item.amount = amounts[guidStr];
                }
            }

            return definitions;
        }
        
        /// <summary>
        /// Transfer object for one NItem; getItemsDefinition fills guId, name, description and the
        /// three usage flags plus equipType from the game, and getItemsWithAmount fills amount.
        /// </summary>
        public class ItemWithAmount
        {
            public Guid guId;
            public string name;
            public string description;
            public int amount;
            public bool equipable;     
            public bool expendable;     
            public bool expendableWithSkill;
            public bool weapon;         
            public bool consumption;    
            public bool usageWeapon;    
            public bool usageArmor;     
            public string equipType;    
            public string itemType;     
        }

        // マップの基本情報を取得（最小限のデータ）
        public static List<MapBasicInfo> getMapBasicList()
        {
            // Unlike getMapInfos, this returns an empty list when catalog is null, and it builds
            // only MapBasicInfo, so no events, objects or terrain are read.
            List<MapBasicInfo> ret = new List<MapBasicInfo>();
            if (catalog == null) return ret;

            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Map))
                {
                    Map map = (Map)item;
                    ret.Add(new MapBasicInfo(map));
                }
            }
            return ret;
        }

        // 特定マップの詳細情報を取得
        public static GameMapInfo getMapInfo(Guid mapId)
        {
            // Returns null both when the catalog is unavailable and when the GUID resolves to
            // nothing or to a non-Map item.
            if (catalog == null) return null;
            Map map = catalog.getItemFromGuid(mapId) as Map;
            if (map == null) return null;
            return new GameMapInfo(map);
        }

        // 全マップの詳細情報を取得（必要な場合のみ）
        public static List<GameMapInfo> getMapInfos()
        {
            // Builds a full GameMapInfo for every map, which reads every object, event and terrain
            // cell of each, and it does not check catalog for null first.
            List<GameMapInfo> ret = new List<GameMapInfo>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Map))
                {
                    Map map = (Map)item;
                    ret.Add(new GameMapInfo(map));
                }
            }
            return ret;
        }
        /// <summary>
        /// The Map entries themselves, filtered by exact type.
        /// </summary>
        public static List<Map> getMaps()
        {
            List<Map> ret = new List<Map>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Map))
                {
                    Map map = (Map)item;
                    ret.Add(map);
                }
            }
            return ret;
        }
        /// <summary>
        /// Snapshot of a map's identity and dimensions copied at construction; later edits to the
        /// Map are not reflected.
        /// </summary>
        public class MapBasicInfo
        {
            public Guid guId;
            public string name;
            public string category;
            public DateTime modifiedTime;
            public int width;
            public int height;

            public MapBasicInfo(Map map)
            {
                guId = map.guId;
                name = map.name;
                category = map.category;
                modifiedTime = map.modifiedTime;
                width = map.Width;
                height = map.Height;
            }
        }

        /// <summary>
        /// Reflection-backed view of one event sheet: name, collidable, direction and condList are
        /// copied from fields of those names, while guId, evLen and info keep their defaults.
        /// </summary>
        public class SheetInfo
        {
            public Guid guId;
            public string name;
            public int evLen;
            public bool collidable = true;
            public int direction = -1;
            public List<Yukar.Common.Rom.Event.Condition> condList = new List<Yukar.Common.Rom.Event.Condition>();
            public string info = "";
            public SheetInfo(Yukar.Common.Rom.Event.Sheet sheet)
            {
                name = (string)sheet.GetType().GetField("name", allFlag).GetValue(sheet);
                collidable = (bool)sheet.GetType().GetField("collidable", allFlag).GetValue(sheet);
                direction = (int)sheet.GetType().GetField("direction", allFlag).GetValue(sheet);
                // condList ends up referring to the sheet's own list object, so the initializer's
                // empty list is discarded.
                condList = (List<Yukar.Common.Rom.Event.Condition>)sheet.GetType().GetField("condList", allFlag).GetValue(sheet);
            }
        }
        /// <summary>
        /// Describes one placed event: its position, catalog name, sheets and a text dump of the
        /// event definition.
        /// </summary>
        public class EventInfo
        {
            public Guid guId;
            public string name;
            public float x;
            public float y;
            public float z;
            public int dir;
            public List<SheetInfo> sheetList = new List<SheetInfo>();
            public string info = "";
            public EventInfo(Map.EventRef eventRef)
            {
                guId = (Guid)eventRef.GetType().GetField("guId", allFlag).GetValue(eventRef);
                var pos = (Vector3)eventRef.GetType().GetField("pos", allFlag).GetValue(eventRef);
                // When posyLoaded is false the stored position is shifted by half a cell in X and
                // Z, so (3, 0, 7) becomes (3.5, 0, 7.5); Y is untouched.
                if (!(bool)eventRef.GetType().GetField("posyLoaded", allFlag).GetValue(eventRef))
                {
                    pos.X += 0.5f;
                    pos.Z += 0.5f;
                }

                // Events flagged savePosition take their position from the running game's event
                // status instead, keyed by guIdCast when it is not empty and by the event's own
                // guId otherwise. Without game data or a status entry, the map position computed
                // above is kept.
                if ((bool)eventRef.GetType().GetField("savePosition", allFlag).GetValue(eventRef))
                {
                    if(data != null)
                    {
                        var guIdCast = (Guid)eventRef.GetType().GetField("guIdCast", allFlag).GetValue(eventRef);
                        var targetGuId = guIdCast != Guid.Empty ? guIdCast : guId;
                        var eventStatus = data.system.eventStatus;
                        
                        if (eventStatus.ContainsKey(targetGuId))
                        {
                            pos = eventStatus[targetGuId].pos;
                        }
                    }
                }
                x = pos.X;
                y = pos.Y;
                z = pos.Z;
                // name, sheets and info are filled only when the GUID resolves to an Event;
                // otherwise name stays null and info stays empty.
                Event evRom = catalog.getItemFromGuid(guId) as Event;

                if (evRom != null)
                {
                    name = evRom.name;
                    // dir is set to 0 here and not read from the event reference.
                    dir = 0;
                    foreach (Event.Sheet sheet in evRom.sheetList)
                    {
                        SheetInfo shInfo = new SheetInfo(sheet);
                        sheetList.Add(shInfo);
                    }

                    // The event is written as text into an in-memory stream. The writer must be
                    // flushed before ms is read, or buffered text would be missing; StreamWriter's
                    // default UTF-8 encoding matches the UTF8 decode.
                    using (MemoryStream ms = new MemoryStream())
                    using (var writer = new StreamWriter(ms))
                    {
                        SaveEventToTextCompat(evRom, writer);

                        writer.Flush();
                        info = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                    }
                }
            }
        }
        /// <summary>
        /// Copies four int fields, x, y, z and stat, from any object whose runtime type declares
        /// them.
        /// </summary>
        public class StairRefInfo
        {
            public int x;
            public int y;
            public int z;

            public int stat;
            public StairRefInfo(object obj)
            {
                x = (int)obj.GetType().GetField("x", allFlag).GetValue(obj);
                y = (int)obj.GetType().GetField("y", allFlag).GetValue(obj);
                z = (int)obj.GetType().GetField("z", allFlag).GetValue(obj);
                stat = (int)obj.GetType().GetField("stat", allFlag).GetValue(obj);
            }
        }
        /// <summary>
        /// Summary of one placed map object: its GUID, integer position and a few properties of the
        /// graphic resource it uses.
        /// </summary>
        public class MapObjInfo
        {
            public Guid guId;
            public int x;
            public int y;
            public int r;
            public string name;
            public string category;
            public bool isAnimated;
            public bool isBillboard;
            public bool isFoothold;
            public int maxx;
            public int maxz;
            public int maxy;
            public int minx;
            public int minz;
            public MapObjInfo(object obj)
            {
                guId = (Guid)obj.GetType().GetField("guId", allFlag).GetValue(obj);
                // Position is truncated toward zero into ints, with pos.Z stored in r, so (3.7, 0,
                // 5.2) gives x 3, y 0 and r 5.
                var pos = (Vector3)obj.GetType().GetField("pos", allFlag).GetValue(obj);
                x = (int)pos.X;
                y = (int)pos.Y;
                r = (int)pos.Z;
                
                // The GUID is looked up and cast to GfxResourceBase; when it does not resolve,
                // name, category and the flags stay at their defaults. The bounds are set to 0 and
                // isAnimated to false whatever the resource is.
                GfxResourceBase gfxRes = (GfxResourceBase)catalog.getItemFromGuid(guId);
                if(gfxRes == null)
                {
                    return;
                }
                category = gfxRes.category;
                name = gfxRes.name;
                isAnimated = false;
                isBillboard = gfxRes.isBillboard;
                isFoothold = gfxRes.isFoothold;
                minx = 0;
                maxx = 0;
                minz = 0;
                maxz = 0;
                maxy = 0;
            }
        }
        /// <summary>
        /// Hero stats split into a base value and an equipment bonus. ExtractHeroData fills the
        /// base as total minus bonus, and setHeroArg adds the bonus back when writing.
        /// </summary>
        public class HeroRuntimeData
        {
            public Guid guId;
            public string name;
            public string description;
            public string levelName;
            public int level;
            public int exp;
            public bool inTeam;
            public List<Guid> skills;
            public int maxHitpoint;
            public int maxHitpointEquip;
            public int maxMagicpoint;
            public int maxMagicpointEquip;
            public int power;
            public int powerEquip;
            public int vitality;
            public int vitalityEquip;
            public int magic;
            public int magicEquip;
            public int speed;
            public int speedEquip;
            public int dexterous;
            public int dexterousEquip;
            public int luck;
            public int luckEquip;
        }
        /// <summary>
        /// Full map snapshot: identity and size, each map object, each event and a per-cell height
        /// grid.
        /// </summary>
        public class GameMapInfo
        {
            public Guid guId;
            public string name;
            public string category;
            public DateTime modifiedTime;
            public int width;
            public int height;
            public int mapObjsCnt;
            public int[] heightMap;
            public bool[] walkAble;
            public List<EventInfo> events = new List<EventInfo>();
            public List<MapObjInfo> mapObjs = new List<MapObjInfo>();
            public List<StairRefInfo> stairs = new List<StairRefInfo>();
            public GameMapInfo(Map map)
            {
                guId = map.guId;
                name = map.name;
                category = map.category;
                modifiedTime = map.modifiedTime;
                width = map.Width;
                height = map.Height;

                // Both grids are row-major with width columns, so cell (x, z) sits at z * width +
                // x; on a 10-wide map cell (3, 2) is index 23.
                heightMap = new int[width * height];
                walkAble = new bool[width * height];
                // mapObjsCnt is the engine's count, which can exceed mapObjs.Count because null
                // entries are skipped.
                int mapObjectNum = map.getMapObjectNum();
                mapObjsCnt = mapObjectNum;
                for (int i = 0; i < mapObjectNum; i++)
                {
                    var mapObj = map.getMapObject(i);
                    if (mapObj != null)
                    {
                        MapObjInfo mapObjInfo = new MapObjInfo(mapObj);
                        mapObjs.Add(mapObjInfo);
                    }
                }

                // Each EventInfo constructor reads the catalog and the runtime event status, so
                // building a GameMapInfo depends on the hooked game.
                foreach (var eve in map.getEvents())
                {
                    EventInfo evInfo = new EventInfo(eve);
                    events.Add(evInfo);
                }

                int num = 0;
                for (int j = 0; j < height; j++)
                {
                    for (int k = 0; k < width; k++)
                    {
                        heightMap[num] = map.getTerrainHeight(k, j);
                        // walkAble is set true for every cell here; getCurrentWalkAbleMap instead
                        // asks the current map drawer per cell.
                        walkAble[num] = true;
                        num++;
                    }
                }
            }
        }

        /// <summary>
        /// Collects runtime data for the heroes in the party's others, reserves and members lists,
        /// in that order, marking only members as inTeam. A missing field or a null list is logged
        /// and skipped, and heroes whose extraction fails are dropped. Without data or a party an
        /// empty list is returned.
        /// </summary>
        public static List<HeroRuntimeData> getHeroesRuntimeData()
        {
            var heroes = new List<HeroRuntimeData>();
            
            if (data == null || data.party == null)
            {
                Console.WriteLine("getHeroesRuntimeData: data or party is null");
                return heroes;
            }
            
            var partyType = data.party.GetType();
            var othersField = partyType.GetField("others", allFlag);
            if (othersField != null)
            {
                var others = othersField.GetValue(data.party) as IList;
                if (others != null)
                {
                    Console.WriteLine($"getHeroesRuntimeData: Found {others.Count} others");
                    foreach (var hero in others)
                    {
                        var heroData = ExtractHeroData(hero);
                        if (heroData != null)
                        {
                            heroData.inTeam = false;
                            heroes.Add(heroData);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("getHeroesRuntimeData: others is null");
                }
            }
            else
            {
                Console.WriteLine("getHeroesRuntimeData: othersField is null");
            }
            
            var reservesField = partyType.GetField("reserves", allFlag);
            if (reservesField != null)
            {
                var reserves = reservesField.GetValue(data.party) as IList;
                if (reserves != null)
                {
                    Console.WriteLine($"getHeroesRuntimeData: Found {reserves.Count} reserves");
                    foreach (var hero in reserves)
                    {
                        var heroData = ExtractHeroData(hero);
                        if (heroData != null)
                        {
                            heroData.inTeam = false;
                            heroes.Add(heroData);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("getHeroesRuntimeData: reserves is null");
                }
            }
            else
            {
                Console.WriteLine("getHeroesRuntimeData: reservesField is null");
            }
            
            var membersField = partyType.GetField("members", allFlag);
            if (membersField != null)
            {
                var members = membersField.GetValue(data.party) as IList;
                if (members != null)
                {
                    Console.WriteLine($"getHeroesRuntimeData: Found {members.Count} members");
                    foreach (var hero in members)
                    {
                        var heroData = ExtractHeroData(hero);
                        if (heroData != null)
                        {
                            heroData.inTeam = true;
                            heroes.Add(heroData);
                        }
                    }
                }
                else
                {
                    Console.WriteLine("getHeroesRuntimeData: members is null");
                }
            }
            else
            {
                Console.WriteLine("getHeroesRuntimeData: membersField is null");
            }

            Console.WriteLine($"getHeroesRuntimeData: Returning {heroes.Count} heroes (members + others + reserves)");
            return heroes;
        }

        /// <summary>
        /// Copies one runtime hero into HeroRuntimeData: identity from its rom object, level and
        /// exp from fields, skills from a skills property or else a skillData list, and base and
        /// equipment stats. An exception outside the skill step returns null for the whole hero.
        /// </summary>
        private static HeroRuntimeData ExtractHeroData(object hero)
        {
            if (hero == null) return null;

            try
            {
                var heroType = hero.GetType();
                var heroData = new HeroRuntimeData();

                var romField = heroType.GetField("rom", allFlag);
                if (romField != null)
                {
                    var rom = romField.GetValue(hero);
                    if (rom != null)
                    {
                        var romType = rom.GetType();
                        heroData.guId = (Guid)romType.GetField("guId", allFlag).GetValue(rom);
                        heroData.name = (string)romType.GetField("name", allFlag).GetValue(rom);
                        heroData.description = (string)romType.GetField("description", allFlag).GetValue(rom);
                        var levelNameField = romType.GetField("levelName", allFlag);
                        // levelName falls back to "Level" when the rom type has no such field; a
                        // field that exists but holds null stays null.
                        heroData.levelName = levelNameField != null ? (string)levelNameField.GetValue(rom) : "Level";
                    }
                }

                heroData.level = (int)heroType.GetField("level", allFlag).GetValue(hero);
                heroData.exp = (int)heroType.GetField("exp", allFlag).GetValue(hero);

                // The skill step has its own try, so a failed skill read leaves an empty list
                // instead of dropping the hero.
                heroData.skills = new List<Guid>();
                try
                {
                    var skillsProperty = heroType.GetProperty("skills", allFlag);
                    if (skillsProperty != null)
                    {
                        var skills = skillsProperty.GetValue(hero) as IList;
                        if (skills != null)
                        {
                            foreach (var skillObj in skills)
                            {
                                if (skillObj != null)
                                {
                                    var skillGuIdField = skillObj.GetType().GetField("guId", allFlag);
                                    if (skillGuIdField != null)
                                    {
                                        var skillGuId = (Guid)skillGuIdField.GetValue(skillObj);
                                        // Empty GUIDs are skipped, so the list holds only real
                                        // skill identities.
                                        if (skillGuId != Guid.Empty)
                                        {
                                            heroData.skills.Add(skillGuId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Warning: skills property not found, trying skillData field");
                        var skillDataField = heroType.GetField("skillData", allFlag);
                        if (skillDataField != null)
                        {
                            var skillData = skillDataField.GetValue(hero) as IList;
                            if (skillData != null)
                            {
                                foreach (var skillStateObj in skillData)
                                {
                                    if (skillStateObj != null)
                                    {
                                        var skillStateType = skillStateObj.GetType();
                                        var enabledField = skillStateType.GetField("enabled", allFlag);
                                        // A skill state with no enabled field counts as enabled;
                                        // one whose enabled is false is left out.
                                        if (enabledField == null || (bool)enabledField.GetValue(skillStateObj))
                                        {
                                            var skillField = skillStateType.GetField("skill", allFlag);
                                            if (skillField != null)
                                            {
                                                var skillObj = skillField.GetValue(skillStateObj);
                                                if (skillObj != null)
                                                {
                                                    var skillGuIdField = skillObj.GetType().GetField("guId", allFlag);
                                                    if (skillGuIdField != null)
                                                    {
                                                        var skillGuId = (Guid)skillGuIdField.GetValue(skillObj);
                                                        if (skillGuId != Guid.Empty)
                                                        {
                                                            heroData.skills.Add(skillGuId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error extracting hero skills: " + ex.Message);
                    heroData.skills = new List<Guid>();
                }
                
                // These stats are required: a missing field makes GetField return null and the
                // outer catch drop the hero. The runtime field named dexterity feeds the dexterous
                // member.
                heroData.maxHitpoint = (int)heroType.GetField("maxHitpoint", allFlag).GetValue(hero);
                heroData.maxMagicpoint = (int)heroType.GetField("maxMagicpoint", allFlag).GetValue(hero);
                heroData.power = (int)heroType.GetField("power", allFlag).GetValue(hero);
                heroData.vitality = (int)heroType.GetField("vitality", allFlag).GetValue(hero);
                heroData.magic = (int)heroType.GetField("magic", allFlag).GetValue(hero);
                heroData.speed = (int)heroType.GetField("speed", allFlag).GetValue(hero);
                heroData.dexterous = (int)heroType.GetField("dexterity", allFlag).GetValue(hero);
                
                int maxHpEquip = 0;
                int maxMpEquip = 0;
                int powerEquip = 0;
                int vitalityEquip = 0;
                int magicEquip = 0;
                int speedEquip = 0;
                int dexEquip = 0;
                
                // Equipment bonuses are optional; any missing field leaves its bonus at 0.
                var equipEffectField = heroType.GetField("equipmentEffect", allFlag);
                if (equipEffectField != null)
                {
                    var equipEffect = equipEffectField.GetValue(hero);
                    if (equipEffect != null)
                    {
                        var equipEffectType = equipEffect.GetType();
                        var maxHpEquipField = equipEffectType.GetField("maxHitpoint", allFlag);
                        if (maxHpEquipField != null)
                        {
                            maxHpEquip = (int)maxHpEquipField.GetValue(equipEffect);
                        }
                        var maxMpEquipField = equipEffectType.GetField("maxMagicpoint", allFlag);
                        if (maxMpEquipField != null)
                        {
                            maxMpEquip = (int)maxMpEquipField.GetValue(equipEffect);
                        }
                        var powerEquipField = equipEffectType.GetField("power", allFlag);
                        if (powerEquipField != null)
                        {
                            powerEquip = (int)powerEquipField.GetValue(equipEffect);
                        }
                        var vitalityEquipField = equipEffectType.GetField("vitality", allFlag);
                        if (vitalityEquipField != null)
                        {
                            vitalityEquip = (int)vitalityEquipField.GetValue(equipEffect);
                        }
                        var magicEquipField = equipEffectType.GetField("magic", allFlag);
                        if (magicEquipField != null)
                        {
                            magicEquip = (int)magicEquipField.GetValue(equipEffect);
                        }
                        var speedEquipField = equipEffectType.GetField("speed", allFlag);
                        if (speedEquipField != null)
                        {
                            speedEquip = (int)speedEquipField.GetValue(equipEffect);
                        }
                        var dexEquipField = equipEffectType.GetField("dexterity", allFlag);
                        if (dexEquipField != null)
                        {
                            dexEquip = (int)dexEquipField.GetValue(equipEffect);
                        }
                    }
                }
                
                // The runtime values are treated as totals including equipment, so the base is
                // recovered by subtraction: power 30 with a +5 bonus stores power 25 and
                // powerEquip 5.
                heroData.maxHitpoint = heroData.maxHitpoint - maxHpEquip;
                heroData.maxMagicpoint = heroData.maxMagicpoint - maxMpEquip;
                heroData.power = heroData.power - powerEquip;
                heroData.vitality = heroData.vitality - vitalityEquip;
                heroData.magic = heroData.magic - magicEquip;
                heroData.speed = heroData.speed - speedEquip;
                heroData.dexterous = heroData.dexterous - dexEquip;
                // luck and luckEquip are not read from the hero and are set to 0.
                heroData.luck = 0; 
                
                heroData.maxHitpointEquip = maxHpEquip;
                heroData.maxMagicpointEquip = maxMpEquip;
                heroData.powerEquip = powerEquip;
                heroData.vitalityEquip = vitalityEquip;
                heroData.magicEquip = magicEquip;
                heroData.speedEquip = speedEquip;
                heroData.dexterousEquip = dexEquip;
                heroData.luckEquip = 0; 

                return heroData;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error extracting hero data: " + ex.Message);
                Console.WriteLine("Stack trace: " + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Moves a hero into or out of the active party. Removing calls RemoveMember when the hero
        /// is a member; adding resolves the GUID to a Cast and calls AddMember through a cached
        /// overload, (Cast, bool, bool) with true, true or else (Cast, bool) with true. A request
        /// matching the current state changes nothing in the party, but the hero map character is
        /// refreshed in every case.
        /// </summary>
        public static void setHeroInParty(Guid guid, bool inTeam)
        {
            if (!inTeam && data.party.ExistMember(guid))
            {
                data.party.RemoveMember(guid, false);
            }
            if (inTeam && !data.party.ExistMember(guid))
            {
                var cast = (Cast)catalog.getItemFromGuid(guid);
                Type partyType = data.party.GetType();
                
                // Both caches stay null until a lookup succeeds; when neither overload exists the
                // search is repeated on the next add.
                if (cachedAddMemberMethod3Params == null && cachedAddMemberMethod2Params == null)
                {
                    cachedAddMemberMethod3Params = partyType.GetMethod("AddMember", 
                        allFlag, null,
                        new Type[] { typeof(Cast), typeof(bool), typeof(bool) },
                        null);
                    
                    if (cachedAddMemberMethod3Params == null)
                    {
                        cachedAddMemberMethod2Params = partyType.GetMethod("AddMember", 
                            allFlag, null,
                            new Type[] { typeof(Cast), typeof(bool) },
                            null);
                    }
                }
                
                if (cachedAddMemberMethod3Params != null)
                {
                    cachedAddMemberMethod3Params.Invoke(data.party, new object[] { cast, true, true });
                }
                else if (cachedAddMemberMethod2Params != null)
                {
                    cachedAddMemberMethod2Params.Invoke(data.party, new object[] { cast, true });
                }
                else
                {
                    Console.WriteLine("Warning: Could not find suitable AddMember method via reflection");
                }
            }
            
            // The refresh follows either change so the map matches the party; RefreshHeroMapChr is
            // called with no arguments or with false, matching its parameter count, and is skipped
            // when absent.
            MethodInfo refreshMethod = mapScene.GetType().GetMethod("RefreshHeroMapChr", allFlag);
            if (refreshMethod != null)
            {
                int paramCount = refreshMethod.GetParameters().Length;
                if (paramCount == 0)
                {
                    refreshMethod.Invoke(mapScene, new object[] { });
                }
                else if (paramCount == 1)
                {
                    refreshMethod.Invoke(mapScene, new object[] { false });
                }
            }
        }

        /// <summary>
        /// Cached AddMember overloads; at most one of the two is ever set.
        /// </summary>
        private static MethodInfo cachedAddMemberMethod3Params = null;
        private static MethodInfo cachedAddMemberMethod2Params = null;

        /// <summary>
        /// Cached AddSkill and RemoveSkill, resolved once from the runtime type of the first hero
        /// passed to setHeroSkill.
        /// </summary>
        private static MethodInfo cachedAddSkillMethod = null;
        private static MethodInfo cachedRemoveSkillMethod = null;
        private static bool skillMethodsChecked = false;

        /// <summary>
        /// Adds the skill to the hero when status is true and removes it otherwise. Returns
        /// silently when the skill or the hero GUID does not resolve.
        /// </summary>
        public static void setHeroSkill(Guid heroGuid, Guid skillGuid, bool status)
        {
            var skill = (NSkill)catalog.getItemFromGuid(skillGuid);
            if (skill == null) return;
            
            var hero = data.party.GetMember(heroGuid, true);
            if (hero == null) return;

            if (!skillMethodsChecked)
            {
                // Marked checked before searching, so a missing AddSkill or RemoveSkill is
                // reported on each later call but never looked up again.
                skillMethodsChecked = true;
                Type heroType = hero.GetType();
                
                try
                {
                    cachedAddSkillMethod = heroType.GetMethod("AddSkill", 
                        allFlag, null,
                        new Type[] { typeof(NSkill), typeof(Catalog), typeof(Yukar.Common.GameData.Party), typeof(bool) },
                        null);
                    if (cachedAddSkillMethod != null)
                    {
                        Console.WriteLine("Found Hero.AddSkill(NSkill, Catalog, Party, bool)");
                    }
                }
                catch { }
                
                if (cachedAddSkillMethod == null)
                {
                    try
                    {
                        cachedAddSkillMethod = heroType.GetMethod("AddSkill", 
                            allFlag, null,
                            new Type[] { typeof(NSkill), typeof(Catalog) },
                            null);
                        if (cachedAddSkillMethod != null)
                        {
                            Console.WriteLine("Found Hero.AddSkill(NSkill, Catalog)");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error finding Hero.AddSkill: " + ex.Message);
                    }
                }

                try
                {
                    cachedRemoveSkillMethod = heroType.GetMethod("RemoveSkill", 
                        allFlag, null,
                        new Type[] { typeof(NSkill), typeof(Catalog) },
                        null);
                    if (cachedRemoveSkillMethod != null)
                    {
                        Console.WriteLine("Found Hero.RemoveSkill(NSkill, Catalog)");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error finding Hero.RemoveSkill: " + ex.Message);
                }
            }

            if (status)
            {
                if (cachedAddSkillMethod != null)
                {
                    try
                    {
                        var paramCount = cachedAddSkillMethod.GetParameters().Length;
                        // AddSkill is called as (skill, catalog, party, false) or as (skill,
                        // catalog), depending on which overload was found.
                        if (paramCount == 4)
                        {
                            cachedAddSkillMethod.Invoke(hero, new object[] { skill, catalog, data.party, false });
                        }
                        else if (paramCount == 2)
                        {
                            cachedAddSkillMethod.Invoke(hero, new object[] { skill, catalog });
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error calling Hero.AddSkill: " + ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Error: Hero.AddSkill method not found");
                    return;
                }
            }
            else
            {
                if (cachedRemoveSkillMethod != null)
                {
                    try
                    {
                        cachedRemoveSkillMethod.Invoke(hero, new object[] { skill, catalog });
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error calling Hero.RemoveSkill: " + ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Error: Hero.RemoveSkill method not found");
                }
            }
        }

        /// <summary>
        /// Cached SetLevel overload and its one-time check flag, resolved from the first hero seen.
        /// </summary>
        private static MethodInfo cachedSetLevelMethod = null;
        private static bool setLevelMethodChecked = false;

        /// <summary>
        /// Sets a party member's level after clamping lv into 1..99, so 150 becomes 99 and 0 or a
        /// negative becomes 1; non-members are ignored. Calls SetLevel(int, Catalog, Party) or
        /// SetLevel(int, Catalog); errors from the call are logged, but having neither overload
        /// throws.
        /// </summary>
        public static void setHeroLevel(Guid guid, int lv)
        {
            if (!data.party.ExistMember(guid)) { return; }
            if (lv >= 99) { lv = 99; }
            if (lv < 1) { lv = 1; }

            var hero = data.party.GetMember(guid, true);
            
            if (!setLevelMethodChecked)
            {
                setLevelMethodChecked = true;
                Type heroType = hero.GetType();
                
                try
                {
                    cachedSetLevelMethod = heroType.GetMethod("SetLevel", 
                        allFlag, null,
                        new Type[] { typeof(int), typeof(Catalog), typeof(Yukar.Common.GameData.Party) },
                        null);
                    if (cachedSetLevelMethod != null)
                    {
                        Console.WriteLine("Found Hero.SetLevel with 3 parameters (int, Catalog, Party)");
                    }
                }
                catch { }
                
                if (cachedSetLevelMethod == null)
                {
                    try
                    {
                        cachedSetLevelMethod = heroType.GetMethod("SetLevel", 
                            allFlag, null,
                            new Type[] { typeof(int), typeof(Catalog) },
                            null);
                        if (cachedSetLevelMethod != null)
                        {
                            Console.WriteLine("Found Hero.SetLevel with 2 parameters (int, Catalog)");
                        }
                    }
                    catch { }
                }
                
                if (cachedSetLevelMethod == null)
                {
                    Console.WriteLine("Error: Could not find Hero.SetLevel method with any known signature");
                }
            }
            
            if (cachedSetLevelMethod != null)
            {
                try
                {
                    var paramCount = cachedSetLevelMethod.GetParameters().Length;
                    if (paramCount == 3)
                    {
                        cachedSetLevelMethod.Invoke(hero, new object[] { lv, catalog, data.party });
                    }
                    else if (paramCount == 2)
                    {
                        cachedSetLevelMethod.Invoke(hero, new object[] { lv, catalog });
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error calling Hero.SetLevel: " + ex.Message);
                }
            }
            else
            {
                throw new Exception("Hero.SetLevel method not found. No compatible method signature available.");
            }
        }

        /// <summary>
        /// Writes one stat field, named exactly argName, on a party member. val is treated as the
        /// base and the hero's current equipment bonus for the same name is added, so val 25 with a
        /// +5 bonus writes 30, mirroring the subtraction in ExtractHeroData. The runtime name
        /// dexterity is needed here, not dexterous; non-members are ignored and an unknown field is
        /// only logged.
        /// </summary>
        public static void setHeroArg(Guid guid, string argName, int val)
        {
            if (!data.party.ExistMember(guid)) { return; }

            var hero = data.party.GetMember(guid, true);

            int equipBonus = 0;
            var equipEffectField = hero.GetType().GetField("equipmentEffect", allFlag);
            if (equipEffectField != null)
            {
                var equipEffect = equipEffectField.GetValue(hero);
                if (equipEffect != null)
                {
                    var bonusField = equipEffect.GetType().GetField(argName, allFlag);
                    if (bonusField != null)
                    {
                        equipBonus = (int)bonusField.GetValue(equipEffect);
                    }
                }
            }

            int newValue = val + equipBonus;

            var field = hero.GetType().GetField(argName, allFlag);
            if (field != null)
            {
                field.SetValue(hero, newValue);
                Console.WriteLine($"Set {argName}: base={val} + equip={equipBonus} = total={newValue}");
            }
            else
            {
                Console.WriteLine($"Warning: Field '{argName}' not found on Hero class");
            }
        }
        /// <summary>
        /// Maps each map character that has an Event rom to its position floored to ints, so X -0.5
        /// gives -1 rather than 0. Characters whose rom is null are skipped, and Dictionary.Add
        /// throws if two characters share an event GUID.
        /// </summary>
        public static Dictionary<Guid, int[]> getMapEvPos()
        {
            Dictionary<Guid, int[]> evPos = new Dictionary<Guid, int[]>();
            List<MapCharacter> list = (List<MapCharacter>)mapScene.GetType().GetField("mapCharList", allFlag).GetValue(mapScene);
            foreach (var item in list)
            {
                var rom = (Event)item.GetType().GetField("rom", allFlag).GetValue(item);
                if (rom != null)
                {
                    evPos.Add(rom.guId, new int[3] {
                        (int)Math.Floor(item.getPosition().X),
                        (int)Math.Floor(item.getPosition().Y),
                        (int)Math.Floor(item.getPosition().Z)
                    });
                }
            }
            return evPos;
        }

        /// <summary>
        /// Row-major walkability of the current map from the scene's map drawer: index y * width +
        /// x, so on a 20-wide map cell (5, 1) is index 25.
        /// </summary>
        public static bool[] getCurrentWalkAbleMap()
        {
            MapData mapData = mapScene.mapDrawer;
            Map map = mapData.mapRom;

            int width = map.Width;
            int height = map.Height;

            bool[] walkable = new bool[width * height];
            
            int index = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    walkable[index] = mapData.isWalkable(x, y);
                    index++;
                }
            }
            
            return walkable;
        }

        /// <summary>
        /// One variable definition as listed by getVariablesDefinition, with its type both as enum
        /// text and as a decoded base-type name.
        /// </summary>
        public class VariableDefinition
        {
            public int id;
            public string name;
            public string type;
            public string baseType;
            public string prefix;
            public bool isLocal;
            public bool isArray;
            public string evGuid;
        }

        /// <summary>
        /// One runtime variable value: a boxed double or string, or null for other variable types.
        /// </summary>
        public class VariableData
        {
            public string name;
            public string type;
            public object value;
            public bool isLocal;
            public string evGuid;
        }

        /// <summary>
        /// Lists variable definitions from gameSettings.varDefs. With no evGuidStr only non-local
        /// definitions are returned; with a GUID only local definitions of that event. A GUID that
        /// fails to parse, missing settings or an unreadable entries list all yield an empty list.
        /// </summary>
        public static List<VariableDefinition> getVariablesDefinition(string evGuidStr = "")
        {
            List<VariableDefinition> ret = new List<VariableDefinition>();
            
            if (gameSettings == null || gameSettings.varDefs == null)
            {
                return ret;
            }

            Guid filterEvGuid = Guid.Empty;
            bool hasEvGuidFilter = false;
            if (!string.IsNullOrEmpty(evGuidStr))
            {
                try
                {
                    filterEvGuid = Guid.Parse(evGuidStr);
                    hasEvGuidFilter = true;
                }
                catch
                {
                    return ret;
                }
            }

            var varDefsObj = gameSettings.varDefs;
            var entriesField = varDefsObj.GetType().GetField("entries", allFlag);
            if (entriesField == null)
            {
                return ret;
            }

            var entries = entriesField.GetValue(varDefsObj) as System.Collections.IList;
            if (entries == null)
            {
                return ret;
            }

            foreach (var entry in entries)
            {
                var entryType = entry.GetType();
                var idField = entryType.GetField("id", allFlag);
                var nameField = entryType.GetField("name", allFlag);
                var typeField = entryType.GetField("type", allFlag);
                var evGuidField = entryType.GetField("evGuid", allFlag);
                
                // These entry fields and isLocal are read without null checks, so each entry type
                // must declare them.
                int id = (int)idField.GetValue(entry);
                string name = (string)nameField.GetValue(entry);
                var varType = typeField.GetValue(entry);
                Guid evGuid = (Guid)evGuidField.GetValue(entry);
                
                var isLocalMethod = entryType.GetMethod("isLocal", allFlag);
                bool isLocal = (bool)isLocalMethod.Invoke(entry, null);

                if (!hasEvGuidFilter)
                {
                    if (isLocal) continue;
                }
                else
                {
                    if (!isLocal || evGuid != filterEvGuid) continue;
                }

                // getPrefix is static and takes the type value, so it is invoked with a null
                // target.
                var getPrefixMethod = entryType.GetMethod("getPrefix", allFlag | System.Reflection.BindingFlags.Static);
                string prefix = (string)getPrefixMethod.Invoke(null, new object[] { varType });

                // The type value is split into a low-nibble base type and an array bit: 0x102
                // gives base 2, DOUBLE, with isArray true, and 0x03 gives STRING with isArray
                // false. Base values outside 1..5 map to NONE.
                int varTypeInt = Convert.ToInt32(varType);
                int baseType = varTypeInt & 0xF;
                bool isArray = (varTypeInt & 0x100) != 0;

                string baseTypeStr = "";
                switch (baseType)
                {
                    case 1: baseTypeStr = "FLAG"; break;
                    case 2: baseTypeStr = "DOUBLE"; break;
                    case 3: baseTypeStr = "STRING"; break;
                    case 4: baseTypeStr = "DOUBLE_ARRAY"; break;
                    case 5: baseTypeStr = "CROSS_SAVE"; break;
                    default: baseTypeStr = "NONE"; break;
                }

                ret.Add(new VariableDefinition()
                {
                    id = id,
                    name = name,
                    type = varType.ToString(),
                    baseType = baseTypeStr,
                    prefix = prefix,
                    isLocal = isLocal,
                    isArray = isArray,
                    evGuid = evGuid.ToString()
                });
            }

            return ret;
        }

        /// <summary>
        /// Reads current values from the game's variable tables. Without a filter it lists
        /// data.system.Variables as globals; with an event GUID it lists the LocalVariables entries
        /// for that event. An unparsable GUID returns an empty list.
        /// </summary>
        public static List<VariableData> getVariablesData(string evGuidStr = "")
        {
            List<VariableData> ret = new List<VariableData>();

            if (data == null || data.system == null)
            {
                return ret;
            }

            Guid filterEvGuid = Guid.Empty;
            bool hasEvGuidFilter = false;
            if (!string.IsNullOrEmpty(evGuidStr))
            {
                try
                {
                    filterEvGuid = Guid.Parse(evGuidStr);
                    hasEvGuidFilter = true;
                }
                catch
                {
                    return ret;
                }
            }

            if (!hasEvGuidFilter)
            {
                foreach (var kvp in data.system.Variables)
                {
                    string name = kvp.Key;
                    var variable = kvp.Value;

                    var variableType = variable.GetType();
                    var getTypeMethod = variableType.GetMethod("getType", allFlag);
                    var varType = getTypeMethod.Invoke(variable, null);
                    string varTypeStr = varType.ToString();

                    object value = null;
                    string typeStr = "";

                    // Only DOUBLE and STRING variables get a value and type; others are still
                    // listed, with value null and an empty type.
                    if (varTypeStr == "DOUBLE")
                    {
                        var getDoubleMethod = variableType.GetMethod("getDouble", allFlag);
                        value = (double)getDoubleMethod.Invoke(variable, null);
                        typeStr = "DOUBLE";
                    }
                    else if (varTypeStr == "STRING")
                    {
                        var getStringMethod = variableType.GetMethod("getString", allFlag);
                        value = (string)getStringMethod.Invoke(variable, null);
                        typeStr = "STRING";
                    }

                    ret.Add(new VariableData()
                    {
                        name = name,
                        type = typeStr,
                        value = value,
                        isLocal = false,
                        evGuid = Guid.Empty.ToString()
                    });
                }
            }
            else
            {
                foreach (var kvp in data.system.LocalVariables)
                {
                    var key = kvp.Key;
                    // The local key pairs the event GUID, as Item1, with the variable name, as
                    // Item2.
                    Guid evGuid = key.Item1;
                    string name = key.Item2;
                    var variable = kvp.Value;

                    if (evGuid != filterEvGuid) continue;

                    var variableType = variable.GetType();
                    var getTypeMethod = variableType.GetMethod("getType", allFlag);
                    var varType = getTypeMethod.Invoke(variable, null);
                    string varTypeStr = varType.ToString();

                    object value = null;
                    string typeStr = "";

                    if (varTypeStr == "DOUBLE")
                    {
                        var getDoubleMethod = variableType.GetMethod("getDouble", allFlag);
                        value = (double)getDoubleMethod.Invoke(variable, null);
                        typeStr = "DOUBLE";
                    }
                    else if (varTypeStr == "STRING")
                    {
                        var getStringMethod = variableType.GetMethod("getString", allFlag);
                        value = (string)getStringMethod.Invoke(variable, null);
                        typeStr = "STRING";
                    }

                    ret.Add(new VariableData()
                    {
                        name = name,
                        type = typeStr,
                        value = value,
                        isLocal = true,
                        evGuid = evGuid.ToString()
                    });
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets a switch through SetSwitch(string, bool, Guid, bool), passing Guid.Empty when no
        /// event GUID is given and false for the last argument. GetMethod without binding flags
        /// finds only public methods, so a non-public overload gives false, as do bad GUID text and
        /// an exception from the call.
        /// </summary>
        public static bool setSwitchValue(string name, bool value, string evGuidStr = "")
        {
            if (data == null || data.system == null) return false;

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                var setSwitchMethod = data.system.GetType().GetMethod("SetSwitch", 
                    new Type[] { typeof(string), typeof(bool), typeof(Guid), typeof(bool) });
                
                if (setSwitchMethod != null)
                {
                    setSwitchMethod.Invoke(data.system, new object[] { name, value, evGuid, false });
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as setSwitchValue for a numeric variable, picking the SetVariable overload
        /// whose value parameter is double.
        /// </summary>
        public static bool setVariableValue(string name, double value, string evGuidStr = "")
        {
            if (data == null || data.system == null) return false;

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                var setVariableMethod = data.system.GetType().GetMethod("SetVariable", 
                    new Type[] { typeof(string), typeof(double), typeof(Guid), typeof(bool) });
                
                if (setVariableMethod != null)
                {
                    setVariableMethod.Invoke(data.system, new object[] { name, value, evGuid, false });
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the SetVariable overload whose value parameter is string; the parameter-type list
        /// is what separates it from the numeric overload.
        /// </summary>
        public static bool setStrVariableValue(string name, string value, string evGuidStr = "")
        {
            if (data == null || data.system == null) return false;

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                var setStrVariableMethod = data.system.GetType().GetMethod("SetVariable", 
                    new Type[] { typeof(string), typeof(string), typeof(Guid), typeof(bool) });
                
                if (setStrVariableMethod != null)
                {
                    setStrVariableMethod.Invoke(data.system, new object[] { name, value, evGuid, false });
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception, including a malformed event GUID, gives false, which cannot be told apart
        /// from a switch that is off.
        /// </summary>
        public static bool getSwitchValue(string name, string evGuidStr = "")
        {
            if (data == null || data.system == null) return false;

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                return data.system.GetSwitch(name, evGuid, false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure returns 0, so a missing variable and one holding 0 look the same to the
        /// caller.
        /// </summary>
        public static double getVariableValue(string name, string evGuidStr = "")
        {
            if (data == null || data.system == null) return 0;

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                return data.system.GetVariable(name, evGuid, false);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Failures return the empty string rather than null.
        /// </summary>
        public static string getStrVariableValue(string name, string evGuidStr = "")
        {
            if (data == null || data.system == null) return "";

            try
            {
                Guid evGuid = Guid.Empty;
                if (!string.IsNullOrEmpty(evGuidStr))
                {
                    evGuid = Guid.Parse(evGuidStr);
                }

                return data.system.GetStrVariable(name, evGuid, false);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// One element of a numeric array variable; failures return 0.
        /// </summary>
        public static double getVariableArrayValue(string name, int index)
        {
            if (data == null || data.system == null) return 0;

            try
            {
                return data.system.GetFromArray(name, index);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Looks up a public SetToArray(string, int, double) and returns true only when it was
        /// found and ran without throwing.
        /// </summary>
        public static bool setVariableArrayValue(string name, int index, double value)
        {
            if (data == null || data.system == null) return false;

            try
            {
                var setToArrayMethod = data.system.GetType().GetMethod("SetToArray", 
                    new Type[] { typeof(string), typeof(int), typeof(double) });
                
                if (setToArrayMethod != null)
                {
                    setToArrayMethod.Invoke(data.system, new object[] { name, index, value });
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads each element of a numeric array variable into index-to-value pairs by reflection
        /// over the VariableArrays field: ContainsKey and the Item indexer pick the entry, its
        /// values collection is enumerated as key/value pairs, and each value's getDouble gives the
        /// number. An unknown name gives an empty result; on an exception the error is logged and
        /// whatever was collected is returned.
        /// </summary>
        public static Dictionary<int, double> getVariableArrayAllValues(string name)
        {
            Dictionary<int, double> ret = new Dictionary<int, double>();

            if (data == null || data.system == null) return ret;

            try
            {
                var variableArraysField = data.system.GetType().GetField("VariableArrays", allFlag);
                if (variableArraysField != null)
                {
                    var variableArrays = variableArraysField.GetValue(data.system);
                    var arrayType = variableArrays.GetType();
                    
                    var containsKeyMethod = arrayType.GetMethod("ContainsKey");
                    if ((bool)containsKeyMethod.Invoke(variableArrays, new object[] { name }))
                    {
                        var itemProperty = arrayType.GetProperty("Item");
                        var variableArray = itemProperty.GetValue(variableArrays, new object[] { name });
                        
                        var valuesField = variableArray.GetType().GetField("values", allFlag);
                        var values = valuesField.GetValue(variableArray);
                        
                        var valuesType = values.GetType();
                        var enumerator = ((System.Collections.IEnumerable)values).GetEnumerator();
                        
                        while (enumerator.MoveNext())
                        {
                            var current = enumerator.Current;
                            var currentType = current.GetType();
                            int key = (int)currentType.GetProperty("Key").GetValue(current);

                            var valueObj = currentType.GetProperty("Value").GetValue(current);
                            var valueObjType = valueObj.GetType();
                            var getDoubleMethod = valueObjType.GetMethod("getDouble", allFlag);
                            double value = (double)getDoubleMethod.Invoke(valueObj, null);
                            
                            ret[key] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting array values: " + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Sets each party player's HP and MP to their maxima, or to 1 each when damage is true,
        /// then does the same for the battle-side player data and its battleStatusData, which are
        /// written separately.
        /// </summary>
        public static void HealMembers(bool damage = false)
        {
            foreach (var player in data.party.Players)
            {
                player.hitpoint = damage ? 1 : player.maxHitpoint;
                player.magicpoint = damage ? 1 : player.maxMagicpoint;
            }

            // playerData is read from the battle sequence manager by field name; when it is null
            // the party change above stands and the method returns.
            var playerDatas = (List<BattlePlayerData>)battleSequenceManager.GetType().GetField("playerData", allFlag).GetValue(battleSequenceManager);
            if (playerDatas == null) {
                return;
            }

            //その場に仲間がいない場合は nullエラーを防ぐ
            foreach (BattlePlayerData playerData in playerDatas)
            {
                playerData.HitPoint = damage ? 1 : playerData.MaxHitPoint;
                playerData.MagicPoint = damage ? 1 : playerData.MaxMagicPoint;
                playerData.battleStatusData.HitPoint = damage ? 1 : playerData.MaxHitPoint;
                playerData.battleStatusData.MagicPoint = damage ? 1 : playerData.MaxMagicPoint;
            }
        }

        /// <summary>
        /// Brings each enemy with more than 1 HP down to exactly 1 and sets MP to 0; an enemy
        /// already at 1 or below keeps its HP.
        /// </summary>
        public static void DamageEnemys()
        {
            List<BattleEnemyData> enemys = battleSequenceManager.EnemyViewDataList;
            if (enemys == null)
            {
                return;
            }
            foreach (var enemy in enemys)
            {
                if (enemy.HitPoint > 1)
                {
                    enemy.HitPoint = 1;
                }
                enemy.MagicPoint = 0;
            }
        }

        /// <summary>
        /// Direct pass-through to the catalog's full item list.
        /// </summary>
        public static List<RomItem> getFullList()
        {
            return catalog.getFullList();
        }
        public static bool fixFontDefaultFirst = false;
        /// <summary>
        /// Replaces the sprite batch's static defaultFont with a new instance of the same runtime
        /// type, built through a constructor that may be non-public, with a one-element array
        /// holding BakinHook.fixFontName and the integer 16. Each missing piece along the way
        /// returns without changing anything.
        /// </summary>
        public static void fixFontDefault()
        {
            var spriteBatchType = SharpZalvabexCompat.GetSpriteBatchType();
            if (spriteBatchType == null) return;
            var defaultFontField = spriteBatchType.GetField("defaultFont", allFlag);
            if (defaultFontField == null) return;
            var defaultFont = defaultFontField.GetValue(null);
            if (defaultFont == null) return;
            var fontType = defaultFont.GetType();
            if (fontType == null) return;
            var fixFont = Activator.CreateInstance(fontType, allFlag, null, new object[] { new string[] { BakinHook.fixFontName }, 16 }, null);
            if (fixFont == null) return;
            defaultFontField.SetValue(null, fixFont);
        }
        
        /// <summary>
        /// nums is parsed with int.Parse, so non-numeric text throws before any lookup.
        /// </summary>
        public static void setItemNumByGuidStringS(string guids, string nums)
        {
            setItemNumByGuidString(guids, int.Parse(nums));
        }
        /// <summary>
        /// Sets the party's count of one item. guids must be text that new Guid accepts, otherwise
        /// a FormatException is thrown. SetItemNum is resolved once, preferring (Guid, int, bool)
        /// with false for the flag, then (Guid, int); when neither exists every call throws.
        /// </summary>
        public static void setItemNumByGuidString(string guids, int num)
        {
            var guid = new Guid(guids);
            
            if (!setItemNumMethodChecked)
            {
                setItemNumMethodChecked = true;
                Type partyType = data.party.GetType();
                
                try
                {
                    cachedSetItemNumMethod = partyType.GetMethod("SetItemNum", 
                        allFlag, null,
                        new Type[] { typeof(Guid), typeof(int), typeof(bool) },
                        null);
                }
                catch
                {
                }
                
                if (cachedSetItemNumMethod == null)
                {
                    try
                    {
                        cachedSetItemNumMethod = partyType.GetMethod("SetItemNum", 
                            allFlag, null,
                            new Type[] { typeof(Guid), typeof(int) },
                            null);
                    }
                    catch
                    {
                    }
                }
            }
            
            if (cachedSetItemNumMethod != null)
            {
                try
                {
                    if (cachedSetItemNumMethod.GetParameters().Length == 3)
                    {
                        cachedSetItemNumMethod.Invoke(data.party, new object[] { guid, num, false });
                    }
                    else
                    {
                        cachedSetItemNumMethod.Invoke(data.party, new object[] { guid, num });
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to invoke SetItemNum method: " + ex.Message, ex);
                }
            }
            else
            {
                throw new Exception("Could not find SetItemNum method with signature (Guid, int, bool) or (Guid, int). The game version may be incompatible.");
            }
        }
        /// <summary>
        /// int.Parse throws on text that is not an integer, before SetMoney is reached.
        /// </summary>
        public static void setMoney(string nums)
        {
            data.party.SetMoney(int.Parse(nums));
        }
        public static int getMoney()
        {
            return data.party.GetMoney();
        }

        /// <summary>
        /// Moves the hero to (x, y, z) on the given map. Whenever the map resolves, the caller's y
        /// is replaced by the terrain height at the truncated (x, z) divided by
        /// mapHeightScaleFactor plus 1, so height 8 with factor 4 gives y 3. If the scene's current
        /// map has the same GUID the hero is placed directly; otherwise a map change to that
        /// position is reserved through ReservationChangeMap.
        /// </summary>
        public static void tpToMap(Guid guid, float x, float y, float z)
        {
            var map = catalog.getItemFromGuid(guid) as Map;
            if (map != null)
            {
                y = (float)map.getTerrainHeight((int)x, (int)z) / map.mapHeightScaleFactor + 1f;
            }
            var rMap = (Map)mapScene.GetType().GetField("map", allFlag).GetValue(mapScene);
            if (rMap != null && rMap.guId.CompareTo(guid) == 0)
            {
                var hero = (MapCharacter)mapScene.GetType().GetMethod("GetHero", allFlag).Invoke(mapScene, new object[] { });
                hero.setPosition(x, y, z);
            }
            else
            {
                mapScene.GetType().GetMethod("ReservationChangeMap", allFlag).Invoke(mapScene, new object[] { guid, new Vector3(x, y, z) });
            }
        }
        /// <summary>
        /// The NSkill entries whose type is exactly NSkill.
        /// </summary>
        public static List<NSkill> getSkillsRom()
        {
            List<NSkill> ret = new List<NSkill>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(NSkill))
                {
                    NSkill skill = (NSkill)item;
                    ret.Add(skill);
                }
            }
            return ret;
        }
        /// <summary>
        /// The Cast entries whose type is exactly Cast.
        /// </summary>
        public static List<Cast> getHerosRom()
        {
            List<Cast> ret = new List<Cast>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Cast))
                {
                    Cast cast = (Cast)item;
                    ret.Add(cast);
                }
            }
            return ret;
        }
        /// <summary>
        /// Names of entries whose type is exactly IgnoreItem.
        /// </summary>
        public static List<string> getIgnoreItemsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(IgnoreItem))
                {
                    IgnoreItem ignoreItem = (IgnoreItem)item;
                    ret.Add(ignoreItem.name);
                }
            }
            return ret;
        }
        /// <summary>
        /// Name then description for each entry whose type is exactly the rom Hero type, fully
        /// qualified here.
        /// </summary>
        public static List<string> getHerosString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Yukar.Common.Rom.Hero))
                {
                    Yukar.Common.Rom.Hero hero = (Yukar.Common.Rom.Hero)item;
                    ret.Add(hero.name);
                    ret.Add(hero.description);
                }
            }
            return ret;
        }
        /// <summary>
        /// Like getCommonEventsString, but over each Event in the catalog rather than only the
        /// common-event list.
        /// </summary>
        public static List<string> getEventsString()
        {
            List<string> ret = new List<string>();
            foreach (RomItem item in catalog.getFullList())
            {
                if (item.GetType() == typeof(Event))
                {
                    Event ev = (Event)item;
                    ret.Add(ev.name);
                    foreach (Event.Sheet sheet in ev.sheetList)
                    {
                        CommandList.getCommandListStrings((catalog.getItemFromGuid(sheet.script) as Script).commands, ret);
                    }
                }
            }
            return ret;
        }
    }

}
