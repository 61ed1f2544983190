using System;
using System.Windows;

namespace qualavex.agent.net.splasher
{
	/// <summary>
	/// Splasher class to enable the startup form to be visible while the main application form is being initialized.
	/// </summary>
	public static class Splasher
	{

		static Window mSplash;

		public static Window Splash
		{
			get { return mSplash; }
			set { mSplash = value; }
		}

		/// <summary>
		/// Show the Splash Screen (Loading...)
		/// </summary>
		public static void ShowSplash()
		{
			if (mSplash != null)
				mSplash.Show();
		}

		/// <summary>
		/// Close the Splash Screen (Loading...)
		/// </summary>
		public static void CloseSplash()
		{
			// Hides rather than closes, and keeps the reference, so ShowSplash can show the same
			// window again. Dispose happens only when the window implements IDisposable.
			if (mSplash != null)
			{
				mSplash.Hide();
				if (mSplash is IDisposable)
					(mSplash as IDisposable).Dispose();
			}
		}
	}
}
