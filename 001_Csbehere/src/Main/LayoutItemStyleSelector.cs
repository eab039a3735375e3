/*
 * Picks a style per docked item by its container: a LayoutDocumentItem gets DocumentItemStyle and
 * every other container gets DefaultStyle, whatever the item is.
 */
using Lantavex.UI.Desktop;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Controls;

namespace Csbehere.Main
{
    public class LayoutItemStyleSelector : StyleSelector
    {
        public Style DocumentItemStyle { get; set; }

        public Style DefaultStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (container is LayoutDocumentItem)
                return DocumentItemStyle;
            return DefaultStyle;
        }
    }
}
