/*
 * Sends this agent's VDI state to a manager through WebHelper, letting only one update run at a
 * time and skipping non-critical updates if one succeeded within about a minute. Go takes a static
 * lock and decides whether to update; UpdateStateNow builds a fresh or incrementally updated
 * AgentInfo and sends it, pinging first if no update has ever succeeded. Static fields shared by
 * all instances hold the last success time, last full refresh time and last sent state. A critical
 * task that fails, or finds the lock busy, reports a failed ping, pauses and queues itself again,
 * while a non-critical task that finds the lock busy is aborted.
 */
using System;
using System.Threading;
using Quasavia.Telvino.AgentLib;
using WebHelper = Quasavia.Telvino.AgentLib.WebHelper;
using Quasavia.Telvino.TelvinoAgent.Common;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.AgentServiceImpl
{
    public class PingerTask : WorkTask
    {
        /// <summary>
        /// Taken with TryEnter, so a task that finds another update in progress does not block but
        /// is requeued or aborted.
        /// </summary>
        private static readonly object SyncRoot = new Object();
        /// <summary>
        /// DateTime.MinValue means no update has succeeded yet.
        /// </summary>
        private static DateTime _lastSuccessfulUpdate = DateTime.MinValue;
        private static DateTime _lastFreshUpdate = DateTime.MinValue;

        protected bool ShouldWaitAwhile
        {
            get
            {
                // Only a "SessionLogon" reason asks AgentHelper to wait and triggers
                // CleanupLastAction after a successful send.
                return reason.NotEmpty() && reason == "SessionLogon";
            }
        }

        private const int MaxCriticalAttempts = 20;
        private const int MaxNormalAttempts = 3;

        private CommandExecuted action;
        private CommandResult result;
        private string reason;
        private bool p;
        private Message message;

        /// <summary>
        /// Baseline for incremental updates; it is set only after a successful send and cleared on
        /// every fresh fetch.
        /// </summary>
        private static AgentInfo _lastAgentInfo = null;
        private readonly bool _isCritical;
        private bool _wasHandled = false;

        /// <summary>
        /// Tasks built here keep _isCritical false, so they are never requeued.
        /// </summary>
        public PingerTask(CommandExecuted action, CommandResult result, string reason, bool p)
        {
            this.action = action;
            this.result = result;
            this.reason = reason;
            this.p = p;
        }

        /// <summary>
        /// Action and status are parsed case-insensitively into the enums, and message.value
        /// becomes the reason; a value that fails to parse throws.
        /// </summary>
        public PingerTask(Message message, bool isCritical)
        {
            LogWork = isCritical;

            if (Enum.TryParse(message.action, true, out action))
            {
                if (Enum.TryParse(message.status, true, out result))
                {
                    reason = message.value;
                    _isCritical = isCritical;
                }
                else
                {
                    throw new Exception("Invalid message passed to PingerTask");
                }
            }
            else
            {
                throw new Exception("Invalid message passed to PingerTask");
            }
        }

        public override void Go(object me)
        {
            try
            {
                Helper.TakeABreath(1);

                if (Monitor.TryEnter(SyncRoot))
                {
                    try
                    {
                        // Example: a non-critical task with an empty reason arriving 30 seconds
                        // after a success is completed without contacting the manager; from 0.99
                        // minutes (about 59 seconds) on, it updates.
                        if (_isCritical || reason.NotEmpty() || _lastSuccessfulUpdate == DateTime.MinValue || DateTime.Now.Subtract(_lastSuccessfulUpdate).TotalMinutes >= 0.99)
                        {
                            UpdateStateNow();
                        }
                        else
                        {
                            _wasHandled = true;

                            GoResult = WorkTaskStatus.Completed;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(SyncRoot);

                        // Runs after the lock is released, so ReQueue's pause does not hold up
                        // other tasks.
                        if (_wasHandled == false && _isCritical)
                        {
                            ReQueue();
                        }
                    }
                }
                else
                    ReQueue();
            }
            catch (Exception e)
            {
                // Errors are logged only for critical tasks that had not yet succeeded.
                GoResult = WorkTaskStatus.Failed;

                if (_wasHandled == false && _isCritical)
                {
                    Helper.LogError("PingerTask", e);
                }
            }
        }

        private void ReQueue()
        {
            if (_isCritical)
            {
                GoResult = WorkTaskStatus.Queued;
                WebHelper.Manager.PingFailed();

                LogWork = false;

                Helper.TakeABreak(4500, 3000);

                // The same instance is queued again, keeping its action, result and reason.
                Helper.Queue(this);
            }
            else
            {
                GoResult = WorkTaskStatus.Aborted;
            }
        }

        public override bool WillRun()
        {
            return true;
        }

        private void UpdateStateNow()
        {
            GC.Collect(2);

            AgentInfo agentInfo;

            // A full fetch happens when the task is critical, no full fetch has been done, or more
            // than 6.99 minutes have passed; otherwise the last sent state is updated, e.g. 3
            // minutes after a full fetch with a successful send.
            if (_isCritical || _lastFreshUpdate == DateTime.MinValue || DateTime.Now.Subtract(_lastFreshUpdate).TotalMinutes > 6.99)
            {
                agentInfo = AgentHelper.GetFreshVdiAgentState(reason, ShouldWaitAwhile);

                _lastFreshUpdate = DateTime.Now;
                // Cleared so that, if this send fails, the next task takes the third branch and
                // fetches fully again.
                _lastAgentInfo = null;
            }
            else if (_lastAgentInfo != null)
            {
                agentInfo = AgentHelper.GetUpdatedVdiAgentState(_lastAgentInfo, reason);
            }
            else
            {
                agentInfo = AgentHelper.GetFreshVdiAgentState(reason, ShouldWaitAwhile);

                _lastFreshUpdate = DateTime.Now;
                _lastAgentInfo = null;
            }

            agentInfo.Message.action = action.ToString();
            agentInfo.Message.status = result.ToString();

            // Before the first successful update the manager is pinged first; if the ping fails,
            // _wasHandled stays false and the result is MaxAttempts.
            if (_lastSuccessfulUpdate == DateTime.MinValue)
            {
                if (SendAPing())
                {
                    _wasHandled = WebHelper.Manager.updateState(agentInfo, _isCritical ? MaxCriticalAttempts : MaxNormalAttempts);
                }
            }
            else
            {
                _wasHandled = WebHelper.Manager.updateState(agentInfo, _isCritical ? MaxCriticalAttempts : MaxNormalAttempts);
            }

            if (_wasHandled)
            {
                _lastAgentInfo = agentInfo;
                _lastSuccessfulUpdate = DateTime.Now;

                if (ShouldWaitAwhile)
                {
                    WebHelper.Agent.CleanupLastAction();
                }

                GoResult = WorkTaskStatus.Completed;
            }
            else
            {
                GoResult = WorkTaskStatus.MaxAttempts;
            }

            GC.Collect(2);
        }

        /// <summary>
        /// Exceptions from the ping are swallowed and count as failure.
        /// </summary>
        private bool SendAPing()
        {
            bool result = false;

            try
            {
                if (WebHelper.Manager.ping(MaxCriticalAttempts))
                {
                    result = true;
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
