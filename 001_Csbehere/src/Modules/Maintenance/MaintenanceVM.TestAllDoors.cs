/*
 * Defines a lazily created command that opens or reuses the door-testing document for every
 * controller that can currently communicate.
 */
using Csbehere.Modules.DoorTesting;
using System.Linq;
using System.ServiceModel;
using System.Windows;
using System.Windows.Input;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using CSBeHereSrvAccess;

namespace Csbehere.Modules.Maintenance
{
    partial class MaintenanceVM
    {
        private RelayCommand testAllDoors;
        /// <summary>
        /// Enabled only while no controller is busy and at least one can communicate.
        /// </summary>
        public ICommand TestAllDoors => testAllDoors ?? (testAllDoors = new RelayCommand(() =>
        {
            DocumentManager.FindOrCreateDocument_EDC<DoorTestingV, DoorTestingVM>(()
                => new DoorTestingVM(ActiveControllers.Where(ac => ac.CanCommunicate)
                    .Select(ac => ac.Controller)));
        }, () => ActiveControllers != null
              && !ActiveControllers.Any(ac => ac.IsCommunicating)
              && ActiveControllers.Any(ac => ac.CanCommunicate)
              ));
    }
}
