using System;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    /// <summary>
    /// Plays the low-battery warning as a few beeps on the system speaker, off the calling thread.
    /// </summary>
    public class SoundEffectService
    {
        private const int WarnSoundFrequency = 1000;
        private const int WarnSoundDuration = 250;
        private const int WarnSoundBeeps = 3;

        public Task PlayWarnSoundAsync()
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < WarnSoundBeeps; i++)
                {
                    Console.Beep(WarnSoundFrequency, WarnSoundDuration);
                }
            });
        }
    }
}
