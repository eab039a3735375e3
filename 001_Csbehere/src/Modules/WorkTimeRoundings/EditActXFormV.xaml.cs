using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CSBeHereEFModel;
using System.ComponentModel;

namespace Csbehere.Modules.WorkTimeRoundings
{
	/// <summary>
	/// Interaction logic for EditActXFormV.xaml
	/// </summary>
	public partial class EditActXFormV : Window
	{
		public EditActXFormV()
		{
			InitializeComponent();
		}

	}

	/// <summary>
	/// ActivityXForm must be assigned before SelectionOK is read or bound.
	/// </summary>
	class EditActXFormVM : INotifyPropertyChanged
	{
		activityxform _ax;

		public activityxform ActivityXForm
		{
			get
			{
				return _ax;
			}
			set
			{
				_ax = value;
				// Any change on the rule raises SelectionOK, so bindings on it are re-evaluated.
				ActivityXForm.PropertyChanged += (s, e) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectionOK")); };
			}
		}
		public EditActXFormVM(IEnumerable<activity> aallactivities, IEnumerable<weekschedule> aallweekschedules)
		{
			AllActivities = aallactivities.ToList();
			AllWeekSchedules = aallweekschedules.ToList();
		}

		public List<activity> AllActivities { get; }
		public List<weekschedule> AllWeekSchedules { get; }

		/// <summary>
		/// A rule needs both activities and a condition other than NONE. A week schedule is
		/// required only for the WorkSchedule condition.
		/// </summary>
		public bool SelectionOK => ActivityXForm.fromactivity != null && ActivityXForm.condition != ActivityXFormCondition.NONE && ActivityXForm.toactivity != null && (ActivityXForm.condition != ActivityXFormCondition.WorkSchedule || ActivityXForm.weekschedule != null);

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
