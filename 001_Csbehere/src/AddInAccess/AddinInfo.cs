/*
 * Describes one add-in by name and load outcome; an add-in counts as loaded exactly when no
 * loading error text was recorded.
 */
namespace Csbehere.AddInAccess
{
    public class AddinInfo
    {
        public string Name { get; }

        public string LoadingError { get; }

        public bool Loaded { get { return LoadingError == null; } }

        public AddinInfo(string aName)
        {
            Name = aName;
            LoadingError = null;
        }

        public AddinInfo(string aName, string aLoadingError)
        {
            Name = aName;
            LoadingError = aLoadingError;
        }
    }
}
