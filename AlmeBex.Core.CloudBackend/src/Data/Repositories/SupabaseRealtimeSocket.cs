/*
 * Adapts the Supabase client's realtime connection to IRealtimeSocket. Readiness comes from the
 * realtime socket's connected flag, and Opened is raised whenever the socket state changes to
 * open. Auth state changes other than token refreshes push the current session's access token into
 * realtime. The constructor attaches both state handlers to the client, and Dispose removes them.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Supabase.Gotrue.Interfaces;
using Supabase.Realtime;
using Supabase.Realtime.Interfaces;
namespace AlmeBex.Core.CloudBackend.Data.Repositories;
public sealed class SupabaseRealtimeSocket : IRealtimeSocket, IDisposable
{
    private readonly Supabase.Client _supabase;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SupabaseRealtimeSocket(Supabase.Client supabase)
    {
        _supabase = supabase ?? throw new ArgumentNullException(nameof(supabase));
        _supabase.Realtime.AddStateChangedHandler(OnSocketStateChanged);
        _supabase.Auth.AddStateChangedHandler(OnAuthStateChanged);
        if (IsReady)
        {
            Opened?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// A missing socket counts as not ready, the same as a disconnected one.
    /// </summary>
    public bool IsReady => _supabase.Realtime.Socket?.IsConnected is true;
    public event EventHandler? Opened;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task ConnectAsync() => await _supabase.Realtime.ConnectAsync().ConfigureAwait(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSocketStateChanged(IRealtimeClient<RealtimeSocket, RealtimeChannel> sender, Supabase.Realtime.Constants.SocketState state)
    {
        // Every other socket state is ignored, so Opened never reports a closed or failed socket.
        if (state == Supabase.Realtime.Constants.SocketState.Open)
        {
            Opened?.Invoke(this, EventArgs.Empty);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAuthStateChanged(IGotrueClient<Supabase.Gotrue.User, Supabase.Gotrue.Session> sender, Supabase.Gotrue.Constants.AuthState state)
    {
        // Heartbeat token refresh can emit TokenRefreshed once per minute.
        // Re-pushing Realtime auth on that event turns every periodic token
        // refresh into a resubscribe/reload loop. Explicit sign-out is not
        // suppressed: it must stop Realtime traffic immediately.
        if (state == Supabase.Gotrue.Constants.AuthState.TokenRefreshed)
        {
            return;
        }
        try
        {
            // Without a session, for example after sign-out, an empty token is pushed instead of a
            // stale one.
            _supabase.Realtime.SetAuth(sender.CurrentSession?.AccessToken ?? string.Empty);
        }
        catch (Exception ex)
        {
            // A SetAuth failure is caught here and does not propagate out of the auth client's
            // state-change notification.
            NullLogger.Instance.LogWarning(
                ex,
                "Auth state changed ({State}) but Realtime.SetAuth() threw.",
                state);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SuppressPerHeartbeatAuthPush(Supabase.Realtime.Interfaces.IRealtimeSocket socket)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
        // Detaches the handlers from the shared client so it stops calling into this instance
        // after disposal.
        _supabase.Realtime.RemoveStateChangedHandler(OnSocketStateChanged);
        _supabase.Auth.RemoveStateChangedHandler(OnAuthStateChanged);
    }
}
