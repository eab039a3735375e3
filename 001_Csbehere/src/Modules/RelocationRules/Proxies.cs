using CSBeHereEFModel;

namespace Csbehere.Modules.RelocationRules
{
    /// <summary>
    /// An activity to choose, or none.
    /// </summary>
    public class ProxyForActivity
    {
        public ProxyForActivity(activity item = null)
        {
            Item = item;
        }

        public activity Item { get; }
        public string Name => Item?.name ?? "(žádná)";
    }

    /// <summary>
    /// An area to choose, or none.
    /// </summary>
    public class ProxyForArea
    {
        public ProxyForArea(area item = null)
        {
            Item = item;
        }

        public area Item { get; }
        public string Name => Item?.name ?? "(žádná)";
    }
}
