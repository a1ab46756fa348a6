namespace Welrelor.Indoor.Platform
{
    /// <summary>
    /// A trainer found by a scan; Id is what ConnectAsync and the other calls take.
    /// </summary>
    public sealed class BleDevice
    {
        public BleDevice(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }
    }
}
