/*
 * Loads the add-ins that the server lists from DLLs in the Addins folder under the application
 * base directory. LoadAddins fetches the name list and calls LoadAddin for each name. LoadAddin
 * checks the file and its assembly metadata, runs startup class constructors, registers modules
 * and merges resource dictionaries. Every attempt, good or failed, becomes an AddinInfo in a
 * shared static list that other code reads through Addins. The returned strings are the error
 * texts of that run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Csbehere.AddInInterfaces;
using Csbehere.Modules;

namespace Csbehere.AddInAccess
{
    static class AddinStore
    {
        /// <summary>
        /// Set only after a complete pass over the server list; the early returns in LoadAddins
        /// leave it false.
        /// </summary>
        public static bool IsLoaded { get; private set; } = false;

        private static readonly List<AddinInfo> loadedAddins = new List<AddinInfo>();
        /// <summary>
        /// Exposes the same list instance, so readers see entries added by later loads.
        /// </summary>
        public static IEnumerable<AddinInfo> Addins { get; } = loadedAddins;

        // return null if ok
        private static string LoadAddin(string addinName)
        {
            // Returns null on success or an error text. Any exception becomes that text, including
            // one from a module without exactly one ModuleInfoAttribute, and registrations made
            // before the throw stay in place.
            try
            {
                var filename = addinName + ".dll";
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins", filename);
                if (!File.Exists(path))
                    return "Soubor " + filename + " nenalezen.";

                var addinassembly = Assembly.LoadFile(path);

                var amd = addinassembly.GetCustomAttribute<AddinMetadataAttribute>(); // assembly metadata
                // The name inside the assembly must equal the requested file name exactly, case
                // included.
                if (amd == null || amd.AddinName != addinName)
                    return "Metadata " + filename + " nedopovídají addinu CsBeHere.";

                bool oneok = false; // some addin interface implementation found

                // addin startup code => run class constructor
                foreach (var t in addinassembly.GetTypes().Where(t => t.GetCustomAttribute<AddinStartupCodeAttribute>(true) != null))
                {
                    RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    oneok = true;
                }

                // load modules
                var moduleowners = addinassembly.GetExportedTypes().
                            Where(t => typeof(IModuleOwner).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).
                            Select(mo => (IModuleOwner)Activator.CreateInstance(mo));

                foreach (var mos in moduleowners)
                    foreach (var mo in mos.Modules)
                    {
                        var av = mo.GetCustomAttributes<Lantavex.UI.Desktop.ModuleInfoAttribute>().Single(); // each module marked has attribute

                        Modules.Modules.AddModule(mo, av);

                        oneok = true;
                    }

                // load dictionary resources
                var pluginresources = addinassembly.GetExportedTypes().
                        Where(t => typeof(IPluginResource).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null).
                        Select(pr => (IPluginResource)Activator.CreateInstance(pr));

                foreach (var pr in pluginresources)
                {
                    System.Windows.Application.Current.Resources.MergedDictionaries.Add(pr.Resources);

                    oneok = true;
                }

                // An assembly that offers no startup class, module or resource dictionary counts
                // as failed.
                if (!oneok)
                    return filename + " neposkytl žádné z rozhraní addinů CsBeHere.";

                return null;
            }
            catch (Exception e)
            {
                return "Neočekávaná chyba při načítání addinu " + addinName + ":\n" + e.Message;
            }
        }

        public static IEnumerable<string> LoadAddins()
        {
            if (IsLoaded)
                throw new InvalidOperationException("addins already loaded!");

            IEnumerable<string> addins;
            try
            {
                addins = CSBeHereSrvAccess.CSBehereSrvConnection.Instance.GetAddins();
            }
            catch (Exception e)
            {
                // The loaded list is not touched here and IsLoaded stays false, so the call can be
                // repeated.
                return new[] { "Nelze načíst seznam addinů ze serveru: " + e.Message };
            }
            // A second call starts the list afresh.
            loadedAddins.Clear();

            if (!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addins")))
            {
                // Without the folder no file can exist, so every listed add-in gets this same
                // message, and IsLoaded stays false.
                var e = "Složka \"Addins\" nenalezena.";
                foreach(var av in addins)
                    loadedAddins.Add(new AddinInfo(av, e));

                return new[] { e };
            }

            var errors = new List<string>();

            // Each name yields exactly one entry, in server order. For example, names A and B
            // where B's file is missing give two entries and one error text.
            foreach (var a in addins)
            {
                var error = LoadAddin(a);
                if(error==null)
                    loadedAddins.Add(new AddinInfo(a));
                else
                {
                    loadedAddins.Add(new AddinInfo(a, error));
                    errors.Add(error);
                }
            }

            IsLoaded = true;

            return errors;
        }
    }
}
