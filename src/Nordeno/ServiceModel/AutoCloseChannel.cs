using System;
using System.ServiceModel;

namespace Nordeno.ServiceModel
{
    /// <summary>
    /// Closes a channel when disposed; a faulted channel, or one that fails to close, is
    /// aborted instead, so disposing never throws over the exception that ended the block.
    /// </summary>
    public sealed class AutoCloseChannel : IDisposable
    {
        private readonly ICommunicationObject _channel;

        /// <param name="channel"> A channel that implements <see cref="ICommunicationObject"/>. </param>
        public AutoCloseChannel(object channel)
        {
            _channel = (ICommunicationObject)channel;
        }

        /////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Closes or aborts the channel.
        /// </summary>
        public void Dispose()
        {
            if (_channel.State == CommunicationState.Faulted)
            {
                _channel.Abort();
                return;
            }
            try
            {
                _channel.Close();
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException)
            {
                _channel.Abort();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
