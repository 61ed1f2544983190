/*
 * Shared, bindable store for the settings window's and the wizard's field values. Each value has a
 * private field and a public property named after its control, whose Set notifies the bound
 * controls; most also have a method that only assigns that property, so callers outside the window
 * can fill fields by a method call. Strings hold text fields, ints hold combo box choices, and
 * bools hold check and radio states.
 */
using System.Windows;

namespace qualavex.agent.net.messaging
{
    /// <summary>
    /// The settings window's and the setup wizard's fields. Each setter method and the property it
    /// feeds are one value: siteCode(v) is txtSiteCode, Schedules(i) is cbSchedules, RadioProxy(b)
    /// is rdProxy, and so on. rdInternet2 and rdProxy2 are the wizard's own connection choice.
    /// </summary>
    public class SettingsWindowListener : Listener
    {
        /// <summary>
        /// The one shared instance; Page6_siteconfig writes the password into it directly.
        /// </summary>
        private static readonly SettingsWindowListener instance = new SettingsWindowListener();

        public static SettingsWindowListener Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Bools start false, strings null and ints 0 until a setter or a binding changes them.
        /// </summary>
        private bool _debugger;
        private bool _metroTheme;
        /// <summary>
        /// Defaults to Visibility.Visible, the enum's zero value, so the Advanced tab shows until
        /// AdvanceTabEnable sets it.
        /// </summary>
        private Visibility _advanceTabVisibility;
        private string _gpgKeyId;
        private string _txtSiteCode;
        private string _txtPassword;
        private string _txtSavePath;
        private string _txtProxy;
        private string _txtPort;
        private string _txtSurgeryName;
        private string _txtAddress1;
        private string _txtAddress2;
        private string _txtSuburb;
        private string _txtState;
        private string _txtPhone;
        private string _txtPostCode;
        private string _txtFirstName;
        private string _txtLastName;
        private string _txtEmail;
        private int _cbSchedules;
        private int _cbStatusReports;
        private bool _chkNotifyAlert;
        private bool _rdInternet;
        private bool _rdProxy;
        private bool _rdDownloadManual;
        private bool _rdDownloadAuto;
        private bool _rdDownloadAuto_Win8;
        private bool _rdInternet2;
        private bool _rdProxy2;

        /// <summary>
        /// Debugger, MetroTheme, txtPassword, rdInternet2 and rdProxy2 have no setter method; they
        /// change only through the property.
        /// </summary>
        public bool Debugger { get { return _debugger; } set { Set(ref _debugger, value); } }
        public bool MetroTheme { get { return _metroTheme; } set { Set(ref _metroTheme, value); } }
        public Visibility AdvanceTabVisibility { get { return _advanceTabVisibility; } set { Set(ref _advanceTabVisibility, value); } }
        public string GpgKeyId { get { return _gpgKeyId; } set { Set(ref _gpgKeyId, value); } }
        public string txtSiteCode { get { return _txtSiteCode; } set { Set(ref _txtSiteCode, value); } }
        /// <summary>
        /// Filled from the wizard's password box on each change, since that box cannot bind its
        /// password.
        /// </summary>
        public string txtPassword { get { return _txtPassword; } set { Set(ref _txtPassword, value); } }
        public string txtSavePath { get { return _txtSavePath; } set { Set(ref _txtSavePath, value); } }
        public string txtProxy { get { return _txtProxy; } set { Set(ref _txtProxy, value); } }
        public string txtPort { get { return _txtPort; } set { Set(ref _txtPort, value); } }
        public string txtSurgeryName { get { return _txtSurgeryName; } set { Set(ref _txtSurgeryName, value); } }
        public string txtAddress1 { get { return _txtAddress1; } set { Set(ref _txtAddress1, value); } }
        public string txtAddress2 { get { return _txtAddress2; } set { Set(ref _txtAddress2, value); } }
        public string txtSuburb { get { return _txtSuburb; } set { Set(ref _txtSuburb, value); } }
        public string txtState { get { return _txtState; } set { Set(ref _txtState, value); } }
        public string txtPhone { get { return _txtPhone; } set { Set(ref _txtPhone, value); } }
        public string txtPostCode { get { return _txtPostCode; } set { Set(ref _txtPostCode, value); } }
        public string txtFirstName { get { return _txtFirstName; } set { Set(ref _txtFirstName, value); } }
        public string txtLastName { get { return _txtLastName; } set { Set(ref _txtLastName, value); } }
        public string txtEmail { get { return _txtEmail; } set { Set(ref _txtEmail, value); } }
        /// <summary>
        /// Combo box choices are kept as indexes; 0 is both the starting value and the first item.
        /// </summary>
        public int cbSchedules { get { return _cbSchedules; } set { Set(ref _cbSchedules, value); } }
        public int cbStatusReports { get { return _cbStatusReports; } set { Set(ref _cbStatusReports, value); } }
        public bool chkNotifyAlert { get { return _chkNotifyAlert; } set { Set(ref _chkNotifyAlert, value); } }
        public bool rdInternet { get { return _rdInternet; } set { Set(ref _rdInternet, value); } }
        public bool rdProxy { get { return _rdProxy; } set { Set(ref _rdProxy, value); } }
        public bool rdDownloadManual { get { return _rdDownloadManual; } set { Set(ref _rdDownloadManual, value); } }
        public bool rdDownloadAuto { get { return _rdDownloadAuto; } set { Set(ref _rdDownloadAuto, value); } }
        /// <summary>
        /// A value of its own, apart from rdDownloadAuto; setting one leaves the other as it was.
        /// </summary>
        public bool rdDownloadAuto_Win8 { get { return _rdDownloadAuto_Win8; } set { Set(ref _rdDownloadAuto_Win8, value); } }
        /// <summary>
        /// Nothing in this class keeps this pair in step with rdInternet and rdProxy; each is
        /// changed on its own.
        /// </summary>
        public bool rdInternet2 { get { return _rdInternet2; } set { Set(ref _rdInternet2, value); } }
        public bool rdProxy2 { get { return _rdProxy2; } set { Set(ref _rdProxy2, value); } }

