namespace LormeMex.Core.Device
{
    /// <summary>Where the device id is kept between runs.</summary>
    public interface IDeviceIdStore
    {
        /// <summary>Null when nothing is stored yet.</summary>
        string? Load();

        void Save(string deviceId);
    }
}
