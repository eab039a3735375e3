/*
 * Marks classes whose static constructor the add-in loader runs at load time.
 */
using System;

namespace Csbehere.AddInInterfaces
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class AddinStartupCodeAttribute : Attribute
    {
    }
}
