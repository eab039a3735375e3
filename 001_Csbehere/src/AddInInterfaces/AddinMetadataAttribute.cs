/*
 * Marks an assembly, at most once, with the add-in name that the loader compares against the
 * requested file name.
 */
using System;

namespace Csbehere.AddInInterfaces
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class AddinMetadataAttribute : Attribute
    {
        public string AddinName { get; private set; }

        public AddinMetadataAttribute(string name)
        {
            AddinName = name;
        }
    }
}
