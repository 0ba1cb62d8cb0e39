/// <summary>States of the VPN link, as the window and the power button show them.</summary>
internal enum LinkState {
    Disconnected,
    Connecting,
    Reconnecting,
    Stopping,
    Connected,
    Error
}
