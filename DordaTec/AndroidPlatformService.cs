/*
 * Wires the shared code to Android by setting a device-manager flag, storing the application
 * context and installing the Android command factory.
 */
namespace DordaTec
{
    public static class AndroidPlatformService
    {
        public static void InitializePlaform()
        {
            DordaTec.DeviceManagerInternal.bondInitiator = 1;
            AppContextProvider.SetContext(global::Android.App.Application.Context);
            CmdFactoryCreator.CmdFactory = AndroidCmdFactory.Instance;
        }
    }
}
