/*
 * A COM-visible interface and its server class let clients open a load from a configuration string
 * through LoadBase, exchange messages with it by the number Connect returns, and release it with
 * Disconnect. A static reference count, shared by every Server instance, rises on each Connect and
 * falls on each Disconnect.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using JalteMex.S890;

[ComVisible(true)]
[Guid("C04F4AC7-A98B-4F1A-A442-464401901B3C")]
public interface IServer890
{
	int GetRefCount();
	bool IsStartedByClient(bool isClient = false);
	int Connect(string fn);
	bool Disconnect(int sn);
	double[] GetSAI890OLEVersion();

	string UniMsg(int sn, string msg);
	string UniMsgAsync(int sn, string msg);
}

namespace ExeServer
{
	[ComVisible(true)]
	[Guid("F497EB3E-0EC0-4986-9760-9FC35343ADA4")]
	[ComDefaultInterface(typeof(IServer890))]
	public sealed class Server : IServer890
	{
		static int RefCount = 0;
		static bool IsClient = false;
		static bool FirstTime = true;

		int IServer890.GetRefCount()
		{
			return RefCount;
		}

		bool IServer890.IsStartedByClient(bool isClient)
		{
			cmsLogCategory($"Running {nameof(Server)}.{nameof(IServer890.IsStartedByClient)} IsClient: {isClient} IsFirstTime: {FirstTime}");
			// Only the first call counts: a first call with false and a later one with true still
			// returns false, since IsClient is set at most once and FirstTime never resets.
			if (FirstTime)
			{
				if (isClient)
					IsClient = true;
				FirstTime = false;
			}
			return IsClient;
		}

		/// <summary>
		/// Each call adds one reference, refused or not, to be matched by one Disconnect: the client
		/// disconnects after a refused Connect too.
		/// </summary>
		int IServer890.Connect(string aFcIni)
		{
			var n = LoadBase.CreateLoad(aFcIni);
			RefCount++;
			cmsLogCategory($"Running {nameof(Server)}.{nameof(IServer890.Connect)} RefCount:{RefCount}");
			return n;
		}

		bool IServer890.Disconnect(int sn)
		{
			var rc = LoadBase.Disconnect(sn);
			RefCount--;
			cmsLogCategory($"Running {nameof(Server)}.{nameof(IServer890.Disconnect)} RefCount:{RefCount}");
			// The local server shuts down only when the count reaches zero and the first
			// IsStartedByClient call passed true.
			if(RefCount == 0 && IsClient)
				COMRegistration.LocalServer.Shutdown();
			return rc;
		}

		double[] IServer890.GetSAI890OLEVersion()
		{
			return Load890.GetVersion();
		}

		string IServer890.UniMsg(int sn, string msg)
		{
			return LoadBase.UniMsg(sn, msg);
		}

		string IServer890.UniMsgAsync(int sn, string msg)
		{
			return LoadBase.UniMsgAsync(sn, msg);
		}

		readonly Action<string> cmsLogCategory = (str) => Trace.WriteLine(str, "FC5COM");
	}
}
