namespace Brabevik.VPN
{
    public class BandwidthUsage
    {
        public long BytesTransmitted { get; private set; }
        public long BytesReceived { get; private set; }

        /// <summary>
        /// Takes the link's running totals.
        /// </summary>
        public void Update(long bytesTransmitted, long bytesReceived)
        {
            BytesTransmitted = bytesTransmitted;
            BytesReceived = bytesReceived;
        }

        /// <summary>
        /// Goes through Update, so both totals always change together.
        /// </summary>
        public void Reset()
        {
            Update(0, 0);
        }
    }
}
