// Stand-in for the BepInEx loader's log source. Not the real BepInEx: there are no listeners or log files;
// each line is written to Console.Out as "[Info   :Source] text".
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.Out.WriteLine("[Info   :" + SourceName + "] " + data);
    }
}
