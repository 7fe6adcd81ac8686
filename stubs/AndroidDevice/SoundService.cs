// Stand-in for the phone's sound player (src/Android/Services/SoundService.cs plays raw resources
// through MediaPlayer): prints "sound FILE" for each sound the app plays.
using System;
using System.Threading.Tasks;
using Spelfiches.Interfaces;

namespace AndroidDevice
{
    public class SoundService : ISoundService
    {
        public Task PlayAsync(string filename)
        {
            Console.WriteLine("sound " + filename);
            return Task.CompletedTask;
        }
    }
}
