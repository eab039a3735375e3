/*
 * A modal dialog for choosing one or more persons. Execute loads the persons, narrows them by duty
 * and by the logged person's change rights, and preselects the given ids. It returns the chosen
 * ids, or false when cancelled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CSBeHereEFModel;

namespace Csbehere.Dialogs
{
    /// <summary>
    /// Chooses persons by name.
    /// </summary>
    public partial class SelectPersons : Window
    {
        public SelectPersons()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Offers the persons with a duty (withoutduty: all), onlychangeable: only those whose
        /// presences the logged person may change; preselected are selected. False when cancelled.
        /// </summary>
        public bool Execute(IEnumerable<int> preselected, bool multiselect, bool withoutduty, bool onlychangeable, string caption, out int[] personIds)
        {
            using (var ctx = new CsbehereDbContext())
            {
                var persons = ctx.persons.Where(p => withoutduty || p.personduties.Any()).OrderBy(p => p.lastname).ThenBy(p => p.firstname).ToList();
                // With nobody logged in, the change-rights filter is skipped, so every person that
                // passes the duty filter stays on offer.
                if (onlychangeable && App.LoggedPersonId != null)
                {
                    var changeable = ctx.GetPersonsWithChangablePassPresence(App.LoggedPersonId.Value).Select(r => r.relatedpersonid).ToList();
                    persons = persons.Where(p => changeable.Contains(p.personid)).ToList();
                }
                list.ItemsSource = persons;
                list.SelectionMode = multiselect ? SelectionMode.Extended : SelectionMode.Single;
                // A null preselected selects nothing, and ids that are not among the offered
                // persons are ignored.
                foreach (var p in persons.Where(p => preselected?.Contains(p.personid) == true))
                    list.SelectedItems.Add(p);
            }
            if (caption != null)
                Title = caption;
            Owner = Application.Current.MainWindow;
            var ok = ShowDialog() == true;
            personIds = ok ? list.SelectedItems.Cast<person>().Select(p => p.personid).ToArray() : null;
            return ok;
        }

        /// <summary>
        /// OK with nothing selected sets DialogResult to false, which closes the dialog as a
        /// cancel, so Execute returns false and personIds is null.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = list.SelectedItems.Count > 0;
    }
}