        /// <summary>
        /// "visible" or "hidden": the settings' Advanced tab.
        /// </summary>
        public void AdvanceTabEnable(string state)
        {
            // The parse ignores case, so "visible" and "Visible" both work; an unknown word or
            // null throws, and the tab keeps its state.
            AdvanceTabVisibility = toVisibility(state);
        }

        /// <summary>
        /// Assigning through the property rather than the field is what raises the change notice
        /// that updates the bound text box.
        /// </summary>
        public void siteCode(string value)
        {
            txtSiteCode = value;
        }

        /// <summary>
        /// The save folder path is stored as given, without checks.
        /// </summary>
        public void SavePath(string value)
        {
            txtSavePath = value;
        }

        public void proxy(string value)
        {
            txtProxy = value;
        }

        /// <summary>
        /// The port stays a string; nothing here checks that it is a number.
        /// </summary>
        public void port(string value)
        {
            txtPort = value;
        }

        /// <summary>
        /// Takes the combo box index, not the item's text.
        /// </summary>
        public void Schedules(int value)
        {
            cbSchedules = value;
        }

        public void SurgeryName(string value)
        {
            txtSurgeryName = value;
        }

        public void Address1(string value)
        {
            txtAddress1 = value;
        }

        public void Address2(string value)
        {
            txtAddress2 = value;
        }

        public void Suburb(string value)
        {
            txtSuburb = value;
        }

        public void State(string value)
        {
            txtState = value;
        }

        public void Phone(string value)
        {
            txtPhone = value;
        }

        public void PostCode(string value)
        {
            txtPostCode = value;
        }

        public void FirstName(string value)
        {
            txtFirstName = value;
        }

        public void LastName(string value)
        {
            txtLastName = value;
        }

        public void Email(string value)
        {
            txtEmail = value;
        }

        /// <summary>
        /// Also an index into its combo box.
        /// </summary>
        public void StatusReports(int value)
        {
            cbStatusReports = value;
        }

        /// <summary>
        /// Ticks or unticks the alert notification check box.
        /// </summary>
        public void CheckBoxNotifyAlert(bool value)
        {
            chkNotifyAlert = value;
        }

        /// <summary>
        /// Radio values are stored as given: setting rdInternet true does not clear rdProxy in this
        /// class.
        /// </summary>
        public void RadioInternet(bool value)
        {
            rdInternet = value;
        }

        public void RadioProxy(bool value)
        {
            rdProxy = value;
        }

        public void RadioDownloadManual(bool value)
        {
            rdDownloadManual = value;
        }

        public void RadioDownloadAuto(bool value)
        {
            rdDownloadAuto = value;
        }

        public void RadioDownloadAuto_Win8(bool value)
        {
            rdDownloadAuto_Win8 = value;
        }

        /// <summary>
        /// Stores the key id text as given; no format is checked.
        /// </summary>
        public void GpgKeyIdSet(string value)
        {
            GpgKeyId = value;
        }
    }
}
