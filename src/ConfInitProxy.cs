/*
 * Handles a config table object passed in as a native pointer: it either dumps every item of the
 * table to an indented JSON file or applies the JSON patches from Config.Patches to it. Proxy
 * converts the pointer to a ConfBase, finds the matching item type by reflection and chooses the
 * mode from Config.DumpConf. In patch mode, items whose id already exists have their properties
 * overwritten in place. The remaining patch entries are built through the item type's full
 * constructor and appended to allConfBase. Exceptions are caught and logged as warnings rather
 * than propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnhollowerBaseLib;
using MelonLoader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Villain
{
    internal static class ConfInitProxy
    {
        public static void Proxy(IntPtr @this, nint trampolineHeader)
        {
            try
            {
                var conf = MelonLoader.UnhollowerSupport.Il2CppObjectPtrToIl2CppObject<ConfBase>(@this)
                    ?? throw new Exception("Unable to convert ptr to object");

                // The item type is found by name, so for confName "Foo" the type must be
                // ConfFooItem in the same assembly as ConfMgr.
                var itemType = typeof(ConfMgr).Assembly.GetType("Conf" + conf.confName + "Item")
                    ?? throw new Exception("Unable to find associate item for " + conf.confName);
                // Only public instance properties declared on the item type itself are taken, so
                // inherited ones are left out; this is why DumpConf writes id separately.
                var itemFields = itemType.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                if (Config.DumpConf)
                    DumpConf(conf, itemType, itemFields);
                else
                    ModifyOrInsertItem(conf, itemType, itemFields);
            }
            catch (Exception e)
            {
                // The trampoline info recovered from the header is logged together with the object
                // pointer, so a failing table can be traced.
                var info = TrampolineManager.TracebackTrampolineInfo(trampolineHeader);
                MelonLogger.Warning($"Exception in proxy\n{e}\nthis: 0x{@this.ToInt64():X}\ninfo: {info}");
            }
        }

        static void ModifyOrInsertItem(ConfBase conf, Type itemType, PropertyInfo[] fields)
        {
            // Tables without a patch entry are left untouched.
            if (!Config.Patches.TryGetValue(conf.confName, out var patchItems))
                return;

            // Collects the ids that matched existing items; every other patch entry is treated as
            // a new item to construct.
            HashSet<int> loaded = new();
            foreach (var nativeItem in conf.allConfBase)
            {
                if (nativeItem == null)
                {
                    MelonLogger.Warning("Unexpected null value");
                    continue;
                }
                var id = nativeItem.id;
                if (patchItems.ContainsKey(id))
                {
                    // The element is reinterpreted as the concrete item type so that its declared
                    // properties can be set by reflection.
                    var item = Il2CppHelper.Il2CppObjectPtrToIl2CppObjectByType(nativeItem.Pointer, itemType)
                        as ConfBaseItem;
                    ModifyItemFieldByPatchItem(item, fields, patchItems[id], conf, id);
                    loaded.Add(id);
                }
            }

            // `Where` will return a query lazily, `ToDictionary` will consume the lazy query
            var newItems = patchItems.Where(p => !loaded.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            // Counted before anything is appended, and null entries skipped above are still
            // included in this count.
            var oldConfItems = conf.allConfBase.Count;
            var newConfItems = newItems.Count;

            MelonLogger.Msg($"Loadded conf items in {conf.confName} total: {oldConfItems + newConfItems}, old: {oldConfItems}, new: {newConfItems}");
            if (newConfItems == 0)
                return;

            // All items are constructed before any is appended. Entries that fail construction are
            // dropped, so fewer than newConfItems may be added even though the log line above
            // already reported that count.
            var items = ConstructAllCustomItems(conf, itemType, newItems);
            MelonDebug.Msg("Rebuild initialized confs");
            foreach (var item in items)
                conf.allConfBase.Add(item);
            MelonDebug.Msg("Rebuild end");
        }

        static IEnumerable<ConfBaseItem> ConstructAllCustomItems(
            ConfBase conf, Type itemType,
            Dictionary<int, JObject> customItems
        )
        {
            var constructed = new List<ConfBaseItem>();
            foreach (var pair in customItems)
            {
                var customSrc = pair.Value;
                var ctor = GetItemCorrectConstructor(itemType);
                var ctorParams = ctor.GetParameters();
                var id = pair.Key;
                List<object> ctorArgs = new()
                {
                    // NOTE: The first element MUST be id!
                    id,
                };
                // NOTE: `-1` as `id` should be skipped.
                if (customSrc.Count != ctorParams.Length - 1)
                {
                    MelonLogger.Warning($"Mismatched field count at item(id: {id}) at {conf.confName}");
                    continue;
                }

                // Arguments follow constructor parameter order and are matched by JSON key name.
                // For example, a constructor (int id, int hp, string name) needs exactly the keys
                // "hp" and "name", which gives the arguments [id, hp, name]. A missing or
                // unconvertible key only logs a warning, so Invoke then receives too few arguments
                // and ends in the catch below.
                foreach (var prop in ctorParams.Skip(1))
                {
                    if (customSrc.TryGetValue(prop.Name, out var rhs))
                    {
                        try
                        {
                            ctorArgs.Add(rhs.ToObject(prop.ParameterType));
                        }
                        catch (Exception e)
                        {
                            MelonLogger.Warning($"Mismatched field type at field({prop.Name}) at item(id: {id}) at {conf.confName}\ncause by {e}");
                        }
                    }
                    else
                        MelonLogger.Warning($"Required field({prop.Name}) not found at item(id: {id}) at {conf.confName}");
                }
                try
                {
                    var item = ctor.Invoke(ctorArgs.ToArray()) as ConfBaseItem;
                    constructed.Add(item);
                }
                catch (Exception e)
                {
                    MelonLogger.Warning($"Exception while constructing at item(id: {id}) at {conf.confName}\ncause by {e}");
                }
            }
            return constructed;
        }

        /// <summary>
        /// Selects a constructor by its shape. The type must have exactly three public
        /// constructors, exactly two of which carry attributes. Of those two, the one with fewer
        /// parameters must take none, and the other must take an int first plus at least one more
        /// parameter. Any other shape throws NotSupportedException, which Proxy catches for the
        /// whole table.
        /// </summary>
        static ConstructorInfo GetItemCorrectConstructor(Type itemType)
        {
            var ctors = itemType.GetConstructors();
            if (ctors.Length != 3) 
            {
                throw new NotSupportedException($"The assertion@0 about item constructor seems to be wrong({ctors.Length})");
            }
            var withAttr = ctors.Where(c => c.GetCustomAttributesData().Count > 0).ToArray();
            if (withAttr.Length != 2)
            {
                throw new NotSupportedException($"The assertion@1 about item constructor seems to be wrong({withAttr.Length})");
            }
            var sorted = withAttr.OrderBy(c => c.GetParameters().Length).ToArray();
            var inner = sorted[0];
            if (inner.GetParameters().Length != 0)
            {
                throw new NotSupportedException($"The assertion@3 about item constructor seems to be wrong({inner})");
            }
            var theCtor = sorted[1];
            var ctorParams = theCtor.GetParameters();
            if (ctorParams.Length <= 1 || ctorParams[0].ParameterType != typeof(int)) 
            {
                throw new NotSupportedException($"The assertion@2 about item constructor seems to be wrong");
            }
            return theCtor;
        }

        /// <summary>
        /// Each JSON key names a declared property, and unknown keys are warned about and skipped.
        /// A value that converts to null throws instead, which stops the remaining keys and every
        /// later item of the table via Proxy's catch.
        /// </summary>
        static void ModifyItemFieldByPatchItem(
            ConfBaseItem item,
            PropertyInfo[] itemFields,
            JObject patchItem,
            ConfBase conf,
            int id
        )
        {
            foreach (var kv in patchItem)
            {
                var fieldName = kv.Key;
                var rhs = kv.Value ?? throw new Exception($"{fieldName}'s Value can't be null");
                MelonDebug.Msg($"`{conf.confName}[{id}]`.{fieldName} = {rhs}");
                var field = itemFields.FirstOrDefault(f => f.Name == fieldName);
                if (field == null)
                {
                    MelonLogger.Warning(conf.confName + " has an invalid field `" + fieldName + "`");
                    continue;
                }
                var value = rhs.ToObject(field.PropertyType)
                    ?? throw new Exception("");
                field.SetValue(item, value);
            }
        }

        /// <summary>
        /// Writes a JSON array with one object per non-null item, giving id first and then each
        /// declared property. The file is confName.json under Config.DumpedConfPath and is
        /// overwritten on every call.
        /// </summary>
        static void DumpConf(ConfBase conf, Type itemType, PropertyInfo[] fields)
        {
            using JsonWriter writer = new JsonTextWriter(new StreamWriter(Path.Combine(Config.DumpedConfPath, conf.confName + ".json")))
            {
                Formatting = Formatting.Indented,
                Indentation = 2,
            };
            writer.WriteStartArray();
            foreach (var confItem in conf.allConfBase)
            {
                if (confItem == null) continue;
                var item = Il2CppHelper.Il2CppObjectPtrToIl2CppObjectByType(confItem.Pointer, itemType);

                writer.WriteStartObject();
                writer.WritePropertyName("id");
                writer.WriteValue(confItem.id);
                foreach (var field in fields)
                {
                    writer.WritePropertyName(field.Name);
                    writer.WriteValue(field.GetValue(item));
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

    }
}
