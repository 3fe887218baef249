/*
 * Navigation-page subclass whose constructor only builds the layout declared in its XAML.
 */
using PatientApp.Features.Base;
using PatientApp.UI.Converters;
using Prism.Mvvm;
using Xamarin.Forms;

namespace PatientApp.Features.Help
{
	public partial class HelpPage : BaseNavigationPage
	{
		public HelpPage()
		{
			// Named XAML elements stay null until this call builds them.
			InitializeComponent();
		}
	}
}
