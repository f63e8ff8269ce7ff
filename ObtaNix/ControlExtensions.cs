/*
 * Extension helpers that run an action on the thread owning a WPF control's dispatcher. They call
 * it directly when already on that thread, and otherwise through Dispatcher.Invoke, which blocks
 * until the action finishes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObtaNix
{
    public static class ControlExtensions 
	{
        public static void InvokeIfRequired(this Control control, Action action)
        {
            if (System.Threading.Thread.CurrentThread != control.Dispatcher.Thread)
            {
                control.Dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

		/// <summary>
		/// Follows the same dispatch rule as the parameterless overload and passes one argument
		/// through to the action.
		/// </summary>
		public static void InvokeIfRequired<T>(this Control control, Action<T> action, T parameter)
		{
			if (System.Threading.Thread.CurrentThread != control.Dispatcher.Thread)
			{
				control.Dispatcher.Invoke(action, parameter);
			}
			else
			{
				action(parameter);
			}
		}
    }
}
