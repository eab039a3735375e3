/*
 * A combo box of every person, ordered by last name and then first name, showing lastnamefirstname
 * and giving personid as SelectedValue.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CSBeHereEFModel;

namespace Csbehere.CommonControls
{
    /// <summary>
    /// Chooses a person; SelectedValue is the person's id.
    /// </summary>
    public class PersonComboBox : ComboBox
    {
        public PersonComboBox()
        {
            DisplayMemberPath = nameof(person.lastnamefirstname);
            SelectedValuePath = nameof(person.personid);
            // In the designer the database is not queried, so the box stays empty.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            using (var ctx = new CsbehereDbContext())
                ItemsSource = ctx.persons.OrderBy(p => p.lastname).ThenBy(p => p.firstname).ToList();
        }
    }
}
