/*
 * A list box of every person, each shown as a check box tied to whether it is in the CheckedPeople
 * collection. Setting that collection reloads the persons from the database and refills the
 * collection with the matching new entities.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CSBeHereEFModel;
using Csbehere.Utils;

namespace Csbehere.CommonControls
{
    /// <summary>
    /// Every person with a check box; the checked ones are CheckedPeople. An empty collection
    /// starts with everybody checked.
    /// </summary>
    public class PersonCheckList : ListBox
    {
        /// <summary>
        /// The callback runs only when a different collection instance is assigned, so adding or
        /// removing items in the same collection does not rebuild the list.
        /// </summary>
        public static readonly DependencyProperty CheckedPeopleProperty = DependencyProperty.Register(nameof(CheckedPeople), typeof(SuppressableObservableCollection<person>), typeof(PersonCheckList),
            new PropertyMetadata(null, (d, e) => ((PersonCheckList)d).Fill()));

        public PersonCheckList()
        {
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ItemAndChecked<person>.Checked)));
            check.SetBinding(CheckBox.ContentProperty, new Binding("Item.lastnamefirstname"));
            ItemTemplate = new DataTemplate { VisualTree = check };
        }

        public SuppressableObservableCollection<person> CheckedPeople
        {
            get => (SuppressableObservableCollection<person>)GetValue(CheckedPeopleProperty);
            set => SetValue(CheckedPeopleProperty, value);
        }

        private void Fill()
        {
            var chosen = CheckedPeople;
            if (chosen == null)
                return;
            List<person> persons;
            using (var ctx = new CsbehereDbContext())
                persons = ctx.persons.OrderBy(p => p.lastname).ThenBy(p => p.firstname).ToList();
            // The chosen ones come from another context, so they are matched by id.
            var ids = chosen.Select(p => p.personid).ToList();
            using (chosen.SuppressNotifications())
            {
                // Clearing and refilling under suppressed notifications swaps the caller's objects
                // for this context's entities. For example, ids [3, 7] keep only persons 3 and 7
                // that still exist, and ids [] add every person.
                chosen.Clear();
                foreach (var p in persons.Where(p => ids.Count == 0 || ids.Contains(p.personid)))
                    chosen.Add(p);
            }
            // Every row gets the same chosen collection as its InnerSet, so the rows and
            // CheckedPeople refer to one shared set.
            ItemsSource = persons.Select(p => new ItemAndChecked<person> { Item = p, InnerSet = chosen }).ToList();
        }
    }
}
