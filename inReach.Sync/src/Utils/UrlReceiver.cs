/*
 * Holds a single process-wide URL callback; ReceiveUrl hands each URL to it and drops the URL
 * silently while no callback is set.
 */
using System;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;

namespace inReach.Sync.Utils
{
    public class UrlReceiver
    {
        public static Action<string> ReceiveCallback
        {
            get;
            set;
        }

        public static void ReceiveUrl(string url)
        {
            if (ReceiveCallback != null)
                ReceiveCallback(url);
        }
    }
}
