/*
 * Attaches handlers to a WCF channel's lifecycle events so each transition is written to
 * System.Diagnostics.Trace with the channel's session id.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Print3d
{
    internal sealed class ChannelTracer
    {
        /////////////////////////////////////////////////////////////////////////////////////

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Trace(ICommunicationObject channel)
        {
            // Skipping one frame drops Trace itself, which NoInlining keeps as a real frame.
            // Because the stack is captured now, the OPENED line shows where tracing was attached
            // rather than where the event was raised.
            var stackTrace = new StackTrace(1, true);
            // This throws if the channel does not also implement IContextChannel.
            var context = (IContextChannel)channel;
            // SessionId can still be null before the channel opens, so it is shown as "n/a" here.
            // The later handlers print a null id as empty text.
            channel.Opening += (sender, e) => System.Diagnostics.Trace.WriteLine($"OPENING: SessionID = {context.SessionId ?? "n/a"}: {context.RemoteAddress}...");
            channel.Opened += (sender, e) => System.Diagnostics.Trace.WriteLine($"OPENED: SessionID = {context.SessionId}\n{stackTrace}");
            channel.Closing += (sender, e) => System.Diagnostics.Trace.WriteLine("CLOSING: SessionID = " + context.SessionId + "...");
            channel.Closed += (sender, e) => System.Diagnostics.Trace.WriteLine("CLOSED: SessionID = " + context.SessionId);
            channel.Faulted += (sender, e) => System.Diagnostics.Trace.WriteLine("FAULTED: SessionID = " + context.SessionId);
        }

        /////////////////////////////////////////////////////////////////////////////////////
    }
}
