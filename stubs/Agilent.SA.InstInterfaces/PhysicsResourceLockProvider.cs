// Stand-in for the instrument's physics resource locks: hardware resources (e.g. the spectral-estimation engine
// an RTSA or wide zero-span acquisition needs) are locked under one system lock, whose Guid the requests carry
// as their ResourceHandle. Here the instrument has one user, so every resource is on the system list and every
// lock asked for is granted; the provider records the resources held and gives the held lock one Guid until
// everything is released. Physics never takes the locks itself here (ResourceLocksAcquiredByPhysics is false),
// so the engine acquires them.
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.SAPhysics.ResourceLock;

namespace Agilent.SA.InstInterfaces
{
    public interface IPhysicsResourceLockProvider
    {
        List<ResourcesToAcquireEnum> ToResourcesToAcquireEnumList(List<Enum> resources);

        void AddToSystemResourceList(List<ResourcesToAcquireEnum> resources);

        bool ResourceLocksAcquiredByPhysics();

        bool AcquireSystemResourceLocks(List<Enum> resources, bool exclusive);

        bool ReleaseFromSystemResourceLocks(List<Enum> resources, bool exclusive);

        /// <summary>The Guid of the lock that holds all of resources, or Guid.Empty.</summary>
        Guid GetSystemResourceLockGuid(List<Enum> resources, bool exclusive);
    }

    public class PhysicsResourceLockProvider : IPhysicsResourceLockProvider
    {
        private readonly object _lock = new object();
        private readonly HashSet<ResourcesToAcquireEnum> _held = new HashSet<ResourcesToAcquireEnum>();
        private Guid _lockGuid = Guid.Empty;

        public List<ResourcesToAcquireEnum> ToResourcesToAcquireEnumList(List<Enum> resources)
        {
            return resources.OfType<ResourcesToAcquireEnum>().ToList();
        }

        /// <summary>One user: every resource is on the system list already.</summary>
        public void AddToSystemResourceList(List<ResourcesToAcquireEnum> resources)
        {
        }

        public bool ResourceLocksAcquiredByPhysics()
        {
            return false;
        }

        public bool AcquireSystemResourceLocks(List<Enum> resources, bool exclusive)
        {
            lock (_lock)
            {
                if (_held.Count == 0)
                {
                    _lockGuid = Guid.NewGuid();
                }
                _held.UnionWith(ToResourcesToAcquireEnumList(resources));
                return true;
            }
        }

        public bool ReleaseFromSystemResourceLocks(List<Enum> resources, bool exclusive)
        {
            lock (_lock)
            {
                _held.ExceptWith(ToResourcesToAcquireEnumList(resources));
                if (_held.Count == 0)
                {
                    _lockGuid = Guid.Empty;
                }
                return true;
            }
        }

        public Guid GetSystemResourceLockGuid(List<Enum> resources, bool exclusive)
        {
            lock (_lock)
            {
                return ToResourcesToAcquireEnumList(resources).All(_held.Contains) ? _lockGuid : Guid.Empty;
            }
        }
    }
}
