// Plain stand-in for the game's start-up loading: reads the Defs XML of each content folder by
// reflection, the English Keyed strings, checks each graphic's texture, binds the [DefOf] classes and
// runs the [StaticConstructorOnStartup] classes. Every problem found is kept in Problems and logged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public static class PlayDataLoader
    {
        public static readonly List<string> Problems = new List<string>();
        private static readonly List<Action> crossRefs = new List<Action>();
        private static readonly List<ThingFilter> filters = new List<ThingFilter>();
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Every type of the loaded assemblies, listed once the mods' assemblies are in.</summary>
        private static List<Type> types;

        /// <summary>Loads each content folder (the game's Core first, then the mods) as the game does at start-up.</summary>
        public static void LoadAllPlayData(params string[] contentFolders)
        {
            ContentFinderRoots.Folders.Clear();
            foreach (string folder in contentFolders)
            {
                string assemblies = Path.Combine(folder, "Assemblies");
                if (Directory.Exists(assemblies))
                    foreach (string dll in Directory.GetFiles(assemblies, "*.dll"))
                        Assembly.Load(AssemblyName.GetAssemblyName(dll));
            }
            types = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .ToList();
            // Defs go into the database folder by folder in file-name order, with no XML patches
            // applied, unlike RimWorld, which applies the mods' patch operations before the defs
            // are read.
            foreach (string folder in contentFolders)
            {
                ContentFinderRoots.Folders.Add(Path.Combine(folder, "Textures"));
                string defs = Path.Combine(folder, "Defs");
                if (Directory.Exists(defs))
                    foreach (string file in Directory.GetFiles(defs, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                        foreach (XElement el in XDocument.Load(file).Root.Elements())
                            LoadDef(el);
                // Only the English Keyed folder is read in this stub, unlike RimWorld, which loads
                // the Keyed strings of the active language.
                string keyed = Path.Combine(folder, "Languages", "English", "Keyed");
                if (Directory.Exists(keyed))
                    foreach (string file in Directory.GetFiles(keyed, "*.xml"))
                        foreach (XElement el in XDocument.Load(file).Root.Elements())
                            LanguageDatabase.Keyed[el.Name.LocalName] = el.Value;
            }
            foreach (Action resolve in crossRefs) resolve();
            crossRefs.Clear();
            foreach (ThingCategoryDef cat in DefDatabase<ThingCategoryDef>.AllDefs)
                cat.parent?.childCategories.Add(cat);
            foreach (ThingDef def in DefDatabase<ThingDef>.AllDefs)
            {
                foreach (ThingCategoryDef cat in def.thingCategories ?? new List<ThingCategoryDef>()) cat.childThingDefs.Add(def);
                if (def.graphicData?.texPath != null && ContentFinder<Texture2D>.Get(def.graphicData.texPath, false) == null)
                    Problem($"{def.defName}: no texture at {def.graphicData.texPath}");
            }
            foreach (ThingFilter filter in filters) filter.ResolveReferences();
            filters.Clear();

            foreach (Type type in types.Where(t => t.IsDefined(typeof(DefOf), false)))
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    object def = NamedDef(field.FieldType, field.Name);
                    if (def == null) Problem($"{type.Name}.{field.Name}: no {field.FieldType.Name} of that name");
                    field.SetValue(null, def);
                }
            foreach (Type type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }

        private static void Problem(string text) { Problems.Add(text); Log.Error(text); }

        private static object NamedDef(Type defType, string name)
            => typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { name });

        private static void LoadDef(XElement el)
        {
            Type type = FindType(el.Name.LocalName);
            if (type == null || !typeof(Def).IsAssignableFrom(type)) { Problem("Unknown def type " + el.Name.LocalName); return; }
            object def = Read(el, type);
            typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new[] { def });
        }

        private static Type FindType(string name)
            => types.FirstOrDefault(t => t.FullName == name) ?? types.FirstOrDefault(t => t.Name == name && !t.IsNested);

        /// <summary>
        /// Of the element's attributes only Class is read here; ParentName and Abstract are
        /// ignored, unlike RimWorld, which fills a def from its parent and keeps abstract defs out
        /// of the database.
        /// </summary>
        private static object Read(XElement el, Type type)
        {
            if (el.Attribute("Class") != null) type = FindType(el.Attribute("Class").Value) ?? type;
            object obj = Activator.CreateInstance(type);
            if (obj is ThingFilter filter) filters.Add(filter);
            foreach (XElement child in el.Elements())
            {
                string name = child.Name.LocalName;
                FieldInfo field = type.GetField(name, AnyInstance) ?? type.GetField(name + "Int", AnyInstance);
                if (field == null) { Problem($"{type.Name} has no field {name}"); continue; }
                SetField(obj, field, child);
            }
            return obj;
        }

        private static void SetField(object obj, FieldInfo field, XElement el)
        {
            Type ft = field.FieldType;
            if (typeof(Def).IsAssignableFrom(ft))
            {
                string name = el.Value.Trim();
                crossRefs.Add(() =>
                {
                    object def = NamedDef(ft, name);
                    if (def == null) Problem($"No {ft.Name} named {name}");
                    field.SetValue(obj, def);
                });
            }
            else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type item = ft.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(ft);
                field.SetValue(obj, list);
                foreach (XElement li in el.Elements())
                {
                    if (item == typeof(StatModifier))
                    {
                        var mod = new StatModifier { value = float.Parse(li.Value, CultureInfo.InvariantCulture) };
                        string stat = li.Name.LocalName;
                        crossRefs.Add(() => { mod.stat = (StatDef)NamedDef(typeof(StatDef), stat); if (mod.stat == null) Problem("No StatDef named " + stat); });
                        list.Add(mod);
                    }
                    else if (typeof(Def).IsAssignableFrom(item))
                    {
                        string name = li.Value.Trim();
                        int index = list.Count;
                        list.Add(null);
                        crossRefs.Add(() => { list[index] = NamedDef(item, name); if (list[index] == null) Problem($"No {item.Name} named {name}"); });
                    }
                    else list.Add(Value(li, item));
                }
            }
            else field.SetValue(obj, Value(el, ft));
        }

        private static object Value(XElement el, Type type)
        {
            string text = el.Value.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(Type)) return FindType(text) ?? throw new InvalidDataException("No type " + text);
            if (type.IsEnum) return Enum.Parse(type, text.Replace("|", ","));
            if (type == typeof(IntVec2) || type == typeof(Vector2))
            {
                float[] n = text.Trim('(', ')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return type == typeof(Vector2) ? (object)new Vector2(n[0], n[1]) : new IntVec2((int)n[0], (int)n[1]);
            }
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return Read(el, type);
        }
    }

    public static class ContentFinderRoots
    {
        public static readonly List<string> Folders = new List<string> { "Textures" };
    }
}
