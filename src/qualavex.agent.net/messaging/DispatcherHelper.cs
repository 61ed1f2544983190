/*
 * Lets the UI thread run its queued dispatcher work by pushing a nested frame that ends once
 * Background priority is reached.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Windows.Threading;
using System.Security.Permissions;
using System.Security; 

namespace qualavex.agent.net.messaging
{
	public static class DispatcherHelper
	{
		[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public static void DoEvents()
		{
			DispatcherFrame frame = new DispatcherFrame();
		    Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrames), frame);
			// InvalidOperationException, raised when dispatcher processing is suspended, is
			// swallowed, and that pump is skipped.
			try { Dispatcher.PushFrame(frame); }
			catch(InvalidOperationException) { } 
		}

		private static object ExitFrames(object frame)
		{
			((DispatcherFrame)frame).Continue = false;

			return null;
		}
	}

}
