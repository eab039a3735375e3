/*
 * Lets the user choose a source controller to copy into a given target controller. Execute binds a
 * CloneControllerVM and shows the dialog modally. Only when the dialog returns true does it call
 * ProcessClone, which reloads both controllers in a new database context, applies CloneFrom and
 * saves.
 */
using CSBeHereEFModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;

namespace Csbehere.Dialogs
{
    /// <summary>
    /// Interaction logic for CloneControllerV.xaml
    /// </summary>
    public partial class CloneControllerV : Window
    {
        public CloneControllerV()
        {
            InitializeComponent();
        }

        public bool Execute(int targetcontrollerid)
        {
            var vm = new CloneControllerVM(targetcontrollerid);
            DataContext = vm;

            if (ShowDialog() == true)
            {
                vm.ProcessClone();
                return true;
            }

            return false;
        }

    }

    class CloneControllerVM : Lantavex.Base.VMBase
    {
        private controller targetController;
        public controller TargetController
        {
            get { return targetController; }
            // InputOK and InputErrorMessage are computed from both controllers, so both are raised
            // on every change of either.
            set { SetProperty(ref targetController, value); RaisePropertyChanged(nameof(InputOK)); RaisePropertyChanged(nameof(InputErrorMessage)); }
        }

        private controller sourceController;
        public controller SourceController
        {
            get { return sourceController; }
            set { SetProperty(ref sourceController, value); RaisePropertyChanged(nameof(InputOK)); RaisePropertyChanged(nameof(InputErrorMessage)); }
        }

        public List<controller> Controllers { get; }

        /// <summary>
        /// The target and the list come from one context, which returns the same tracked instance
        /// for the same row. Picking the target from Controllers therefore makes the reference
        /// comparisons see them as equal.
        /// </summary>
        public CloneControllerVM(int targetcontrollerid)
        {
            using (var ctx = new CsbehereDbContext())
            {
                TargetController = ctx.controllers.Single(c => c.controllerid == targetcontrollerid);

                Controllers = ctx.controllers.OrderBy(c => c.name).ToList();
            }
        }

        public bool InputOK { get { return TargetController != null && SourceController != null && SourceController != TargetController; } }

        /// <summary>
        /// Checks run in order, so with neither target nor source only the missing target is
        /// reported; null means the input is valid.
        /// </summary>
        public string InputErrorMessage
        {
            get
            {
                if (TargetController == null)
                    return "Není vybrán cíl";
                if (SourceController == null)
                    return "Není vybrán zdroj";
                if (SourceController == TargetController)
                    return "Cíl je shodný se zdrojem";
                return null;
            }
        }

        internal void ProcessClone()
        {
            using (var ctx = new CsbehereDbContext())
            {
                // The view model's controllers belong to a disposed context, so both are found
                // again by id to let this context track and save the changes.
                var targetController = ctx.controllers.Single(c => c.controllerid == TargetController.controllerid);
                var sourceController = ctx.controllers.Single(c => c.controllerid == SourceController.controllerid);
                targetController.CloneFrom(sourceController);

                ctx.SaveChanges();
            }
        }
    }
}
