using System;
using System.Collections.Generic;
using Csbehere.AddInInterfaces;

[assembly: AddinMetadata("ImportExportLibStravne")]

namespace ImportExportLib.Stravne
{
    /// <summary>
    /// The add-in's module: the import from the meal system.
    /// </summary>
    public class StravneModules : IModuleOwner
    {
        public IEnumerable<Type> Modules => new[] { typeof(StravneImportV) };
    }
}
