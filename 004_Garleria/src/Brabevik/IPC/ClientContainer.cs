using System.ServiceModel;

namespace Brabevik.IPC
{
    /// <summary>
    /// A WCF channel to T at a net.pipe address, made on first use and made again once the last
    /// one has faulted or closed.
    /// </summary>
    public class ClientContainer<T>
    {
        private readonly string _address;
        private T _client;

        public ClientContainer(string address)
        {
            _address = address;
        }

        public T Client
        {
            get
            {
                // A T that is not an ICommunicationObject gives null here and a new channel on
                // every read.
                var channel = _client as ICommunicationObject;
                // A channel that is opening or closing is returned as is.
                if (channel == null || channel.State == CommunicationState.Faulted || channel.State == CommunicationState.Closed)
                    _client = ChannelFactory<T>.CreateChannel(new NetNamedPipeBinding(), new EndpointAddress(_address));
                return _client;
            }
        }
    }
}
