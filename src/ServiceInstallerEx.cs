using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxmeZo.Mseries.MetadataSrv
{
	/// <summary>
	/// The service control manager's recovery action types.
	/// </summary>
	public enum RecoverAction
	{
		None = 0,
		Restart = 1,
		Reboot = 2,
		RunCommand = 3
	}

	/// <summary>
	/// A recovery action and its delay in milliseconds.
	/// </summary>
	public class FailureAction
	{
		public RecoverAction Type;
		public int Delay;

		public FailureAction(RecoverAction type, int delay)
		{
			Type = type;
			Delay = delay;
		}
	}

	/// <summary>
	/// A ServiceInstaller that also sets the service's recovery options.
	/// </summary>
	public class ServiceInstallerEx : System.ServiceProcess.ServiceInstaller
	{
		private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
		private const int SERVICE_ALL_ACCESS = 0xF01FF;
		private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SERVICE_FAILURE_ACTIONS
		{
			public int dwResetPeriod;
			public string lpRebootMsg;
			public string lpCommand;
			public int cActions;
			public IntPtr lpsaActions;
		}

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenSCManager(string machineName, string databaseName, int access);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int access);

		[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

		[DllImport("advapi32.dll")]
		private static extern bool CloseServiceHandle(IntPtr handle);

		/// <summary>
		/// Seconds after which the failure count resets.
		/// </summary>
		public int FailCountResetTime = 0;

		/// <summary>
		/// Message broadcast before a reboot action.
		/// </summary>
		public string FailRebootMsg = null;

		/// <summary>
		/// Actions taken on successive failures.
		/// </summary>
		public readonly List<FailureAction> FailureActions = new List<FailureAction>();

		/// <summary>
		/// Registers the service, then sets its recovery options.
		/// </summary>
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);

			// an SC_ACTION is two DWORDs: the action type and its delay
			IntPtr actions = Marshal.AllocHGlobal(FailureActions.Count * 8);
			IntPtr scManager = IntPtr.Zero;
			IntPtr service = IntPtr.Zero;
			try
			{
				for (int i = 0; i < FailureActions.Count; i++)
				{
					Marshal.WriteInt32(actions, i * 8, (int)FailureActions[i].Type);
					Marshal.WriteInt32(actions, i * 8 + 4, FailureActions[i].Delay);
				}

				SERVICE_FAILURE_ACTIONS info = new SERVICE_FAILURE_ACTIONS();
				info.dwResetPeriod = FailCountResetTime;
				info.lpRebootMsg = FailRebootMsg;
				info.cActions = FailureActions.Count;
				info.lpsaActions = actions;

				scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
				if (scManager != IntPtr.Zero)
					service = OpenService(scManager, ServiceName, SERVICE_ALL_ACCESS);
				if (service == IntPtr.Zero || !ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref info))
					throw new Win32Exception();
			}
			finally
			{
				if (service != IntPtr.Zero)
					CloseServiceHandle(service);
				if (scManager != IntPtr.Zero)
					CloseServiceHandle(scManager);
				Marshal.FreeHGlobal(actions);
			}
		}
	}
}
