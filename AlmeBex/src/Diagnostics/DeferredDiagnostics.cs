using System.Runtime.CompilerServices;

namespace AlmeBex.Diagnostics;

/// <summary>
/// Deferred variants of the telemetry and cloud-log implementations, held in the DI
/// container until the real Application Insights / Supabase sink has been attached.
/// </summary>
internal static class DeferredDiagnostics
{
	internal sealed class DeferredTelemetry : Velbelor.Telemetry.IVelbelorTelemetry
	{
		/// <summary>
		/// Each call is captured as a delegate and held until replayed against the real telemetry.
		/// The forwarder keeps a tail bounded at 200, and DroppedCount reports what it dropped.
		/// </summary>
		private readonly Core.Diagnostics.DeferredForwarder<System.Action<Velbelor.Telemetry.IVelbelorTelemetry>> _calls = new(capacity: 200);
		private readonly System.Threading.ManualResetEventSlim _attached = new();
		/// <summary>
		/// Volatile, so a Flush on another thread sees the real instance as soon as it is
		/// published.
		/// </summary>
		private volatile Velbelor.Telemetry.IVelbelorTelemetry? _real;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TrackEvent(string name, System.Collections.Generic.IDictionary<string, string>? properties = null)
			=> _calls.Send(t => t.TrackEvent(name, properties));

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TrackException(System.Exception exception, System.Collections.Generic.IDictionary<string, string>? properties = null)
			=> _calls.Send(t => t.TrackException(exception, properties));

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Flush()
		{
			// Only useful once the real telemetry has attached; before that the queued calls
			// are flushed (and bounded) at attach time.
			if (_real is { } real)
			{
				real.Flush();
			}
		}

		public int DroppedCount
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => _calls.DroppedCount;
		}
	}

	internal sealed class DeferredCloudSink : Serilog.Core.ILogEventSink
	{
		/// <summary>
		/// Log events are held as-is rather than as delegates, with the same tail bound of 200.
		/// </summary>
		private readonly Core.Diagnostics.DeferredForwarder<Serilog.Events.LogEvent> _events = new(capacity: 200);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Emit(Serilog.Events.LogEvent logEvent) => _events.Send(logEvent);

		public int DroppedCount
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => _events.DroppedCount;
		}
	}
}
