/*
 * Starts TorritixClientManagementService when needed, then briefly waits for a shared state
 * monitor to report it available. CheckServiceAvailability subscribes to the monitor's
 * ServiceAvailableEvent and calls InitiateServiceStart. It then waits on the event only while the
 * monitor still reports Starting. InitiateServiceStart reads the configured startup type, branches
 * on the controller status, and waits out pending states before starting or accepting the service.
 * The resulting ActivateResult becomes true, false or a typed exception, and
 * CheckServiceAvailability turns false into an exception too.
 */
using System;
using System.ServiceProcess;
using Torritix.Asimov.Configuration;
using System.Reflection;
using System.Threading;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.Logger;
using Torritix.Asimov.ServiceShell.Core;
using System.Threading.Tasks;

namespace Torritix.DCF.UA.Bradbury.API.Plugin.Proxy.Service
{
    internal class ServiceManager
    {
        /// <summary>
        /// API initialization routine to start the service. It tries to start TorritixClientManagementService (SSM) and wait for it to be available first.
        /// </summary>
        internal static void CheckServiceAvailability()
        {
            ManualResetEventSlim stateMonitorReady = new ManualResetEventSlim(false);
            
            EventHandler<ServiceStateChangedEventArgs> serviceAvailableHandler = new EventHandler<ServiceStateChangedEventArgs>((sender, e) =>
            {
                stateMonitorReady.Set();
            });

            // The handler is subscribed before the start attempt, so an availability event raised
            // while the service starts still sets stateMonitorReady. The finally block removes it
            // on every path.
            _monitor.ServiceAvailableEvent += serviceAvailableHandler;

            try
            {
                bool startInitiated = InitiateServiceStart();
                // False means the service did not reach Running or was paused. The not-installed
                // and disabled cases arrive as exceptions instead.
                if (!startInitiated)
                {
                    throw new Exception(Constants.ServiceStartFailedMessage);
                }

                // In any other monitor state nothing waits. The wait is capped at 5 seconds, and
                // its outcome is only logged, so the method returns normally even when the service
                // is not ready.
                if (_monitor.CurrentServiceState == ServiceStateMonitor.ServiceStates.Starting)
                {
                    _Logger.Info(string.Format("[ThreadId #{0}] Service state monitor is in Starting state. Waiting for service to be available...", Thread.CurrentThread.ManagedThreadId));

                    string stateMessage = string.Format("[ThreadId #{0}] ", Thread.CurrentThread.ManagedThreadId) + (stateMonitorReady.Wait(TimeSpan.FromSeconds(Constants.SSMAvailableTimeout)) ? "Service is available and ready to take requests" : "Service is not ready to take requests");
                    _Logger.Info(stateMessage);
                }
            }
            catch (Exception ex)
            {
                _Logger.Error(string.Format("[ThreadId #{0}] Error occured while trying to initiate a service start ", Thread.CurrentThread.ManagedThreadId) + ex.ToString());
                throw ex;
            }
            finally
            {
                _monitor.ServiceAvailableEvent -= serviceAvailableHandler;
            }
        }

