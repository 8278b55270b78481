// Stand-in for Jotunn (Jotunn.Managers.NetworkManager, Jotunn.Entities.CustomRPC): named RPCs whose
// packages the host's network carries to the other side's handler.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        /// <summary>Set by the host's network: carries (rpc, target, package) to the target peer.</summary>
        public static Action<CustomRPC, long, ZPackage> Transport;

        private readonly CoroutineHandler serverReceive, clientReceive;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            this.serverReceive = serverReceive;
            this.clientReceive = clientReceive;
        }

        public string Name { get; }

        public void SendPackage(long target, ZPackage package) => Transport?.Invoke(this, target, package);

        public void ReceiveAsServer(long sender, ZPackage package) => Run(serverReceive?.Invoke(sender, package));
        public void ReceiveAsClient(long sender, ZPackage package) => Run(clientReceive?.Invoke(sender, package));

        private static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }
}

namespace Jotunn.Managers
{
    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();

        /// <summary>Every RPC added, by name (for the host's network).</summary>
        public readonly Dictionary<string, CustomRPC> Rpcs = new Dictionary<string, CustomRPC>();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            Rpcs[name] = rpc;
            return rpc;
        }
    }
}
