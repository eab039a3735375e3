/*
 * A value that pairs a module's view type with its ModuleInfoAttribute. Caption is computed from
 * the type on every read, and the other members forward to the attribute.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Lantavex.UI.Desktop;

namespace Csbehere.Modules
{
    public struct View
    {
        public Type view { get; }
        public ModuleInfoAttribute ModuleInfo { get; }

        public string Caption => ModuleCaptionHelper.GetModuleCaption(view);

        public Dictionary<string, string> ModuleSubItems => ModuleInfo.ModuleSubItems;
        public FrameworkElement SmallIcon => ModuleInfo.SmallIcon;
        /// <summary>
        /// Handlers attach directly to the attribute's event, so every View copy sharing that
        /// attribute also shares the subscriptions.
        /// </summary>
        public event EventHandler<EventArgs> SmallIconChanged
        {
            add { ModuleInfo.SmallIconChanged += value; }
            remove { ModuleInfo.SmallIconChanged -= value; }
        }

        public View(Type aview, ModuleInfoAttribute attr)
        {
            view = aview;
            ModuleInfo = attr;
        }
    }
}
