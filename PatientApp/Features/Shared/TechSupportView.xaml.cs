/*
 * Shows a help caption and a "call" line for the support number from remote config, and dials that
 * number when tapped. The number is read once, when the view is created. The constructor builds
 * the display text, and the TechSupportNumberText setter strips that text down to digits to decide
 * whether a tap may dial. The click handler then re-reads the raw number and opens a tel: URI.
 */
using System;
using System.Linq;
using Cytebex.Services.Platform.Common;
using Cytebex.Services.Platform.Common.Extensions;
using Cytebex.Services.Platform.Common.ServiceLocator;
using Cytebex.Services.Platform.Configuration;
using Cytebex.Services.Platform.Data;
using Cytebex.Services.Platform.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PatientApp.Data;

namespace PatientApp.Features.Shared
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TechSupportView : ContentView
    {
        private string techSupportNumber = Repository.Get<IRemoteConfigDAO>().RemoteConfigData.TechSupportContact;

        private string _techSupportNumberText;

        private bool isTechSupportTappable = true;

        public TechSupportView()
        {
            InitializeComponent();

            // Must follow InitializeComponent, because the setter writes to NumberLabel.
            TechSupportNumberText = techSupportNumber != null ?
                "label.call".Localize() + " " + techSupportNumber : "label.call".Localize() + " ---";

            BindingContext = this;
        }

        public string TechSupportText
        {
            get { return "label.need_help".Localize(); }
        }

        public string TechSupportNumberText
        {
            get { return _techSupportNumberText; }
            set
            {
                // Example: with a number "+1-555-0100 or 555-0199", removing the call prefix and
                // hyphens and splitting on "or" leaves " 5550199", which is all digits after
                // trimming.
                string phoneNumber = value.Replace("label.call".Localize(), "").Replace("-", "");

                if (phoneNumber.Contains("or"))
                {
                    phoneNumber = phoneNumber.Split(new string[] {"or"}, StringSplitOptions.None)[1];
                }

                phoneNumber = phoneNumber
                    .Replace("+", "")
                    .Trim();

                // The "---" placeholder becomes an empty string, which passes All, so only the
                // null check in the click handler stops it from dialling.
                if (!phoneNumber.All(char.IsDigit))
                {
                    NumberLabel.TextColor = Color.Black;
                    isTechSupportTappable = false;
                }
                else if (ServiceUtil.Get<IConfiguration>().IsCytebexPhone)
                {
                    isTechSupportTappable = false;
                    NumberLabel.TextColor = Color.Black;
                }
                else
                {
                    isTechSupportTappable = true;
                }

                _techSupportNumberText = value;
            }
        }

        private void CallTechSupportClicked(object sender, EventArgs e)
        {
            // The length check counts the raw text, including any "or" and separators.
            if (techSupportNumber != null && techSupportNumber.Length >= 8 && isTechSupportTappable)
            {
                string phoneNumber = techSupportNumber;

                if (phoneNumber.Contains("or"))
                {
                    phoneNumber = phoneNumber.Split(new string[] { "or" }, StringSplitOptions.None)[1];
                }

                // Only the part after the first "or" is dialled, with its plus sign and hyphens
                // kept.
                Device.OpenUri(new Uri("tel:" + phoneNumber.Trim()));
            }

            // Every tap is logged, including taps that don't dial.
            Log.Info(LogEnum.Patient_CallSupport, null, "CallTechSupportClicked", args: new object[] { techSupportNumber });
        }
    }
}
