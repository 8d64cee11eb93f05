using GalneLor.Common;
using System;
using System.ServiceModel;
using System.Windows.Forms;

namespace GalneLor.Common
{
	public class IPC_Client
	{
		protected IPC_Client()
		{
		}

		protected static void SetInstance(IPC_Client icl)
		{
			IPC_Client.client = icl;
		}

		public static IPC_Client GetInstance()
		{
			return IPC_Client.client;
		}

		public virtual ExtensionCommands[] ProcessServerResults(string selectedFile)
		{
			ExtensionCommands[] allowedCommands;
			try
			{
				// Any failure, such as no client running, gives an empty array. The menu then
				// shows with every action greyed out except opening the web app.
				allowedCommands = this.WCF_Client().GetAllowedCommands(selectedFile);
			}
			catch (Exception)
			{
				allowedCommands = new ExtensionCommands[0];
			}
			return allowedCommands;
		}

		public virtual uint SendCommand(ExtensionCommands cmd, string selectedFile)
		{
			uint status;
			try
			{
				status = this.WCF_Client().GetStatus(cmd, selectedFile);
			}
			catch (Exception)
			{
				// uint.MaxValue stands for a failed call, so it can be told apart from any status
				// the client sends back.
				status = uint.MaxValue;
			}
			return status;
		}

		public virtual Nullable<long> GetDowId(string path, bool isFile)
		{
			Nullable<long> dowId;
			try
			{
				dowId = this.WCF_Client().GetDowId(path, isFile);
			}
			catch (Exception)
			{
				// A null result covers both an unknown item and an unreachable client, and callers
				// cannot tell them apart.
				dowId = null;
			}
			return dowId;
		}

		public virtual string GetDowUsername(string path)
		{
			string dowUsername;
			try
			{
				dowUsername = this.WCF_Client().GetDowUsername(path);
			}
			catch (Exception)
			{
				dowUsername = null;
			}
			return dowUsername;
		}

		/// <summary>
		/// A new factory and channel are built on every call and are never closed.
		/// </summary>
		protected virtual IPC WCF_Client()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding();
			EndpointAddress endpoint = new EndpointAddress(IPC_Parameters.PIPE_URL);
			ChannelFactory<IPC> factory = new ChannelFactory<IPC>(binding, endpoint);
			return factory.CreateChannel();
		}

		/// <summary>
		/// Subclasses can swap the shared instance through SetInstance, so GetInstance always
		/// returns whatever was set last.
		/// </summary>
		protected static IPC_Client client = new IPC_Client();
	}
}
