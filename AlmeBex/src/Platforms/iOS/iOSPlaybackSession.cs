/*
 * Wraps an AVAudioPlayer as a playback session, with the player and logger supplied through the
 * constructor.
 */
using System;
using AVFoundation;
using Microsoft.Extensions.Logging;
using AlmeBex.Services;

namespace AlmeBex.Platforms.iOS;

/// <summary>
/// iOS-specific wrapper around <see cref="AVAudioPlayer"/> that implements
/// <see cref="IPlaybackSession"/>.
/// </summary>
internal sealed partial class iOSPlaybackSession
    : IPlaybackSession, IAsyncDisposable
{
    private readonly AVAudioPlayer _player;
    private readonly ILogger _logger;
    private bool _disposed;

    public iOSPlaybackSession(AVAudioPlayer player, ILogger logger)
    {
        _player = player;
        _logger = logger;
    }
    /// <summary>
    /// Reads the player on every call, so it also reflects playback that ends or stops outside this
    /// class.
    /// </summary>
    public bool IsPlaying => _player.Playing;
}
