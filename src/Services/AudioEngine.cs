/*
 * Short UI sounds for sidebar actions: a click and a panel opening, played as system sounds like
 * the commit sound, and silent while the Sound Effects setting is off.
 */
using System.Media;

namespace NeuroGit.Services;

public enum SoundEvent { Click, Panel }

public class AudioEngine
{
    private readonly Func<bool> _enabled;

    /// <summary>enabled is read on every Play, so turning the setting off silences it at once.</summary>
    public AudioEngine(Func<bool> enabled) => _enabled = enabled;

    public void Play(SoundEvent e)
    {
        if (!_enabled()) return;
        (e == SoundEvent.Panel ? SystemSounds.Asterisk : SystemSounds.Beep).Play();
    }
}
