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
                // Reports false on Android versions below 12 (API S) regardless of what has been
                // granted, because BluetoothScan exists only from that level.
                return Build.VERSION.SdkInt >= BuildVersionCodes.S &&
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