        /// <summary>
        /// Initiates the service activation by trying to start the SSM
        /// </summary>
        private static bool InitiateServiceStart()
        {
            // The watcher task starts before Start so that a quick move to Running is not missed.
            // A failing Start is only logged, so the result rests on the final Status check.
            bool activate(ServiceController svcController, TimeSpan tmout)
            {
                ManualResetEventSlim statusReady = new ManualResetEventSlim(false);
                Task.Factory.StartNew(() => {
                    try
                    {
                        svcController.WaitForStatus(ServiceControllerStatus.Running, tmout);
                    }
                    catch (System.ServiceProcess.TimeoutException ex)
                    {
                        _Logger.Error(string.Format("[ThreadId #{0}] Service didn't start within the specified timeout: {1}", Thread.CurrentThread.ManagedThreadId, ex));
                    }
                    finally
                    {
                        // Set on every outcome, including any other exception, so the Wait below
                        // always returns once the watcher finishes.
                        statusReady.Set();
                    }
                }, TaskCreationOptions.LongRunning);
                
                try
                {
                    _Logger.Info(string.Format("[ThreadId #{0}] Service is stopped. Trying to start the service...", Thread.CurrentThread.ManagedThreadId));
                    svcController.Start();
                }
                catch (Exception ex)
                {
                    _Logger.Error(string.Format("[ThreadId #{0}] Error in attempting to start the service: {1}", Thread.CurrentThread.ManagedThreadId, ex));
                }
                
                // This wait has no timeout of its own; the watcher's WaitForStatus limit, tmout,
                // bounds it.
                statusReady.Wait();
                return svcController.Status == ServiceControllerStatus.Running;
            }

           // Every pending-state wait and the activate call take their limit from mpt.Next(). A
           // TimeoutException from a pending-state wait gives Failed.
           ActivateResult preReqForActivate(string serviceName, TimeSpan timeout)
            {
                MultiPartTimeout mpt = new MultiPartTimeout(timeout);

                using (ServiceController svcController = new ServiceController(serviceName))
                {
                    //Checks to see if the service is even installed (and configured) before continuing
                    int startPropertyValue = (int)ServiceProperties.Start;
                    // ServiceStartup defines 0 to 4. The default -1 from ServiceProperties is
                    // undefined and reports not installed, 4 reports Disabled, and 0 to 3 go on to
                    // the status check.
                    if (Enum.IsDefined(typeof(ServiceStartup), startPropertyValue))
                    {
                        if ((ServiceStartup)startPropertyValue == ServiceStartup.Disabled)
                        {
                            return ActivateResult.ServiceDisabled;
                        }
                    }
                    else { return ActivateResult.ServiceNotInstalled; }

                    try
                    {
                        switch (svcController.Status)
                        {
                            case ServiceControllerStatus.ContinuePending:
                            case ServiceControllerStatus.PausePending:
                            case ServiceControllerStatus.Paused:
                                {
                                    return ActivateResult.Failed;
                                }
                            case ServiceControllerStatus.StopPending:
                                {
                                    // Once stopping completes, control falls into the Stopped case
                                    // and starts the service.
                                    svcController.WaitForStatus(ServiceControllerStatus.Stopped, mpt.Next());
                                    goto case ServiceControllerStatus.Stopped;
                                }
                            case ServiceControllerStatus.Stopped:
                                {
                                    //attempt to start up the service
                                    return activate(svcController, mpt.Next()) ? ActivateResult.Succeeded : ActivateResult.Failed;
                                }
                            case ServiceControllerStatus.StartPending:
                                {
                                    // If this wait returns, the service reached Running, so the
                                    // Running case reports success.
                                    svcController.WaitForStatus(ServiceControllerStatus.Running, mpt.Next());
                                    goto case ServiceControllerStatus.Running;
                                }
                            case ServiceControllerStatus.Running:
                                {
                                    return ActivateResult.Succeeded;
                                }
                            default:
                                throw new ArgumentOutOfRangeException("status");
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        return ActivateResult.Failed;
                    }
                }
            }

            // Success and failure map to a bool, while not-installed and disabled map to
            // exceptions that CheckServiceAvailability logs and rethrows.
            switch (preReqForActivate("TorritixClientManagementService", TimeSpan.FromSeconds(Constants.ServiceTriggerTimeout)))
            {
                case ActivateResult.Succeeded: return true;
                case ActivateResult.Failed: return false;
                case ActivateResult.ServiceNotInstalled: throw new ServiceNotInstalledException();
                case ActivateResult.ServiceDisabled: throw new ServiceDisabledException();
                default:
                    throw new ArgumentOutOfRangeException("activateResult");
            }
        }

        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ServiceManager));
        /// <summary>
        /// A single monitor is created at type initialization and shared by all calls.
        /// </summary>
        private static ServiceStateMonitor _monitor = StateMonitorFactory.CreateClientInstance();
    }
}
