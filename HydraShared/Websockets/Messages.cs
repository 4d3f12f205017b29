namespace Websockets
{
    /// <summary>
    /// One message between the portal and an agent. Content carries the command's argument or
    /// answer as text.
    /// </summary>
    public class Communication
    {
        public Guid Id { get; set; }
        public CommunicationType Type { get; set; }
        public string Content { get; set; }
    }

    public enum CommunicationType
    {
        RequestReply,
        Information,
        InfrastructureInformation,
        EndpointInformation,
        Activity,
        GetProcesses,
        GetProcess,
        GetProcessRequest_16,
        Command,
        AgentCommandGetProcesses,
        KillProcessById,
        ProcessKill,
        SendProcessKill,
        Restart,
        Shutdown,
        RemoveAppRegistration,
        UpdateScript,
        RestartServiceIntuneManagementExtension,
        SyncWithIntune,
        GetLocalataandExternalIp,
        UpdateHydraAgent,
        UpdateSecret
    }

    /// <summary>
    /// An agent's answer. A missing or failed answer has Success false and says why in Message.
    /// </summary>
    public class Result
    {
        public bool Success { get; set; }
        public string ResultString { get; set; }
        public string Message { get; set; }

        public Result()
        {
        }

        public Result(bool success, string resultString, string message)
        {
            Success = success;
            ResultString = resultString;
            Message = message;
        }
    }

    /// <summary>
    /// An agent's first message on /ws: the host it speaks for (a VM resource id or
    /// "/endpoints/{guid}"), its version and the key of AuthenticationEngine.GetWebSocketKeyAsync.
    /// </summary>
    public class AgentHello
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public string Key { get; set; }
    }

    /// <summary>Live load figures of a host, as its agent reports them; an endpoint also names itself.</summary>
    public class DeviceInformation
    {
        public Guid Id { get; set; }
        public string ComputerName { get; set; }
        public float MemoryFree { get; set; }
        public float MemoryUsage { get; set; }
        public float DiskQueueLength { get; set; }
        public float ProcessorQueueLength { get; set; }
        public float ProcessorUsage { get; set; }
        public float UserInputDelay { get; set; }
    }
}
