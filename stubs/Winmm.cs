// Stand-in side of the Windows audio library: points stubs/winmm.c's record at a folder and reads
// back what reached the device, one line per voice.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WindowsAudio
{
    public sealed partial class WinmmVoice
    {
        public int voice, format, channels, rate, bits, peak;
        public long bytes;
        public bool loop, closed;
    }

    public static partial class WinmmDevice
    {
        /// <summary>
        /// This entry point exists only in the stub winmm.dll; the Windows winmm.dll has no such
        /// export, so this call fails there.
        /// </summary>
        [DllImport("winmm.dll")] private static extern void winmm_stub_record_folder(string path);

        public static string Folder { get; private set; }

        public static void RecordTo(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(folder, "winmm-*.txt")) File.Delete(file);
            winmm_stub_record_folder(folder);
            Folder = folder;
        }

        public static List<WinmmVoice> Voices()
        {
            var voices = new List<WinmmVoice>();
            if (Folder == null) return voices;
            foreach (string file in Directory.GetFiles(Folder, "winmm-*.txt"))
            {
                var values = File.ReadAllText(file).Trim().Split(' ').Select(pair => pair.Split('='))
                    .ToDictionary(pair => pair[0], pair => long.Parse(pair[1]));
                voices.Add(new WinmmVoice
                {
                    voice = (int)values["voice"], format = (int)values["format"], channels = (int)values["channels"],
                    rate = (int)values["rate"], bits = (int)values["bits"], bytes = values["bytes"],
                    loop = values["loop"] != 0, peak = (int)values["peak"], closed = values["closed"] != 0
                });
            }
            return voices.OrderBy(voice => voice.voice).ToList();
        }
    }
}
