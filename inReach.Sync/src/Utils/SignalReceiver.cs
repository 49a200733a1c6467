/*
 * Remoting object another process can call to hand over a URL; ReceiveUrl passes it to
 * UrlReceiver, which forwards it to the registered callback.
 */
using System;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;

namespace inReach.Sync.Utils
{
    public class SignalReceiver : MarshalByRefObject
    {
        public void ReceiveUrl(string url)
        {
            UrlReceiver.ReceiveUrl(url);
        }

        public override object InitializeLifetimeService()
        {
            // Otherwise assembly dies after 5 min or thereabouts
            return null;
        }
    }
}
