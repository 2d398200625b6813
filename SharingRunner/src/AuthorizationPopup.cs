using System.Globalization;
using System.Windows.Forms;

namespace SharingRunner
{
    /// <summary>
    /// Asks the user whether the named monitor may be shared: Yes and No close it with
    /// DialogResult.Yes and DialogResult.No; its texts are in the culture of the language given.
    /// </summary>
    public partial class AuthorizationPopup : Form
    {
        public AuthorizationPopup(string monitorName, string language)
        {
            InitializeComponent();

            CultureInfo culture = new CultureInfo(language);
            Text = GetString("AuthorizationTitle", culture);
            labelQuestion.Text = string.Format(GetString("AuthorizationQuestion", culture), monitorName);
            checkBoxDontAsk.Text = GetString("DontAskMeAgain", culture);
            buttonYes.Text = GetString("Yes", culture);
            buttonNo.Text = GetString("No", culture);
        }

        public bool isDontAskCheckboxChecked()
        {
            return checkBoxDontAsk.Checked;
        }

        private static string GetString(string name, CultureInfo culture)
        {
            return global::SharingRunner.Properties.Resources.ResourceManager.GetString(name, culture);
        }
    }
}
