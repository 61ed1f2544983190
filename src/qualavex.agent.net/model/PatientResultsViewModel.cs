/*
 * Exposes the listener's page number and the previous and next page commands to the results
 * windows. Both commands call ShowPage on the shared listener. Their enabled state is checked
 * again whenever the listener reports a new list or a new page count.
 */
using System.ComponentModel;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using qualavex.agent.net.messaging;

namespace qualavex.agent.net.model
{
    /// <summary>
    /// The results windows' paging: ViewResultListener.pageNumber does not notify its changes, so
    /// PageNumber follows it whenever a page is loaded or the page count changes.
    /// </summary>
    public class PatientResultsViewModel : ViewModelBase
    {
        public PatientResultsViewModel()
        {
            // On page 1 of 3, previous is disabled and next is enabled. On page 3 of 3, only
            // previous is enabled.
            previousPage = new RelayCommand(() => ViewResultListener.Instance.ShowPage(PageNumber - 1), () => PageNumber > 1);
            nextPage = new RelayCommand(() => ViewResultListener.Instance.ShowPage(PageNumber + 1), () => PageNumber < ViewResultListener.Instance.PageCount);
            ViewResultListener.Instance.PropertyChanged += listenerChanged;
        }

        public RelayCommand previousPage { get; private set; }
        public RelayCommand nextPage { get; private set; }

        public int PageNumber
        {
            get { return ViewResultListener.Instance.pageNumber; }
        }

        private void listenerChanged(object sender, PropertyChangedEventArgs e)
        {
            // These are the two changes that accompany a change of page or of page count.
            if (e.PropertyName == "ListOfPatientResults" || e.PropertyName == "PageCount")
            {
                RaisePropertyChanged("PageNumber");
                // Makes the bound buttons check their canExecute tests again against the current
                // page.
                previousPage.RaiseCanExecuteChanged();
                nextPage.RaiseCanExecuteChanged();
            }
        }
    }
}
