using System;
using System.Threading;
using Obletra.CPV.Core.Model;
using Obletra.CPV.Server;
using XComCPV;
using XComFileSystem.GeneralConfig;
using Xunit;

// The host's settings (log, GP data root) are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XComCPV.Tests
{
    /// <summary>
    ///     A stand-in CPV server of its own and a CPVBusinessLogic initialised for it, as the host
    ///     joins them.
    /// </summary>
    public sealed class CpvFixture : IDisposable
    {
        private static int _nextPort = 41000;

        public CpvFixture()
        {
            Port = Interlocked.Increment(ref _nextPort);
            Server = CpvServer.Start(Address, Port);
            Cpv = Connect(Address, Port);
        }

        public const string Address = "127.0.0.1";
        public int Port { get; }
        public CpvServer Server { get; }
        public CPVBusinessLogic Cpv { get; }

        /// <summary>
        ///     A port where no server runs.
        /// </summary>
        public static int FreePort => Interlocked.Increment(ref _nextPort);

        public static CPVBusinessLogic Connect(string address, int port)
        {
            CPVBusinessLogic cpv = new CPVBusinessLogic();
            cpv.Init(GeneralData.Instance, InspectorTypes.CPV_CLIENT, address, port);
            return cpv;
        }

        public void Dispose()
        {
            Cpv.Dispose();
            Server.Dispose();
        }
    }
}
