/*
 * Debounces an action: each Defer call restarts a one-shot timer, so only the last call in a burst
 * runs the action, and it runs on the WPF dispatcher thread. Create rejects a null action, and
 * Dispose stops the timer.
 */
using System;
using System.Windows;

namespace WindowsFirewallControl.Utils
{
    public class DeferredAction : IDisposable
    {
        System.Threading.Timer m_Timer;

        public static DeferredAction Create(Action action)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            return new DeferredAction(action);
        }

        private DeferredAction(Action action)
        {
            // No due time is given here, so nothing fires before the first Defer.
            m_Timer = new System.Threading.Timer((a) => { Application.Current.Dispatcher.Invoke(action); });
        }

        public void Defer(TimeSpan delay)
        {
            m_Timer.Change(delay, TimeSpan.FromMilliseconds(-1));
        }

        public void Dispose()
        {
            if (m_Timer != null)
            {
                m_Timer.Dispose();
                m_Timer = null;
            }
        }
    }
}
