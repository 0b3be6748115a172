using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using System.Windows.Forms;

namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    /// <summary>
    /// This class is used to show Yes/No/Cancel dialog box to enable data collection. It's essential that the application:
    /// 1) displays information for the data collection
    /// 2) only calls ShowDialog method when returned result is null
    /// </summary>
    public sealed class TouchpointAnalyticsClientOptInDialog
    {
        /// <summary>
        /// Use this function to show optin dialog box.
        /// </summary>
        /// <returns>A value of true means user selected Yes option, false No, null Cancel</returns>
        public static bool? ShowDialog()
        {
            // The dialog blocks until the user answers, so it must run on a UI thread.
            DialogResult dialogResult = MessageBox.Show("Do you want to optin for data collection?", 
                TouchpointAnalyticsClientConstants.ApplicationName, 
                MessageBoxButtons.YesNoCancel);
            
            // Cancel or closing the box falls through the switch and leaves null.
            bool? optin = null;
            switch (dialogResult)
            {
                case DialogResult.Yes:
                    optin = true;
                    break;
                case DialogResult.No:
                    optin = false;
                    break;
            }
            
            // write the result even if it is null to avoid dialog appearing again
            FileVersioning.Instance.BeginTransaction();
            // The write sits inside a FileVersioning transaction so the settings file change is
            // committed as one unit.
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = optin;
            FileVersioning.Instance.Commit();

            return optin;
        }
    }
}
