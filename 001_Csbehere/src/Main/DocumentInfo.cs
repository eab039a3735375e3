/*
 * Wraps an AvalonDock LayoutDocument so callers can reach both the layout element and its content
 * as a FrameworkElement.
 */
using Lantavex.UI.Desktop;
using System.Windows;
using System.Xml.Serialization;
using Xceed.Wpf.AvalonDock.Layout;

namespace Csbehere.Main
{
    public class DocumentInfo : IDocumentInfo
    {
        LayoutDocument d;
        public DocumentInfo(LayoutDocument ad)
        {
            d = ad;
        }

        public FrameworkElement Document
        {
            get
            {
                // The cast throws if the content is not a FrameworkElement.
                return (FrameworkElement)d.Content;
            }
        }

        public LayoutDocument LayoutDocument
        {
            get
            {
                return d;
            }
        }

    }
}
