/*
 * Handles the callbacks that a DeviceEntry makes on this state machine once DeviceFound sets it as
 * the entry's delegate. I/O callbacks (data received, data written, write failure, abort) are
 * logged and handed to the current ioHandler through ioQueue instead of being handled on the
 * calling thread. Lifecycle callbacks update deviceServices and drive the machine through OnEvent:
 * Connected raises E_SecureConnected, Reconnecting raises E_Reconnect and Disconnected raises
 * E_Disconnect with a reason mapped from the status. Bonding, passkey and bond-failure callbacks
 * only publish events through eventServices, and several other callbacks only log or do nothing.
 */
namespace Cytebex.Services.IMD.Communication
{
    using Cytebex.Services.Platform.Logging;
    using System;
    using System.Threading.Tasks;
    using DordaTec;
    using Cytebex.Services.IMD.Data;
    using Cytebex.Services.Platform.Common.Extensions;
    using Cytebex.Services.Platform.Common.ServiceLocator;

    public partial class CommunicationStateMachine : Platform.Common.StateMachine.BaseStateMachine, DeviceEntryDelegate, ICommunicationStateMachine
    {
        public void AbortDataReceived(DeviceEntry deviceEntry, CommProxyMsgArgs args)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(AbortDataReceived), args: args);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
            // The method group binds to the ioHandler held at queueing time and is handed to
            // ioQueue.Run rather than invoked here, so the handler code runs through the queue and
            // not on the callback thread.
            ioQueue.Run(ioHandler.AbortDataReceived);
        }

        public void AgentModeUpdate(DeviceEntry deviceEntry, AgentModeUpdateMsgArgs msgArgs)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(AgentModeUpdate), args: msgArgs.AgentMode);
            CommProxyStatusLogger.LogCommProxyStatus(msgArgs.Status);
        }

        public void AgentRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(AgentRSSIUpdate), args: rssiUpdateMsgArgs.Rssi);
        }

        public void AlertStatusUpdate(DeviceEntry deviceEntry, AlertStatusMsgArgs args)
        {
            // StateAction_ReadyForCommands publishes this value and StateAction_Disconnected
            // resets it to null, so it is null unless an alert status arrived since the last
            // disconnect.
            secureAdvertisedDeviceData = ConvertToAdvertisedDeviceData(args.AlertStatus);
            Log.Info(LogEnum.BLE_Comm, null, nameof(AlertStatusUpdate), args: secureAdvertisedDeviceData);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        }

        public void Bonded(DeviceEntry device, BondedMsgArgs msgArgs)
        {
            Log.Info(LogEnum.BLE_Comm, null, nameof(Bonded), args: msgArgs.Status);
            CommProxyStatusLogger.LogCommProxyStatus(msgArgs.Status);
            var imdIdentityRecord = msgArgs.ImdIdentityRecord;
            // The relationship key bytes are kept in deviceServices only as Base64 text; the log
            // line below writes "Masked" in place of the key.
            var relationshipKeyBase64 = msgArgs.RelationshipKey.Base64Encode();
            deviceServices.RelationshipKey = relationshipKeyBase64;
            // Whole seconds since the Unix epoch in UTC; fractions of a second are dropped.
            deviceServices.RelationshipTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Log.Verify(LogEnum.BLE_Comm, null, nameof(Bonded), args: "Masked");
            // Key and timestamp are stored before this publish, so a subscriber that reads
            // deviceServices already finds the new bond; the identity record bytes are the event
            // payload.
            eventServices.Publish<BondedEvent, byte[]>(imdIdentityRecord);
        }

        /// <summary>
        /// Copies the device identity into the device services before raising E_SecureConnected, so
        /// handlers of that transition already see the new UUID and versions. Null versions leave
        /// the stored values untouched. The connection that ends a first pairing carries the bond,
        /// which Bonded stores first.
        /// </summary>
        public void Connected(DeviceEntry deviceEntry, BondedMsgArgs bondedMsgArgs)
        {
        if (bondedMsgArgs != null) Bonded(deviceEntry, bondedMsgArgs);
        Log.Info(LogEnum.BLE_Comm, null, nameof(Connected), args: deviceEntry);
        deviceServices.BleIdentifier = deviceEntry.UUID;
        if (deviceEntry.FirmwareVersion != null) {
            deviceServices.FwVersion = deviceEntry.FirmwareVersion;
        }
        if (deviceEntry.DimVersion != null) {
            deviceServices.DimVersion = deviceEntry.DimVersion;
        }
        // Only S_Connect and S_Reconnect register a transition for E_SecureConnected; from
        // S_SecureConnected the machine goes straight on to S_ReadyForCommands.
        OnEvent(E_SecureConnected);
}

    public void ConnParamsUpdate(DeviceEntry deviceEntry, ConnectionParamsUpdateMsgArgs args)
    {
            Log.Info(LogEnum.BLE_Comm, null, nameof(ConnParamsUpdate), args: args.ConnParams);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
    }

    public void DataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
    {
        Log.Debug(LogEnum.BLE_Comm, null, nameof(DataReceived), args: new object[] { args.Data?.Length, args.Status, args.DataTransferStatus });
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        // Unlike the method groups above, the lambda reads the ioHandler field when the queued
        // work runs and passes this same args object.
        ioQueue.Run(() => ioHandler.DataReceived(args));
    }

    public void DataWritten(DeviceEntry deviceEntry)
    {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(DataWritten));
        ioQueue.Run(ioHandler.DataWritten);
    }

    /// <summary>
    /// Used by DeviceFound in the DeviceManager partial: a matching device seen again less than 5
    /// seconds after the last accepted discovery is ignored.
    /// </summary>
    private readonly TimeSpan blankingPeriod = TimeSpan.FromSeconds(5);

    public void Disconnected(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
        if (ServiceUtil.Get<Platform.Configuration.IConfiguration>().IsiOS)
        {
            // The Disconnect call from DordaTec is async, make sure that iOS does not suspend the app while there are any pending backups
            // A second disconnect before the first finishes shares the pending source, and each
            // task waits on its own copy.
            var source = new TaskCompletionSource<bool>();
            // CompareExchange installs the new source only if the field is null and returns the
            // previous value; a non-null result means a disconnect is already pending, so that
            // source replaces the new one.
            source = System.Threading.Interlocked.CompareExchange(ref disconnectBackgroundSafeTaskCompletionSource, source, null) ?? source;
            ServiceUtil.Get<Platform.Background.IBackground>().PerformBackgroundSafeTask(() =>
            {
                // Holds the background-safe task open until StateAction_Disconnected takes the
                // source with Interlocked.Exchange and calls TrySetResult.
                Task.WaitAll(source.Task);
                // That Exchange has already cleared the field, so this clears it only if it still
                // holds this source and leaves in place a newer source installed by a later
                // disconnect.
                System.Threading.Interlocked.CompareExchange(ref disconnectBackgroundSafeTaskCompletionSource, null, source);
            });
        }

        Log.Info(LogEnum.BLE_Comm, null, nameof(Disconnected), args: args.Status);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);

        // Set on the current IOHandler before the machine is notified; it stays true on this
        // handler until SetAbortRequested(false) runs in StateAction_SecureConnected or after a
        // reconnect.
        ioHandler.AbortRequested = true;
        // The reason becomes context data for E_Disconnect, read by StateAction_Disconnect and
        // StateAction_Disconnected; an unmapped status yields DisconnectReason.Unknown.
        var disconnectReason = GetDisconnectReasonForStatus(args.Status);
        OnEvent(E_Disconnect, disconnectReason);
    }

    public void FailedToBond(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
        Log.Error(LogEnum.BLE_Comm, null, nameof(FailedToBond), args: args.Status);
        CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        // A bonding failure changes no state here; it is only reported through BondingFailedEvent
        // with the reason mapped from the status.
        eventServices.Publish<BondingFailedEvent, DisconnectReason>(GetDisconnectReasonForStatus(args.Status));
    }

    public void FailedToWrite(DeviceEntry deviceEntry, CommProxyMsgArgs args)
    {
            Log.Error(LogEnum.BLE_Comm, null, nameof(FailedToWrite), args: args.Status);
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
            ioQueue.Run(() => ioHandler.FailedToWrite(args.Status));
        }

    public void FirmwareAppTypeUpdate(DeviceEntry deviceEntry, FirmwareAppTypeUpdateMsgArgs args)
    {
            Log.Info(LogEnum.BLE_Comm, null, nameof(FirmwareAppTypeUpdate), args: new object[] { args.FwAppType, args.FwVersion });
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
        }

    public void FailedToUpdateFirmwareApp(DeviceEntry device, CommProxyMsgArgs msgArgs)
    {
    }

    public void FwDownloadProgressUpdate(DeviceEntry device, ProgressChangedMsgArgs progressMsgArgs)
    {
        }

    public void PassKeyUpdate(DeviceEntry deviceEntry, PasskeyMsgArgs args)
    {
            Log.Info(LogEnum.BLE_Comm, null, nameof(PassKeyUpdate), args: "Masked");
            CommProxyStatusLogger.LogCommProxyStatus(args.Status);
            // The passkey goes out as plain text in PasskeyEvent while the log line above shows
            // only "Masked".
            eventServices.Publish<PasskeyEvent, string>(args.Passkey);
        }

    public void ProxyRSSIUpdate(DeviceEntry deviceEntry, RssiUpdateMsgArgs rssiUpdateMsgArgs)
    {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(ProxyRSSIUpdate), args: rssiUpdateMsgArgs.Rssi);
        }

    public void Reconnecting(DeviceEntry deviceEntry)
    {
            Log.Verify(LogEnum.BLE_Comm, null, nameof(Reconnecting));
        // Both flags are set under stateLock before E_Reconnect, so when the machine returns to
        // S_ReadyForCommands it sees IsReconnecting and raises the reconnected events; E_Reconnect
        // is registered only from S_ReadyForCommands.
        IsDisconnected = false;
        IsReconnecting = true;
        OnEvent(E_Reconnect);
        }

        public void RtDataReceived(DeviceEntry deviceEntry, DataReceivedMsgArgs args)
        {
            Log.Debug(LogEnum.BLE_Comm, null, nameof(RtDataReceived), args: args);
        }

    public void TestDataReceived(DeviceEntry device, DataReceivedMsgArgs dataReceivedMsgArgs)
    {
        }

    public void UpdateFwAppComplete(DeviceEntry deviceEntry)
    {
    }
}
}
