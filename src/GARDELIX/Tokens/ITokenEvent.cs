namespace GARDELIX.Tokens
{
    /// <summary>
    /// Получатель событий подключения и отключения токенов.
    /// </summary>
    public interface ITokenEvent
    {
        void TokenInserted(PhysicalToken token);
        void TokenRemoved(PhysicalToken token);
    }

    /// <summary>
    /// Получатель изменений состава USB-устройств от потока монитора.
    /// </summary>
    public interface IUSBEvent
    {
        void DevicesChanged(System.Collections.Generic.List<DeviceEnumerator.DeviceInfo> devicesAdded, System.Collections.Generic.List<DeviceEnumerator.DeviceInfo> devicesRemoved);
    }

    /// <summary>
    /// Типы событий потока монитора.
    /// </summary>
    public enum EventType
    {
        EVENT_STOP,
        EVENT_DEVICE
    }
}
