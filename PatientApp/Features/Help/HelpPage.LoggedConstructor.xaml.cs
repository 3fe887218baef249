/*
 * Builds HelpPage from its XAML; if InitializeComponent throws, the message is logged as a fatal
 * UI error with the page type and XAML path, then rethrown so construction still fails.
 */
using PatientApp.Features.Base;
using PatientApp.Logging;
using System;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PatientApp.Features.Help
{
    [XamlFilePath("Features\\Help\\HelpPage.xaml")]
    public partial class HelpPage : BaseNavigationPage
    {
        public HelpPage()
        {
            try
            {
                this.InitializeComponent();
            }
            catch (Exception ex)
            {
                Log.Fatal(LogEnum.FATAL_UI, ex.Message, GetType().Name, FilePath);
                throw ex;
            }
        }
    }
}
