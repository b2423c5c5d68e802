/*
 * Extends the Windows Forms browser control with direct access to the underlying IWebBrowser2
 * object and two extra events. When the control creates its event sink, it also connects a private
 * helper to the DWebBrowserEvents2 connection point. The helper forwards each NewWindow2 callback
 * to OnNewWindow2 and writes the handler's ppDisp and Cancel back to the browser. DetachSink drops
 * that connection before the base sink goes away. WindowClosing is raised from WndProc when the
 * first child window reports its destruction.
 */
namespace Sharp.TouchAndTray.WorkareaControls.Sheets
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Windows.Forms;

    using Sharp.TouchAndTray.General;

    internal class WebBrowserEx : System.Windows.Forms.WebBrowser
    {
        /// <summary>
        /// Holds the connection made in CreateSink. Null means there is nothing to disconnect, so
        /// DetachSink can run more than once.
        /// </summary>
        private AxHost.ConnectionPointCookie cookie;
        /// <summary>
        /// The sink object passed to the connection point; CreateSink replaces it each time the
        /// sink is built.
        /// </summary>
        private WebBrowser2EventHelper helper;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [DispId(200)]
        public object Application
        {
            get
            {
                // Before the ActiveX control exists, reading throws rather than returning a
                // default.
                if (this.ActiveXInstance == null)
                {
                    throw new AxHost.InvalidActiveXStateException("Application",
                                                                  AxHost.ActiveXInvokeKind.PropertyGet);
                }


                // Reads the value through the IWebBrowser2 interface of the ActiveX object, not
                // through the managed wrapper.
                IWebBrowser2 ie = this.ActiveXInstance as IWebBrowser2;
                return ie.Application;
            }
        }

        [DispId(0x228)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool RegisterAsBrowser
        {
            get
            {
                if (this.ActiveXInstance == null)
                {
                    throw new AxHost.InvalidActiveXStateException("RegisterAsBrowser",
                                                                  AxHost.ActiveXInvokeKind.PropertyGet);
                }


                IWebBrowser2 ie = this.ActiveXInstance as IWebBrowser2;
                return ie.RegisterAsBrowser;
            }
            set
            {
                // Setting also needs the ActiveX instance to exist.
                if (this.ActiveXInstance == null)
                {
                    throw new AxHost.InvalidActiveXStateException("RegisterAsBrowser",
                                                                  AxHost.ActiveXInvokeKind.PropertySet);
                }


                IWebBrowser2 ie = this.ActiveXInstance as IWebBrowser2;
                ie.RegisterAsBrowser = value;
            }
        }

        /// <summary>
        /// Starts as an empty lambda, so the field is never null and OnNewWindow2 can invoke it
        /// without a check. Removing the last subscriber leaves only this no-op.
        /// </summary>
        WebBrowserNewWindow2EventHandler _newWindow2Handler = (o, e) => { };

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void CreateSink()
        {
            // The base sink is built first, and the extra connection is added on the same
            // ActiveXInstance.
            base.CreateSink();

            helper = new WebBrowser2EventHelper(this);
            // From here on the browser calls helper.NewWindow2 for each new-window request.
            cookie = new AxHost.ConnectionPointCookie(this.ActiveXInstance, helper, typeof (DWebBrowserEvents2));
        }

        [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
        protected override void DetachSink()
        {
            if (null != cookie)
            {
                // Disconnects before the base sink is detached, then clears the field so a
                // repeated DetachSink skips this step.
                cookie.Disconnect();
                cookie = null;
            }
            base.DetachSink();
        }

        public event WebBrowserNewWindow2EventHandler NewWindow2
        {
            add
            {
                WebBrowserNewWindow2EventHandler handler = _newWindow2Handler;
                WebBrowserNewWindow2EventHandler current;

                // Lock-free add. The loop builds a combined delegate and stores it only if the
                // field still holds the value it read. For example, with A stored and B being
                // added, the field becomes A+B, CompareExchange returns A, and the loop ends. If
                // another thread changed the field in between, the newer value comes back and the
                // loop retries with it.
                do
                {
                    current = handler;
                    WebBrowserNewWindow2EventHandler combined = (WebBrowserNewWindow2EventHandler)Delegate.Combine(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _newWindow2Handler, combined, current);
                }
                while ((object)handler != (object)current);
            }
            remove
            {
                WebBrowserNewWindow2EventHandler handler = _newWindow2Handler;
                WebBrowserNewWindow2EventHandler current;

                do
                {
                    current = handler;
                    // Same loop as add. Removing a handler that was never added leaves the field
                    // unchanged.
                    WebBrowserNewWindow2EventHandler combined = (WebBrowserNewWindow2EventHandler)Delegate.Remove(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _newWindow2Handler, combined, current);
                }
                while ((object)handler != (object)current);
            }
        }

        /// <summary>
        /// Called by the helper during the COM callback. An override that does not call this base
        /// method suppresses the event.
        /// </summary>
        protected virtual void OnNewWindow2(WebBrowserNewWindow2EventArgs e)
        {
            this._newWindow2Handler(this, e);
        }

        private class WebBrowser2EventHelper : StandardOleMarshalObject,
                                               DWebBrowserEvents2
        {
            private WebBrowserEx parent;
            public WebBrowser2EventHelper(WebBrowserEx parent)
            {
                this.parent = parent;
            }

            public void NewWindow2(ref Object ppDisp,
                                   ref bool cancel)
            {
                // The args start with the dispatch object the browser proposed; handlers may
                // replace e.ppDisp or set Cancel.
                WebBrowserNewWindow2EventArgs e =
                    new WebBrowserNewWindow2EventArgs(ppDisp);
                parent.OnNewWindow2(e);
                // Copying back through the ref parameters is how a handler's choice reaches the
                // browser.
                ppDisp = e.ppDisp;
                cancel = e.Cancel;
            }
        }

        private EventHandler<EventArgs> _windowClosingHandler = (param0, param1) => { };

        public event EventHandler<EventArgs> WindowClosing
        {
            add
            {
                // Same compare-and-swap loop as NewWindow2, on a field that also starts as a
                // no-op.
                EventHandler<EventArgs> handler = _windowClosingHandler;
                EventHandler<EventArgs> current;

                do
                {
                    current = handler;
                    EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Combine(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _windowClosingHandler, combined, current);
                }
                while ((object)handler != (object)current);
            }
            remove
            {
                EventHandler<EventArgs> handler = _windowClosingHandler;
                EventHandler<EventArgs> current;

                do
                {
                    current = handler;
                    EventHandler<EventArgs> combined = (EventHandler<EventArgs>)Delegate.Remove(current, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _windowClosingHandler, combined, current);
                }
                while ((object)handler != (object)current);
            }
        }
        protected override void WndProc(ref Message m)
        {
            try
            {
                // retrieve WM_PARENTNOTIFY messages with WM_DESTROY event
                if (m.Msg == (int)NativeMethods.WINDOW_MESSAGE.WM_PARENTNOTIFY && m.WParam.ToInt32() == (int)NativeMethods.WINDOW_MESSAGE.WM_DESTROY && m.LParam == NativeMethods.GetWindow(this.Handle, NativeMethods.GETWINDOWCMD.GW_CHILD))
                {
                    // Returning here means base.WndProc never sees this message.
                    this._windowClosingHandler(this, EventArgs.Empty);
                    return;
                }

            }
            catch (Exception ex)
            {
                // Exceptions, including those thrown by WindowClosing handlers, are logged, and
                // the message then falls through to base.WndProc.
                Logger.Exception(ex, Logger.ClientMethodType.IrregularEnd);
            }
            base.WndProc(ref m);
        }
    }
}
