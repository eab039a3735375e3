/*
 * Base editor view model that keeps the tab title in step with the edited entity: any property
 * change of the current item raises TabTitle.
 */
using Lantavex.Entity;
using Csbehere.Main;
using System.ComponentModel;

namespace Csbehere.Modules
{
    /// <summary>
    ///  Predek pro Vm pro ItemEdit
    /// </summary>
    public abstract class ItemVMBase<T>: ItemVMPreBase<T>
        where T : class, IKeyEquatable<T>, INotifyPropertyChanged, new()
    {
        override protected void DoSetCurrentItem(T value)
        {
            // Unhooks the previous item first, so edits to an item no longer shown cannot refresh
            // the title.
            if (currentItem != null)
                currentItem.PropertyChanged -= CurrentItemPropertyChanged;

            currentItem = value;

            if (currentItem != null)
                currentItem.PropertyChanged += CurrentItemPropertyChanged;

        }

        protected virtual void CurrentItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged("TabTitle");
        }

    }
}
