// Stand-in for the physics server's request factory: builds a request by its kind name ("SweptBuckets",
// "IQPairs", ...), i.e. the stand-in request class named <kind>Request, and hands it the simulated RF input that
// the host set on this factory. A factory built on a stand-in PhysicsServer reaches that server's hardware, so
// every factory on one server sees the same input.
using System;
using System.Linq;

namespace Agilent.Physics
{
    /// <summary>The physics server a client connects to.</summary>
    public interface IPhysicsServer
    {
        string HostName { get; }
    }

    /// <summary>The service that tells where the physics server runs.</summary>
    public interface IPhysicsRequestFactories
    {
        string HostName { get; }
    }

    /// <summary>The stand-in physics server a host may register (IPhysicsServer, IPhysicsRequestFactories): its hardware.</summary>
    public class PhysicsServer : IPhysicsServer, IPhysicsRequestFactories
    {
        public PhysicsServer(string hostName)
        {
            HostName = hostName;
        }

        public string HostName { get; private set; }

        public SimulatedInput Input { get; } = new SimulatedInput();
    }

    public class PhysicsRequestFactory
    {
        public PhysicsRequestFactory(string hostName)
        {
            HostName = hostName;
        }

        public PhysicsRequestFactory(IPhysicsServer server)
            : this(server == null ? null : server.HostName)
        {
            PhysicsServer simulated = server as PhysicsServer;
            if (simulated != null)
            {
                Input = simulated.Input;
            }
        }

        public string HostName { get; private set; }

        /// <summary>What the stand-in hardware sees at its RF input.</summary>
        public SimulatedInput Input { get; private set; } = new SimulatedInput();

        public PhysicsRequest ConstructRequest(string kind)
        {
            string name = kind + "Request";
            Type type = typeof(PhysicsRequest).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == name && !t.IsAbstract && typeof(PhysicsRequest).IsAssignableFrom(t));
            if (type == null)
            {
                throw new ArgumentException("The physics server has no request kind " + kind, "kind");
            }
            PhysicsRequest request = (PhysicsRequest)Activator.CreateInstance(type);
            request.Input = Input;
            return request;
        }
    }
}
