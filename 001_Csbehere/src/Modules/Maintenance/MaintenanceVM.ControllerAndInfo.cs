/*
 * Wraps one connected controller's live info together with its database row, and runs upload and
 * download calls to the server for it, with at most one call at a time per controller. Every
 * operation goes through Communicate. Communicate atomically sets the busy flag, awaits the server
 * call, and clears the flag in finally. It raises change notifications so that bound commands
 * re-check whether they can run. The Handled variants return the success flag from
 * InvokeNoThrowAsync, and the Unhandled variants return the plain result of InvokeRetryAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lantavex.Base;
using CSBeHereEFModel;
using CSBeHereSrvAccess;

namespace Csbehere.Modules.Maintenance
{
    partial class MaintenanceVM
    {
        public class ControllerAndInfo : VMBase
        {

            public ControllerAndInfo(ControllerInfo info, controller controller)
            {
                Info = info;
                Controller = controller;
            }

            public ControllerInfo Info { get; }
            public controller Controller { get; }

            /// <summary>
            /// The busy flag is kept as an int so that Interlocked can test and set it in one step;
            /// 0 means idle and 1 means busy.
            /// </summary>
            private int _isCommunicating = 0;

            public bool IsCommunicating
            {
                get => _isCommunicating > 0;
                // Setting true succeeds only on a 0 to 1 transition, and setting false only on a 1
                // to 0 transition. A second overlapping call therefore throws instead of running
                // alongside the first, and an unmatched reset throws. CanCommunicate is notified
                // as well because it reads this flag.
                private set
                {
                    if (value)
                    {
                        if (Interlocked.CompareExchange(ref _isCommunicating, 1, 0) == 0)
                        {
                            RaisePropertyChanged();
                            RaisePropertyChanged(nameof(CanCommunicate));
                        }
                        else
                            throw new InvalidOperationException("already communicating");
                    }
                    else
                    {
                        if (Interlocked.CompareExchange(ref _isCommunicating, 0, 1) == 1)
                        {
                            RaisePropertyChanged();
                            RaisePropertyChanged(nameof(CanCommunicate));
                        }
                        else
                            throw new InvalidOperationException("not yet communicating");
                    }
                }
            }

            /// <summary>
            /// False when the controller reported no IP address or when a call for it is already
            /// running.
            /// </summary>
            public bool CanCommunicate => Info.ip != null && !IsCommunicating;

            private async Task<T> Communicate<T>(Func<Task<T>> commfunc)
            {
                // The flag is set before try. If a call is already running, this throws before
                // finally is in effect, so the rejected call cannot clear the flag that the
                // running call owns.
                IsCommunicating = true;
                try
                {
                    return await commfunc();
                }
                finally
                {
                    IsCommunicating = false;
                }
            }

            /// <summary>
            /// Both Handled overloads pass on the success flag from InvokeNoThrowAsync; the generic
            /// one also carries the call's result, for example (success, changed) in TryUpload.
            /// </summary>
            private async Task<(bool, T)> DoWithLockHandled<T>(Func<ICSBehereSrvConnection, Task<T>> a) where T : struct =>
                await Communicate(async () => await ServerAccess.InvokeNoThrowAsync(a));

            private async Task<bool> DoWithLockHandled(Func<ICSBehereSrvConnection, Task> a) =>
                await Communicate(async () => await ServerAccess.InvokeNoThrowAsync(a));

            private async Task<T> DoWithLockUnhandled<T>(Func<ICSBehereSrvConnection, Task<T>> a) where T: struct =>
                await Communicate(async () => await ServerAccess.InvokeRetryAsync(a));
            /// <summary>
            /// Returns a dummy 0 so that the call without a result fits the
            /// Func&lt;Task&lt;T&gt;&gt; shape that Communicate expects.
            /// </summary>
            private async Task DoWithLockUnhandled(Func<ICSBehereSrvConnection, Task> a) =>
                await Communicate(async () =>
                                  {
                                      await ServerAccess.InvokeRetryAsync(a);
                                      return 0;
                                  });




            public async Task<(bool success, bool changed)> TryUpload(bool onlyIfDifferent)
            {
                // Checked before the busy flag is taken, so a missing database row throws without
                // marking the controller busy.
                if (Controller == null)
                    throw new InvalidOperationException("controller not found in database?!");

                return await DoWithLockHandled(async cbha =>
                    await cbha.UploadOfflineAuthorizationAsync(Controller.controllerid, onlyIfDifferent));
            }

            public async Task<bool> TryDownload()
            {
                if (Controller == null)
                    throw new InvalidOperationException("controller not found in database?!");

                return await DoWithLockHandled(
                    async cbha => { await cbha.DownloadAuthLogsFromDeviceAsync(Controller.controllerid); });
            }

            /// <summary>
            /// Unlike TryUpload, this returns the bare result of InvokeRetryAsync with no success
            /// flag. The bulk sync reads each returned task's outcome itself.
            /// </summary>
            public async Task<bool> StartUploadTask(bool onlyIfDifferent)
            {
                if (Controller == null)
                    throw new InvalidOperationException("controller je null, i kdyz ho nahore testuju?!");
                return await DoWithLockUnhandled(async cbha =>
                    await cbha.UploadOfflineAuthorizationAsync(Controller.controllerid, onlyIfDifferent)
                );
            }

            public async Task StartDownloadTask()
            {
                if (Controller == null)
                    throw new InvalidOperationException("controller je null, i kdyz ho nahore testuju?!");
                await DoWithLockUnhandled(async cbha => await cbha.DownloadAuthLogsFromDeviceAsync(Controller.controllerid));
            }
        }
    }
}
