/*
 * Lets installation tools, which look for the RunInstaller attribute, register the service under
 * the name "IXVEVO Broadcast Server" to run as LocalSystem. That same name appears in the registry
 * path the listener reads its settings from.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace HPBroadcastServer
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
 		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller HPBroadcastServer;
		private System.ComponentModel.Container components = null;

		public ProjectInstaller()
		{
			InitializeComponent();
		}
        #region Component Designer generated code

		private void InitializeComponent()
		{
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.HPBroadcastServer = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// HPBroadcastServer
			// 
			this.HPBroadcastServer.ServiceName = "IXVEVO Broadcast Server";
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.HPBroadcastServer});

		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				try
				{
                    if (components != null)
                                       components.Dispose();
				}
				finally
				{
					base.Dispose( disposing );
				}
			}
			else
			{
				base.Dispose( disposing );
			}
		}

		#endregion
	}
}
