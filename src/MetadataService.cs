using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels.Tcp;


using IxmeZo.Mseries.MetadataSrv;

namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// Summary description for MetadataService.
	/// </summary>
	public class MetadataService : System.ServiceProcess.ServiceBase
	{
		private MetadataServer metadataSrv = null;

        /// <summary>
        /// Also used as ServiceName, so it must match the installer's ServiceName.
        /// </summary>
        private const string channelName = "MetadataService";

		private const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        private const int SERVICE_CONTROL_PRESHUTDOWN = 0xf;	

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// The main entry point for the process.
		/// </summary>
		static void Main()
		{
			System.ServiceProcess.ServiceBase.Run(new MetadataService());
		}

		public MetadataService()
		{
            CanShutdown = true;
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		    
			// ServiceBase offers no public way to accept preshutdown, so the flag is OR-ed into
			// its private accepted-commands field. If that field is not found, the flag is not
			// added and only the normal stop and shutdown calls arrive.
			FieldInfo fi = typeof(ServiceBase).GetField("acceptedCommands", BindingFlags.NonPublic | BindingFlags.Instance);
			if (fi != null)
			{
				int value = (int)fi.GetValue(this);
				fi.SetValue(this, value | SERVICE_ACCEPT_PRESHUTDOWN);
			}
		}

		/// <summary>
		/// Set things in motion so your service can do its work.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			metadataSrv = new MetadataServer();

            // Used only when the configuration file registers no channel named MetadataService.
            int iRemotingPort = 50000;
			
			// set and load configuration
			string sCfgFile = System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			// An empty configuration path makes the start fail.
			if (sCfgFile.Length == 0)
				throw (new Exception("configuration file not found"));
			RemotingConfiguration.Configure(sCfgFile, false);

            // The configuration file may already have registered a channel with this name, and
            // registering the same name twice throws.
            if (ChannelServices.GetChannel(channelName) == null)
            {
                Hashtable props = new Hashtable();
                props["name"] = channelName;
                props["port"] = iRemotingPort;

                BinaryServerFormatterSinkProvider formatterProvider = new BinaryServerFormatterSinkProvider();
                // Deserialize only the types that basic remoting calls need
                formatterProvider.TypeFilterLevel = TypeFilterLevel.Low;

                BinaryClientFormatterSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();

                ChannelServices.RegisterChannel(new TcpChannel(props, clientProvider, formatterProvider), false);
            }

			// Clients must use this URI to reach the server object.
			RemotingServices.Marshal(metadataSrv, "IMetadataSrvAdmin");
		}

		/// <summary>
		/// Stop this service.
		/// </summary>
		protected override void OnStop()
		{
            ShutdownAndDispose();
		}

        protected override void OnShutdown()
        {
            base.OnShutdown();
        }
		
		protected override void OnCustomCommand(int command)
		{
			// The preshutdown control arrives here as a custom command only because the accept
			// flag was added in the constructor.
			if (command == SERVICE_CONTROL_PRESHUTDOWN)
			{
                 // Preshutdown handling code here
                 ShutdownAndDispose();
            }
			else
			{
				base.OnCustomCommand(command);
			}
		}
        /// <summary>
        /// May run twice, on preshutdown and then on stop; the null checks make the second call do
        /// nothing. The channel is unregistered before the server is disposed so that no new remote
        /// call reaches a disposed object.
        /// </summary>
        private void ShutdownAndDispose()
        {
			// unregister remoting
            IChannel channel = ChannelServices.GetChannel(channelName);
            if (channel != null)
            {
                ChannelServices.UnregisterChannel(channel);
            }
            
            if (metadataSrv != null)
			{
                RemotingServices.Disconnect(metadataSrv);

                // disconnect and free
                metadataSrv.Dispose();
                metadataSrv = null;
			}
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();

				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            
            this.ServiceName = channelName;
        }
		#endregion
	}

    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstallerEx serviceInstaller1;
        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();
            
            serviceInstaller1.Description = "Provides database and filesystem access.";
            serviceInstaller1.FailCountResetTime = 0;
            serviceInstaller1.FailRebootMsg = "IxmeZo Metadata Service failed.";
            serviceInstaller1.ServicesDependedOn = new string[] { "statussvr" };

            // A delay of 3*1000 = 3000 ms, i.e. 3 s.
            serviceInstaller1.FailureActions.Add(new FailureAction(RecoverAction.None, 3*1000));
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstallerEx();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.ServiceName = "MetadataService";
            this.serviceInstaller1.DisplayName = "IxmeZo Metadata Service";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Manual;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller1, this.serviceInstaller1});
        }
        #endregion
    }
}
