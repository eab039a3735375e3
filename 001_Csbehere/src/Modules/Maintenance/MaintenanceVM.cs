/*
 * View model for the controller maintenance tab. It asks the server for the currently connected
 * controllers and pairs each one with its database row. It offers per-controller and bulk upload
 * and download commands, plus licence refresh and disconnect actions. Refresh runs from the
 * constructor and from the F5 button, and it replaces ActiveControllers together with a
 * per-controller count of wakeups in the last day. The bulk commands start one task per eligible
 * ControllerAndInfo at once, wait for all of them, and report how many succeeded, were unchanged,
 * were skipped or failed. The commands' CanExecute checks read the busy flags that those wrappers
 * keep.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using CSBeHereEFModel;
using CSBeHereSrvAccess;

namespace Csbehere.Modules.Maintenance
{
    partial class MaintenanceVM : VMBase, IHasContextButtons
    {
        public string TabTitle => "Údržba řídicích jednotek";

        private bool _isRefreshing;

        private ButtonData[] _contextButtons = null;

        /// <summary>
        /// Built once on first access. The F5 refresh button is disabled while _isRefreshing is
        /// set, so refreshes cannot overlap.
        /// </summary>
        public IEnumerable<ButtonData> ContextButtons => _contextButtons ?? (_contextButtons = new ButtonData[]
                                                                               {
                                                                                   new ButtonData
                                                                                   {
                                                                                       Command = new RelayCommand(Refresh,
                                                                                           () => !_isRefreshing),
                                                                                       Label = "Aktualizovat",
                                                                                       Drawing = (Drawing) Application
                                                                                           .Current.FindResource(
                                                                                               "DG_Refresh"),
                                                                                       Key = Key.F5,
                                                                                   }
                                                                               });

        private RelayCommand _disconnectAllCommand;
        public RelayCommand DisconnectAllCommand => _disconnectAllCommand ?? (_disconnectAllCommand =
                                                  new RelayCommand(CSBehereSrvConnection.Instance.KickAll));

        private RelayCommand<ControllerAndInfo> _uploadDataCommand;
        /// <summary>
        /// Passes onlyIfDifferent: false, so the upload is requested even when the device data may
        /// already match. A message appears only on success; changed picks between "synchronised"
        /// and "already up to date". CanExecute requires a database row, an IP address, an SD state
        /// other than NoUSD, and no running call.
        /// </summary>
        public RelayCommand<ControllerAndInfo> UploadDataCommand =>
            _uploadDataCommand
            ?? (_uploadDataCommand = new RelayCommand<ControllerAndInfo>(
                   async c => { var (success, changed) = await c.TryUpload(onlyIfDifferent: false);
                                if (success) {
                                    if (changed)
                                        MessageBox.Show("Interní databáze zařízení '" + c.Info.name + "' úspěšně synchronizována");
                                    else
                                        MessageBox.Show("Interní databáze zařízení '" + c.Info.name + "' je aktuální");
                                }
                    },
                   c => c != null
                        && c.Controller != null
                        && c.Info.ip != null
                        && c.Info.sdstate != ArduinoSdState.NoUSD
                        && !c.IsCommunicating));

        private RelayCommand<ControllerAndInfo> _downloadDataCommand;
        /// <summary>
        /// Same guards as the upload command. Only a successful download shows a message.
        /// </summary>
        public RelayCommand<ControllerAndInfo> DownloadDataCommand =>
            _downloadDataCommand
            ?? (_downloadDataCommand = new RelayCommand<ControllerAndInfo>(
                   async c => { if (await c.TryDownload())
                        {
                            MessageBox.Show("Záznamy průchodů zařízení '" + c.Info.name + "' úspěšně staženy");
                        } },
                   c => c != null
                        && c.Controller != null
                        && c.Info.ip != null
                        && c.Info.sdstate != ArduinoSdState.NoUSD
                        && !c.IsCommunicating));

        private RelayCommand _syncAllControllersCommand;
        public RelayCommand SyncAllControllersCommand =>
            _syncAllControllersCommand
            ?? (_syncAllControllersCommand = new RelayCommand(
                    async () =>
                          {
                              // ToList runs every StartUploadTask immediately, so all uploads
                              // proceed concurrently. Each task is started exactly once;
                              // re-enumerating a lazy Select would start the uploads again. Each
                              // task stays paired with its controller for the error report.
                              var uploads = ActiveControllers
                                  .Where(ac => ac.Controller != null
                                               && ac.CanCommunicate
                                               && ac.Info.sdstate != ArduinoSdState.NoUSD)
                                  .Select(ac => (ac, ac.StartUploadTask(onlyIfDifferent: true))).ToList();
                              var tasks = uploads.Select(u => u.Item2).ToArray();
                              try
                              {
                                  // WhenAll rethrows after every task has finished, and the catch
                                  // discards that exception. Each task is then inspected on its
                                  // own, so one failing controller does not hide the results of
                                  // the others.
                                  await Task.WhenAll(tasks);
                              }
                              catch
                              {
                                  // ignored (one of the clients failed)
                              }

                              // A task's true result counts as synchronised and false counts as
                              // unchanged. Reading Result is safe here because faulted tasks are
                              // excluded and all tasks have completed. Example: 5 active
                              // controllers with 4 eligible, of which 2 return true, 1 returns
                              // false and 1 faults, give ok 2, alreadyOk 1, one skipped and one
                              // error.
                              var ok = tasks.Count(r => !r.IsFaulted && r.Result);
                              var alreadyOk = tasks.Count(r => !r.IsFaulted && !r.Result);
                              // Task.Exception is an AggregateException, and its inner exception
                              // messages are joined per controller below.
                              var errors = uploads.Where(u => u.Item2.IsFaulted)
                                  .Select(u => (u.Item1, u.Item2.Exception)).ToList();

                              var msg = new StringBuilder();
                              msg.AppendLine("Synchronizace dokončena:");

                              if (ok > 0)
                                  msg.AppendLine($"{ok} zařízení úspěšně synchronizováno");

                              if (alreadyOk > 0)
                                  msg.AppendLine($"{alreadyOk} zařízení beze změn (aktuální)");

                              // Skipped means active but not attempted: no database row, no
                              // communication possible, or NoUSD.
                              if (ActiveControllers.Count > uploads.Count)
                                  msg.AppendLine($"{ActiveControllers.Count - uploads.Count} zařízení přeskočeno (nedostupné)");

                              if (errors.Any())
                              {
                                  msg.AppendLine($"{errors.Count} zařízení selhalo:");
                                  foreach (var e in errors)
                                  {
                                      var cName = e.Item1.Controller?.name ?? throw new Exception("controller not found?!");
                                      var eInfo = e.Item2 == null
                                          ? "neznama chyba"
                                          : string.Join(", ", e.Item2.InnerExceptions.Select(ie => ie.Message));
                                      msg.AppendLine(cName + ": " + eInfo);
                                  }
                              }
                              MessageBox.Show(msg.ToString(), "Synchronizace dokončena");
                          },
                    () => ActiveControllers != null
                          && !ActiveControllers.Any(ac => ac.IsCommunicating)
                          && ActiveControllers.Any(ac => ac.CanCommunicate && ac.Info.sdstate != ArduinoSdState.NoUSD)
                          )
               );

        private RelayCommand _downloadAllControllerLogsCommand;
        public RelayCommand DownloadAllControllerLogsCommand =>
            _downloadAllControllerLogsCommand
            ?? (_downloadAllControllerLogsCommand = new RelayCommand(
                    async () => {
                                    if (ActiveControllers == null)
                                        throw new ApplicationException("ActiveControllers je null, i kdyz dole v canexecute testuju?!");
                                    // Same start-all-then-inspect pattern as the bulk sync. A
                                    // download has no result value, so non-faulted tasks all count
                                    // as successful.
                                    var uploads = ActiveControllers
                                        .Where(ac => ac.Controller != null
                                                     && ac.CanCommunicate
                                                     && ac.Info.sdstate != ArduinoSdState.NoUSD)
                                        .Select(ac => (ac, ac.StartDownloadTask())).ToList();
                                    var tasks = uploads.Select(u => u.Item2).ToArray();
                                    try
                                    {
                                        await Task.WhenAll(tasks);
                                    }
                                    catch
                                    {
                                        // ignored (one of the clients failed)
                                    }

                                    var msg = new StringBuilder();
                                    msg.AppendLine("Stahování průchodů dokončeno:");

                                    if (tasks.Any(r => !r.IsFaulted))
                                        msg.AppendLine($"{tasks.Count(r => !r.IsFaulted)} zařízení úspěšně synchronizováno");

                                    // The skipped count is the number of active controllers minus
                                    // the number of download tasks started.
                                    if (ActiveControllers.Count > tasks.Length)
                                        msg.AppendLine($"{ActiveControllers.Count - tasks.Length} zařízení přeskočeno (nedostupné)");

                                    if (tasks.Any(r => r.IsFaulted))
                                    {
                                        msg.AppendLine($"{tasks.Count(r => r.IsFaulted)} zařízení se nezdařilo aktualizovat");
                                        // Lists each failed controller with the joined messages of
                                        // the inner exceptions of its task's AggregateException.
                                        foreach (var failed in uploads.Where(r => r.Item2.IsFaulted))
                                        {
                                            var cName = failed.Item1.Controller?.name ?? throw new Exception("controller not found?!");
                                            var eInfo = failed.Item2.Exception == null
                                                ? "neznama chyba"
                                                : string.Join(", ", failed.Item2.Exception.InnerExceptions.Select(ie => ie.Message));
                                            msg.AppendLine(cName + ": " + eInfo);
                                        }
                                    }
                                    MessageBox.Show(msg.ToString(), "Stahování průchodů dokončeno");
                                },

                    () => ActiveControllers != null
                          && !ActiveControllers.Any(ac => ac.IsCommunicating)
                          && ActiveControllers.Any(ac => ac.CanCommunicate && ac.Info.sdstate != ArduinoSdState.NoUSD)
                          )
               );


        private RelayCommand _refreshLicenceCommand;
        /// <summary>
        /// Maps controller id to the number of wakeup records in the last 24 hours. It is replaced
        /// as a whole on each load, so SetProperty raises one change notification.
        /// </summary>
        private Dictionary<int, int> _resetsLast24 = new Dictionary<int, int>();

        public Dictionary<int, int> ResetsLast24
        {
            get => _resetsLast24;
            private set => SetProperty(ref _resetsLast24, value);
        }

        public RelayCommand RefreshLicenceCommand =>
            _refreshLicenceCommand
            ?? (_refreshLicenceCommand = new RelayCommand(() =>
            {
                // The user must confirm first, because a successful refresh restarts the
                // application.
                if (MessageBox.Show("Tato akce vyžaduje restart služby a klienta, přejete si pokračovat?",
                        "Aktualizace licence", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // Restarts only when the RefreshLicence call reported success.
                if (ServerAccess.InvokeNoThrow(cbha => cbha.RefreshLicence())) App.Restart();
            }));


        /// <summary>
        /// Replaced with a new collection on each load rather than edited in place; bindings follow
        /// the change through SetProperty.
        /// </summary>
        private ObservableCollection<ControllerAndInfo> _activeControllers = new ObservableCollection<ControllerAndInfo>();

        public ObservableCollection<ControllerAndInfo> ActiveControllers
        {
            get => _activeControllers;
            private set => SetProperty(ref _activeControllers, value);
        }

        /// <summary>
        /// Starts the first load without awaiting it, so the view appears before the controllers
        /// arrive.
        /// </summary>
        public MaintenanceVM()
        {
            Refresh();

        }


        /// <summary>
        /// async void, because it is started from the constructor and the F5 command, so a failed
        /// load is shown here; there is no caller to take it.
        /// </summary>
        async void Refresh()
        {
            _isRefreshing = true;
            try
            {
                await LoadActiveControllers();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Načtení řídicích jednotek se nezdařilo");
            }
            // Cleared after the catch, so a failed load still re-enables F5.
            _isRefreshing = false;
            // _isRefreshing raises no change notification, so CanExecute is re-queried explicitly
            // to re-enable the refresh button.
            CommandManager.InvalidateRequerySuggested();
        }


        private async Task LoadActiveControllers()
        {
            // If the server call does not succeed, nothing is changed and the previous
            // ActiveControllers and ResetsLast24 stay in place.
            var (success, cc) = await ServerAccess.InvokeNoThrowAsync(async cbha =>
                      await cbha.GetConnectedControllersAsync());
            if (success)
            {
                if (cc == null) throw new ApplicationException("GetConnectedControllersAsync succeded, but returned NULL?!");
                using (var context = new CsbehereDbContext())
                {
                    // All controller rows are loaded once and matched in memory by serial number
                    // bytes. SingleOrDefault leaves Controller null when no row matches, and
                    // throws if two rows share a serial.
                    var ctrls = context.controllers.ToList();
                    var ccAi = cc.Select(cc1 => new ControllerAndInfo(cc1,
                                ctrls.SingleOrDefault(c =>
                                    c.serialnr.SequenceEqual(cc1.serialnr))))
                        ;

                    // The lazy ccAi sequence is materialised here while the context is still open.
                    ActiveControllers = new ObservableCollection<ControllerAndInfo>(ccAi);
                    // The cutoff is local time one day back, so the result covers wakeups in the
                    // previous 24 hours.
                    var limit = DateTime.Now.AddDays(-1);
                    // Groups the recent wakeups by controllerid and counts each group, giving one
                    // dictionary entry per controller that woke at least once.
                    ResetsLast24 = context.controllerwakeups.Where(cw => cw.dt > limit).GroupBy(cw => cw.controllerid)
                        .Select(g => new { g.Key, Count = g.Count() })
                        .ToDictionary(a => a.Key.NotNullFK(), a => a.Count);
                }

            }

        }
    }
}
