/*
 * Shows one page at a time with 200 ms fades: the shown page fades to opacity 0, and only when
 * that finishes does the new page become Content and fade in from 0 to 1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace qualavex.agent.net.WpfPageTransitions
{
    /// <summary>
    /// Shows one page at a time: the page shown fades out, then the new one fades in.
    /// </summary>
    public class PageTransition : UserControl
    {
        private static readonly Duration fadeDuration = new Duration(TimeSpan.FromMilliseconds(200));

        public void ShowPage(UserControl newPage)
        {
            UserControl oldPage = Content as UserControl;
            // With nothing shown, or the same page again, there is nothing to fade out, so the new
            // page fades in at once.
            if (oldPage == null || oldPage == newPage)
            {
                fadeIn(newPage);
                return;
            }
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, fadeDuration);
            fadeOut.Completed += (sender, e) => fadeIn(newPage);
            oldPage.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void fadeIn(UserControl newPage)
        {
            UserControl oldPage = Content as UserControl;
            if (oldPage != null)
            {
                // Null removes the fade-out animation, so the old page's opacity returns from 0 to
                // its base value.
                oldPage.BeginAnimation(OpacityProperty, null);
            }
            Content = newPage;
            newPage.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, fadeDuration));
        }
    }
}
