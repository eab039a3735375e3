/*
 * Registers, by module name, every type in the executing assembly that carries a
 * ModuleInfoAttribute; the static constructor fills the registry once through AddModule. The other
 * methods read a type's attribute, either to ask ModuleAccess about access or to map numeric
 * access levels to names. Level 0 is always the label ZadnyPristup, and the attribute's own names
 * follow from 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules
{
    public static class Modules
    {
        /// <summary>
        /// A plain Dictionary, so a second module with an already registered name makes Add throw
        /// ArgumentException during the static scan.
        /// </summary>
        static public Dictionary<string, View> Items { get; } = new Dictionary<string, View>();

        public static void AddModule(Type m, ModuleInfoAttribute attr)
        {
            Items.Add(attr.ModuleName, new View(m, attr));
        }

        static Modules()
        {
            foreach (var m in Assembly.GetExecutingAssembly().GetTypes())
            {
                // SingleOrDefault yields null for types without the attribute and throws if one
                // type carries it more than once.
                var attr = m.GetCustomAttributes<ModuleInfoAttribute>().SingleOrDefault();
                if (attr != null)
                {
                    AddModule(m, attr);
                }
            }

        }

        public static bool ModuleAccessible(Type t)
        {
            var attr = t.GetCustomAttributes<ModuleInfoAttribute>().SingleOrDefault();
            // Types without the attribute count as accessible.
            return (attr == null || ModuleAccess.HasAccess(attr.ModuleName));
        }

        public static IEnumerable<short> AccessLevelsFor(Type t)
        {
            return ModuleAccess.AccessList(t.GetCustomAttributes<ModuleInfoAttribute>().Single().ModuleName);
        }

        public static Dictionary<short, string> AccessLevelNamesForView(Type t)
        {
            var namearray = t.GetCustomAttributes<ModuleInfoAttribute>().Single().AccessLevelNames;

            var list = new Dictionary<short, string>();
            list.Add(0, Properties.Labels.ZadnyPristup);
            // i indexes the array and j runs one ahead as the key, so names ["A","B"] give {0:
            // ZadnyPristup, 1: "A", 2: "B"}.
            for (short i = 0, j = 1; i < namearray.Length; ++i, ++j)
            {
                list.Add(j, namearray[i]);
            }
            return list;
        }

        public static void EnsureNoSpecialAccessControl(Type t)
        {
            var attr = t.GetCustomAttributes<ModuleInfoAttribute>().SingleOrDefault();
            if (attr != null && attr.AccessLevelNames.Count() != 1)
            {
                throw new InvalidOperationException("AccessLevelNames.Count() != 1");
            }
        }

        public static string AccessLevelName(string modulename, short accesslevel)
        {
            View view;
            if (Items.TryGetValue(modulename, out view))
                return AccessLevelNamesForView(view.view)[accesslevel];
            return null;
        }
    }
}
