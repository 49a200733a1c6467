using System;
using System.Linq;
using System.Threading;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;

using log4net;

namespace inReach.Sync.Utils
{
    public class Synchronization
    {
        protected static ILog _log = LogManager.GetLogger(typeof(Synchronization));

        const string BRING_TO_FRONT_EVENT_NAME = "com.aldefen.inreachSyncApp.bringToFront";

        const string SIGNALING_CHANNEL_NAME = "com.aldefen.inreachSyncApp.signalingChannel";
        const string SIGNALING_OBJECT_NAME = "com.aldefen.inreachSyncApp.signalingObject";

        public static bool Running
        {
            get;
            set;
        }

        static Mutex mutex_ = new Mutex(false, "com.aldefen.inreachSyncApp");

        static IpcServerChannel listener;

        public static EventWaitHandle BringToFrontEventWait = null;

        public static SignalReceiver sigRec;
        
        public static void SyncedStartup(string[] args, Action beforeStart, Action<string> receiveUrl, ThreadStart bringToFrontThreadProc, Action afterStart, Action<string, System.Exception> error, Action<Action<string>> osxCallback)
        {
            UrlReceiver.ReceiveCallback = receiveUrl;

            if (StartPrimaryInstance())
            {
                try
                {
                    BringToFrontEventWait = new EventWaitHandle(false, EventResetMode.AutoReset, BRING_TO_FRONT_EVENT_NAME);

                    if (PlatformDetection.IsMac)
                    {
                        // osxCallback reads from service process
                        // this is a callback that will receive a url
                        osxCallback(delegate(string url)
                        {
                            receiveUrl(url);
                        });
                    }

                    beforeStart();

#if !__MonoCS__
                    try
                    {
                        if (PlatformDetection.IsWindows)
                        {
                            listener = new IpcServerChannel(null, SIGNALING_CHANNEL_NAME);

                            ChannelServices.RegisterChannel(listener, false);

                            sigRec = new SignalReceiver();

                            RemotingServices.Marshal(sigRec, SIGNALING_OBJECT_NAME);

                            if (args != null && args.Length > 0 && args[0] != null)
                            {
                                receiveUrl(args[0]);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _log.Error(ex);
                    }
#endif
                    // for now, use a thread.
                    // if we want to support invokation from the dock, we'll have to use marshalling
                    // in the winforms case.
                    Thread bringToFrontThread = new Thread(bringToFrontThreadProc);

                    bringToFrontThread.IsBackground = true;
                    bringToFrontThread.Start();

                    afterStart();

                    Running = false;
                    BringToFrontEventWait.Set();
                    bringToFrontThread.Join();
                }
                catch (Exception exception)
                {
                    _log.Error(exception);

                    string message = exception.Message;
                    if (string.IsNullOrEmpty(message))
                        message = exception.ToString();
                    message = MarkupTools.makeSafe(message);
                    message = Resources.RESOURCES_SYNCAPP.SYNCAPP_ERROR_LAUNCHING + "\n" + message;

                    error(message, exception);
                }
                finally
                {
                    StopPrimaryInstance();

                    if (sigRec != null)
                        RemotingServices.Disconnect(sigRec);

                    if (listener != null)
                        ChannelServices.UnregisterChannel(listener);
                }
            }
            else
            {
                try
                {
                    BringToFrontEventWait = EventWaitHandle.OpenExisting(BRING_TO_FRONT_EVENT_NAME);
                    BringToFrontEventWait.Set();

                    if (args != null && args.Length > 0 && args[0] != null)
                    {
                        // send signal to previously running app receiveUrl
                        SignalReceiver sigRec = (SignalReceiver)Activator.GetObject(typeof(SignalReceiver), "ipc://" + SIGNALING_CHANNEL_NAME + "/" + SIGNALING_OBJECT_NAME);
                        sigRec.ReceiveUrl(args[0]);
                    }
                }
                catch (Exception exception)
                {
                    error(string.Empty, exception);
                }
            }
        }

        static bool StartPrimaryInstance()
        {
            try
            {
                return mutex_.WaitOne(TimeSpan.Zero, true);
            }
            catch (AbandonedMutexException)
            {
                _log.Debug("App mutex was not free");
                return true;
            }
        }

        static void StopPrimaryInstance()
        {
            mutex_.ReleaseMutex();
        }
    }
}
