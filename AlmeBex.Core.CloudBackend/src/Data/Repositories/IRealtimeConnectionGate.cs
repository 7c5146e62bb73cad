using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// Holds callers until the realtime socket is connected. The
    /// socket connects lazily, awaited at the tail of the first SignIn
    /// (AuthenticationManager.cs:328-332) — so any realtime-subscribing
    /// caller during an in-flight SignIn must wait its completion barrier
    /// or its subscription is silently lost. Subscribers wait-or-drop on
    /// <c>IsReady</c>; this is the waiting half. Production binds it to
    /// <see cref="CloudBackendServices"/>; tests stub it (the v30/v31
    /// socket precedent — a real pump never opens under xUnit).
    /// </summary>
    public interface IRealtimeConnectionGate
    {
        /// <summary>Returns at once when the socket is live; waits out an
        /// in-flight connect up to a bounded grace; returns if the wait
        /// times out or <paramref name="ct"/> fires — the caller then
        /// tries once and, on failure, logs via the v30/v31 discipline.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task WaitUntilConnectedAsync(CancellationToken ct = default);

        /// <summary>Fire-and-forget realtime subscribe with the v32 swallow-
        /// and-log discipline: off the caller's timeline (subscribe is a
        /// network RT-auth round trip), with failures and waiter timeouts
        /// recorded via <see cref="CloudBackendServices.RecordInternalFailure"/>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SubscribeInBackground(string description, Func<Task> subscribe);

        /// <summary>Runs <paramref name="teardown"/> when the gate shuts down; none by default.</summary>
        void Extend(Action teardown) { }
    }
}
