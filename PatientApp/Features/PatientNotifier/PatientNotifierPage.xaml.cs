/*
 * Page code-behind that derives from BasePage and loads its XAML layout when constructed.
 */
using PatientApp.Features.Base;
using Xamarin.Forms;

namespace PatientApp.Features.PatientNotifier
{
	public partial class PatientNotifierPage : BasePage
	{
		public PatientNotifierPage() : base()
		{
			InitializeComponent();
		}
	}
}
