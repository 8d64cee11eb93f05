/*
 * Wraps each IPC call behind one shared instance that subclasses can swap in with SetInstance.
 * Each public method opens a fresh named-pipe channel through WCF_Client and makes one call. It
 * then closes the channel in finally through CloseChannel, and the channel's Closed handler closes
 * its factory. Any exception becomes a fallback value: an empty command array, uint.MaxValue or
 * null.
 */
using GalneLor.Common;
using System;
using System.ServiceModel;
using System.Windows.Forms;

namespace GalneLor.Common
{
	public class IPC_Client
	{
		/// <summary>
		/// Protected, so outside code reaches an instance only through GetInstance.
		/// </summary>
		protected IPC_Client()
		{
		}

		/// <summary>
		/// Replaces the object every later GetInstance call returns, without any locking.
		/// </summary>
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
			// Stays null if WCF_Client throws, and CloseChannel then returns without doing
			// anything.
			IPC ipc = null;
			try
			{
				ipc = this.WCF_Client();
				allowedCommands = ipc.GetAllowedCommands(selectedFile);
			}
			catch (Exception)
			{
				// Means no commands are allowed; it holds no RESERVED, so CanShowMenu still
				// returns true.
				allowedCommands = new ExtensionCommands[0];
			}
			finally
			{
				IPC_Client.CloseChannel(ipc);
			}
			return allowedCommands;
		}

		public virtual uint SendCommand(ExtensionCommands cmd, string selectedFile)
		{
			uint status;
			IPC ipc = null;
			try
			{
				ipc = this.WCF_Client();
				status = ipc.GetStatus(cmd, selectedFile);
			}
			catch (Exception)
			{
				// uint.MaxValue is the failure marker; callers in the context menu ignore the
				// result.
				status = uint.MaxValue;
			}
			finally
			{
				IPC_Client.CloseChannel(ipc);
			}
			return status;
		}

		public virtual Nullable<long> GetDowId(string path, bool isFile)
		{
			Nullable<long> dowId;
			IPC ipc = null;
			try
			{
				ipc = this.WCF_Client();
				dowId = ipc.GetDowId(path, isFile);
			}
			catch (Exception)
			{
				// Null here is the same as a null ID returned by the server.
				dowId = null;
			}
			finally
			{
				IPC_Client.CloseChannel(ipc);
			}
			return dowId;
		}

		public virtual string GetDowUsername(string path)
		{
			string dowUsername;
			IPC ipc = null;
			try
			{
				ipc = this.WCF_Client();
				dowUsername = ipc.GetDowUsername(path);
			}
			catch (Exception)
			{
				dowUsername = null;
			}
			finally
			{
				IPC_Client.CloseChannel(ipc);
			}
			return dowUsername;
		}

		/// <summary>
		/// A new factory and channel are built on every call; the factory closes when the caller
		/// closes the channel.
		/// </summary>
		protected virtual IPC WCF_Client()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding();
			EndpointAddress endpoint = new EndpointAddress(IPC_Parameters.PIPE_URL);
			ChannelFactory<IPC> factory = new ChannelFactory<IPC>(binding, endpoint);
			IPC channel = factory.CreateChannel();
			((ICommunicationObject)channel).Closed += delegate { if (factory.State == CommunicationState.Opened) factory.Close(); };
			return channel;
		}

		/// <summary>
		/// Closes the channel of a call after use, or aborts it when it cannot close (e.g. faulted).
		/// </summary>
		private static void CloseChannel(object channel)
		{
			ICommunicationObject communication = channel as ICommunicationObject;
			if (communication == null)
			{
				return;
			}
			try
			{
				// Close throws on a faulted channel, and Abort then tears it down without the
				// graceful handshake.
				communication.Close();
			}
			catch (Exception)
			{
				communication.Abort();
			}
		}

		protected static IPC_Client client = new IPC_Client();
	}
}
