/*
 * Contracts between the host application and its add-ins: the manager exposes directories and a
 * process-termination callback, and the host views receive heartbeat and isolation settings or
 * report liveness and a callback for pushing notices.
 */
using System;

namespace GARSALIA.Instruments.AddInFramework
{
    public interface IManageApplicationAddIns
    {
        string HostAssemblyDirectory { get; }
        string AddInAssemblyDirectory { get; }
        void OnAddInProcessTermination(int errorCode, int procId);
    }

    public interface  IGarsaliaMainHostView
    {
        void InitializeHeartbeat(int heartBeat);
        void InitializeIsolationSafeguards(int id, string dllDir = "", string addInDir = "");
    }

    public interface IGarsaliaMinorHostView
    {
        bool Alive { get;  }
        void InitializeAddInToHostCommunication(Action<HostViewNoticeToApp> msgPush);
    }
}
