using System;
using System.Collections.Generic;
using System.Windows;

namespace Csbehere.AddInInterfaces
{
    /// <summary>
    /// An add-in's module views, each with its ModuleInfoAttribute.
    /// </summary>
    public interface IModuleOwner
    {
        IEnumerable<Type> Modules { get; }
    }

    /// <summary>
    /// Resources an add-in adds to the application's.
    /// </summary>
    public interface IPluginResource
    {
        ResourceDictionary Resources { get; }
    }
}
