// Part of the Explorer example (see Program.cs): stands in for the named pipe PipeIPC, which Mono's
// WCF cannot open from the client side. Each extension's IPC_Client is given a channel that hands
// every call to the client's real IPC_Message; the commands cross by member name, as WCF sends
// an enum.
extern alias copyhook;
extern alias filemenu;
extern alias foldermenu;
extern alias overlay;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using GalneLorCommunication.Communication;

namespace ExplorerExample
{
    public class Pipe<TChannel> : RealProxy
    {
        private readonly IPC_Message client = new IPC_Message();

        private Pipe() : base(typeof(TChannel))
        {
        }

        public static TChannel Connect()
        {
            return (TChannel)new Pipe<TChannel>().GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            MethodInfo target = typeof(IPC_Message).GetMethod(call.MethodName);
            object[] args = call.InArgs.Select((arg, i) => Convert(arg, target.GetParameters()[i].ParameterType)).ToArray();
            object result = Convert(target.Invoke(client, args), ((MethodInfo)call.MethodBase).ReturnType);
            return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
        }

        private static object Convert(object value, Type type)
        {
            if (value is Enum)
                return Enum.Parse(type, value.ToString());
            if (value is Array && type.IsArray && type.GetElementType().IsEnum)
            {
                var source = (Array)value;
                Array converted = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++)
                    converted.SetValue(Enum.Parse(type.GetElementType(), source.GetValue(i).ToString()), i);
                return converted;
            }
            return value;
        }
    }

    /// <summary>
    /// Joins each extension's IPC_Client to the pipe through its own seam.
    /// </summary>
    public static class Pipes
    {
        public static void Join()
        {
            CopyHookClient.Join();
            FileMenuClient.Join();
            FolderMenuClient.Join();
            OverlayClient.Join();
        }

        private class CopyHookClient : copyhook::GalneLor.Common.IPC_Client
        {
            public static void Join() => SetInstance(new CopyHookClient());
            protected override copyhook::GalneLor.Common.IPC WCF_Client() => Pipe<copyhook::GalneLor.Common.IPC>.Connect();
        }

        private class FileMenuClient : filemenu::GalneLor.Common.IPC_Client
        {
            public static void Join() => SetInstance(new FileMenuClient());
            protected override filemenu::GalneLor.Common.IPC WCF_Client() => Pipe<filemenu::GalneLor.Common.IPC>.Connect();
        }

        private class FolderMenuClient : foldermenu::GalneLor.Common.IPC_Client
        {
            public static void Join() => SetInstance(new FolderMenuClient());
            protected override foldermenu::GalneLor.Common.IPC WCF_Client() => Pipe<foldermenu::GalneLor.Common.IPC>.Connect();
        }

        private class OverlayClient : overlay::GalneLor.Common.IPC_Client
        {
            public static void Join() => SetInstance(new OverlayClient());
            protected override overlay::GalneLor.Common.IPC WCF_Client() => Pipe<overlay::GalneLor.Common.IPC>.Connect();
        }
    }
}
