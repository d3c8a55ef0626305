/*
 * Returns the stored device id, trimmed. When the store holds nothing or only whitespace, it
 * creates a new hyphenated GUID, saves it and returns it.
 */
using System;

namespace LormeMex.Core.Device
{
    public sealed class DeviceIdProvider
    {
        private readonly IDeviceIdStore store;

        public DeviceIdProvider(IDeviceIdStore store)
        {
            this.store = store;
        }

        public string GetOrCreate()
        {
            var existing = store.Load()?.Trim();
            if (!string.IsNullOrEmpty(existing))
            {
                return existing;
            }
            var deviceId = Guid.NewGuid().ToString("D");
            store.Save(deviceId);
            return deviceId;
        }
    }
}
