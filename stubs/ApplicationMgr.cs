// Stand-in for TestStand's ApplicationMgr ActiveX control (NationalInstruments.TestStand.Interop.UI.Ax):
// a plain stand-in for the host, an invisible control that owns one stand-in Engine.
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Interop.UI
{
    /// <summary>
    /// Handler of the application manager's ExitApplication event.
    /// </summary>
    public delegate void _ApplicationMgrEvents_ExitApplicationEventHandler(object sender, EventArgs e);
}

namespace NationalInstruments.TestStand.Interop.UI.Ax
{
    /// <summary>
    /// The application manager: starts and shuts down the engine.
    /// </summary>
    public class AxApplicationMgr : Control, ISupportInitialize
    {
        private readonly SynchronizationContext mCreatingContext;
        private Engine mEngine;

        public AxApplicationMgr()
        {
            Visible = false;
            mCreatingContext = new WindowsFormsSynchronizationContext();
        }

        /// <summary>
        /// Occurs once the engine has shut down, on the thread that made the control.
        /// </summary>
        public event NationalInstruments.TestStand.Interop.UI._ApplicationMgrEvents_ExitApplicationEventHandler ExitApplication;

        public AxHost.State OcxState { get; set; }

        public bool LoginOnStart { get; set; }

        public Engine GetEngine()
        {
            if (mEngine == null)
            {
                mEngine = new Engine();
            }
            return mEngine;
        }

        public void Start()
        {
        }

        /// <summary>
        /// Logs in the administrator.
        /// </summary>
        public void Login()
        {
            GetEngine().CurrentUser = new User("administrator");
        }

        /// <summary>
        /// Shuts the engine down; ExitApplication follows on the thread that made the control.
        /// </summary>
        public bool Shutdown()
        {
            mCreatingContext.Post(delegate
            {
                if (ExitApplication != null)
                {
                    ExitApplication(this, EventArgs.Empty);
                }
            }, null);
            return true;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
