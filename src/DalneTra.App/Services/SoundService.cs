using System.Runtime.InteropServices;

namespace DalneTra.App.Services;

/// <summary>
/// Plays the sound the user chose for "New Mail Notification" in the Windows sound settings.
/// </summary>
public static class SoundService
{
    private const uint SndAsync = 0x0001;
    private const uint SndAlias = 0x00010000;

    public static void PlayNewMail()
    {
        PlaySoundW("MailBeep", IntPtr.Zero, SndAlias | SndAsync);
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySoundW(string sound, IntPtr module, uint flags);
}
