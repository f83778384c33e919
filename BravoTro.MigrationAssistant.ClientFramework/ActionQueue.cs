/*
 * Keeps a persisted queue of service actions and runs them one at a time. The queue is loaded from
 * the stored activity data when the object is built, and each add, run or removal writes that data
 * back. AddActions feeds the queue. ActionThreadProcessing drains it from the head: it runs each
 * action, rejects it when the user token does not match, or leaves it in place when it needs a
 * logged-in user and nothing else is waiting. ClearQueue empties the queue and reports every
 * removed action as failed with a given reason.
 */
using BravoTro.MigrationAssistant.ClientFramework.Domain;
using BravoTro.MigrationAssistant.Common;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores.PersistedObjects;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using BravoTro.MigrationAssistant.Helpers.SystemHelpers.LocalDataStores;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    public class ActionQueue : IActionQueue
    {
        public System.Collections.Generic.Queue<CVAction> actionQueue;

        public ServiceActivityData _ServiceActivityDataInMemory;
        /// <summary>
        /// Loads the activity data from the store on first access and then returns the cached
        /// instance. Every later write-back goes through this same object.
        /// </summary>
        public ServiceActivityData serviceActivityDataInMemory
        {
            get
            {
                if (_ServiceActivityDataInMemory == null)
                {
                    _ServiceActivityDataInMemory = PersistedClientData.GetServiceActivityData();
                }

                return _ServiceActivityDataInMemory;
            }
        }

        // Limit the number of 'userMustBeLoggedIn' entries in the log to one per minute
        private int logCounter = 0;

        /// <summary>
        /// The two dependencies are wrapped in Lazy and resolved only on first use, so the
        /// constructor itself never touches them.
        /// </summary>
        private System.Lazy<ISharedOperations> __sharedOperations { get; set; }
        private ISharedOperations _sharedOperations
        {
            get { return __sharedOperations.Value; }
        }

        private System.Lazy<IServiceOperations> __serviceOperations { get; set; }
        private IServiceOperations _serviceOperations
        {
            get { return __serviceOperations.Value; }
        }

        public ActionQueue(Lazy<ISharedOperations> sharedOperations, Lazy<IServiceOperations> serviceOperations)
        {
            this.__sharedOperations = sharedOperations;

            this.__serviceOperations = serviceOperations;

            // Reuses the queue held in the stored activity data. When there is none, a new empty
            // queue is attached to that data and saved at once, so later writes have a queue to
            // carry.
            actionQueue = serviceActivityDataInMemory.ActionQueue;

            if (actionQueue == null)
            {
                actionQueue = new Queue<CVAction>();
                serviceActivityDataInMemory.ActionQueue = actionQueue;
                PersistedClientData.UpdateStoreData(serviceActivityDataInMemory);
            }
        }

        /// <summary>
        /// Each removed action is reported as unsuccessful with statusReason as its status and a
        /// third argument of 0. The data is written back after every removal. A null queue does
        /// nothing.
        /// </summary>
        public void ClearQueue(string statusReason)
        {
            if (actionQueue != null)
            {
                while (actionQueue.Count > 0)
                {
                    var queuedAction = actionQueue.Dequeue();

                    ClientAppLogging.Log(String.Format("Dequeue client action = '{0:0}:{1}'", queuedAction.ActionID, queuedAction.ActionDescription), TraceEventType.Verbose);

                    ActionResult result = new ActionResult();
                    result.Successful = false;
                    result.Information = new ActionInformation
                    {
                        Status = statusReason
                    };

                    _serviceOperations.ReportCompletedAction(queuedAction, result, 0);
                    PersistedClientData.UpdateStoreData(serviceActivityDataInMemory);
                }
            }
        }

        public void AddActions(CVActions actionList)
        {
            foreach (var newAction in actionList.Actions)
            {
                // An action whose ID is 15 is never queued. It empties the queue instead, logging
                // the queue before and after, and the loop then moves on to the next incoming
                // action.
                if (newAction.ActionID == 15)
                {
                    ClientAppLogging.Log(String.Format("Received newAction = '{0:0}:{1}'", newAction.ActionID, newAction.ActionDescription), TraceEventType.Verbose);

                    if (actionQueue.Count > 0)
                    {
                        LogCurrentActionQueue();
                        ClearQueue("Action cancelled by ClearQueue command");
                        ClientAppLogging.Log("Actions cleared", TraceEventType.Verbose);
                        LogCurrentActionQueue();
                    }
                    else
                    {
                        ClientAppLogging.Log("No actions to clear", TraceEventType.Verbose);
                    }
                    continue;
                }

                ClientAppLogging.Log(String.Format("Enqueue newAction = '{0:0}:{1}'", newAction.ActionID, newAction.ActionDescription), TraceEventType.Verbose);
                // Each action is saved as soon as it is queued, so every action added before a
                // failure in this loop stays queued.
                actionQueue.Enqueue(newAction);

                PersistedClientData.UpdateStoreData(serviceActivityDataInMemory);
            }
        }

        /// <summary>
        /// Works from the head of the queue. Peek keeps the action queued while it is handled, and
        /// the stored copy still holds it until the Dequeue below. The result counts only actions
        /// for which PerformServiceAction returned true; rejected and deferred actions are not
        /// counted.
        /// </summary>
        public int ActionThreadProcessing()
        {
            int numberOfActionsPerformed = 0;
            LogCurrentActionQueue();

            while (actionQueue.Count > 0)
            {
                CVAction nextAction = actionQueue.Peek();

                if (!nextAction.UserMustBeLoggedIn)
                {
                    _sharedOperations.RemovePreviousActionReport(nextAction.ActionID);
                    ClientAppLogging.Log(String.Format("Execute service action = '{0:0}:{1}'", nextAction.ActionID, nextAction.ActionDescription), TraceEventType.Verbose);
                    if (_serviceOperations.PerformServiceAction(nextAction)) numberOfActionsPerformed++;
                }
                // If the action specifies a user token, we must check it against the windows user that we're attempting to 
                //  poll for.  Otherwise we could execute an action that requires a windows user to be logged in when there isn't one.
                else
                {
                    // Count is at least 1 inside the loop, so this branch runs when a user is
                    // being polled for or more than one action is waiting. In either case the
                    // token check decides between running and rejecting.
                    if (!string.IsNullOrEmpty(_serviceOperations.PollingForWindowsUser) || actionQueue.Count != 1)
                    {
                        // On a token mismatch the action is reported as failed and not run. It
                        // still falls through to the Dequeue below, so it is dropped rather than
                        // retried.
                        if (_serviceOperations.CurrentUserToken != nextAction.userToken)
                        {
                            string message = String.Format("Action {0} cannot be completed since another user (userid: '{1}' userToken: '{2}') is signed in and the command was intended for userToken ({3})",
                                    nextAction.ActionDescription, _serviceOperations.PollingForWindowsUser, _serviceOperations.CurrentUserToken, nextAction.userToken);

                            ClientAppLogging.Log(message, TraceEventType.Warning);

                            ActionResult result = new ActionResult();
                            result.Successful = false;
                            result.Information = new ActionInformation
                            {
                                Status = message
                            };
                            _serviceOperations.ReportCompletedAction(nextAction, result, 0);
                        }
                        else
                        {
                            _sharedOperations.RemovePreviousActionReport(nextAction.ActionID);
                            ClientAppLogging.Log(String.Format("Execute service action = '{0:0}:{1}'", nextAction.ActionID, nextAction.ActionDescription), TraceEventType.Verbose);
                            if (_serviceOperations.PerformServiceAction(nextAction)) numberOfActionsPerformed++;
                        }
                    }
                    // If we get here, then there's only one action on the queue AND wer'e not polling for a user
                    // We're going to defer processing this action
                    else
                    {
                        //Limit the number of 'userMustBeLoggedIn' entries in the log to one per minute
                        if (logCounter-- == 0)
                        {
                            ClientAppLogging.Log(String.Format("Defer performing only action on queue: {0} with usertoken {1} while not polling for a specific user", nextAction.ActionDescription, nextAction.userToken), TraceEventType.Warning);
                            logCounter = 60;
                        }
                        break;
                    }
                }

                ClientAppLogging.Log(String.Format("Dequeue service action = '{0:0}:{1}' with userToken {2}", nextAction.ActionID, nextAction.ActionDescription, nextAction.userToken), TraceEventType.Verbose);
                // Runs for executed and rejected actions alike. Removal is saved before the next
                // action starts.
                actionQueue.Dequeue();
                PersistedClientData.UpdateStoreData(serviceActivityDataInMemory);

                //Delay before processing the next action
                Thread.Sleep(5000);

                // Reset the counter so that the next action will be logged
                logCounter = 0;
            }

            return numberOfActionsPerformed;
        }

        /// <summary>
        /// Writes the current activity data, queue included, to the store on demand.
        /// </summary>
        public void SaveActionQueueData()
        {
            PersistedClientData.UpdateStoreData(serviceActivityDataInMemory);
        }

        /// <summary>
        /// Writes a header followed by one line per action, numbered from 0. For two actions A and
        /// B it gives "2 Pending actions: 0) A", then "1) B". The calls in this class use the
        /// default, so an empty queue logs nothing.
        /// </summary>
        private void LogCurrentActionQueue(bool logIfEmpty = false)
        {
            if (actionQueue.Count > 0)
            {
                StringBuilder sb = new StringBuilder(string.Format("{0} Pending actions: ", actionQueue.Count));
                int i = 0;
                foreach (var action in actionQueue)
                {
                    sb.AppendLine(string.Format("{0}) {1}", i++, action.ActionDescription));
                }

                ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose);
            }
            else if (logIfEmpty)
            {
                ClientAppLogging.Log("Current Action Queue is empty", TraceEventType.Verbose);
            }
        }
    }
}
