using System;
using System.Threading.Tasks;

namespace AlmeBex.Core.CloudBackend.Data.Repositories
{
    /// <summary>
    /// The live-socket surface the realtime gate needs from a Supabase
    /// client — <see cref="Supabase.Realtime.Client"/> adapted over its
    /// stable cross-version shape (one indirection layer per contract
    /// note 4 step 4; repositories never reference it). The interface is
    /// the test seam: DI test containers and deferred-completion test
    /// doubles bind it WITHOUT constructing the package's environment-
    /// initialisation-prone socket classes (tests/README: RealtimePacket
    /// is deliberately non-constructed under xUnit).
    /// </summary>
    public interface IRealtimeSocket
    {
        /// <summary>Until the first connect the upstream client reports
        /// ready regardless (plumbing; ConnectAsync sets the flag).</summary>
        bool IsReady { [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get; }

        /// <summary>
        /// This is what sets IsReady. IsReady already reads true before the first connect, so a
        /// true value alone does not show that this has ever run.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        Task ConnectAsync();

        /// <summary>
        /// There is no payload, so a listener that needs the socket state reads IsReady itself.
        /// </summary>
        event EventHandler Opened;
    }
}
