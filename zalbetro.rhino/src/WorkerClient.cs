using System;
using System.Threading.Tasks;

namespace zalbetro
{
    /// <summary>
    /// The plug-in's worker: the backend's websocket client. PluginWebSocketService already connects to the same
    /// ZalbetroConfig.ServerUrl with the same credentials and answers the backend's requests, so the worker runs it
    /// (one connection for the plug-in and the add-on) and passes on its connection changes.
    /// </summary>
    public class WorkerClient
    {
        public event Action<bool> OnConnectionChanged;

        public WorkerClient(string serverUrl, string email, string dllDir, string password) { }

        public Task Start()
        {
            PluginWebSocketService.ConnectionChanged += Raise;
            PluginWebSocketService.Start();
            return Task.CompletedTask;
        }

        public void Stop()
        {
            PluginWebSocketService.ConnectionChanged -= Raise;
            PluginWebSocketService.Stop();
        }

        private void Raise(bool isConnected) => OnConnectionChanged?.Invoke(isConnected);
    }
}
