using global::Android.Bluetooth;
using Cytebex.Platform.Common.ServiceLocator;
using Cytebex.Platform.Permissions;
using Android.OS;

namespace Cytebex.Platform.IMD
{
    public partial class Device
    {
        public Device()
        {
            DordaTec.AndroidPlatformService.InitializePlaform();
        }
        public bool HasBluetoothPermission
        {
            get
            {
                // Reports true on Android versions below 12 (API S), because BluetoothScan
                // exists only from that level and there is nothing to grant.
                return Build.VERSION.SdkInt < BuildVersionCodes.S ||
                    ServiceUtil.Get<IPermissions>().CheckStatus(AppPermission.BluetoothScan) == PermissionStatus.Granted;
            }
        }

        public void InitializeBluetoothLibraries()
        {
            // A device without a Bluetooth adapter reports disabled rather than throwing.
            this.BluetoothEnabled = BluetoothAdapter.DefaultAdapter?.IsEnabled ?? false;
        }
    }
}
