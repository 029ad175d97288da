using System;
using System.IO;
using TowerTime.Client;
using TowerTime.Player;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>The stand-in keeps one scene per process, so the tests that run the player take turns.</summary>
    [CollectionDefinition("Player", DisableParallelization = true)]
    public class PlayerCollection { }

    /// <summary>Starts the player in-process on a fresh data folder, as its command line does.</summary>
    internal sealed class PlayerDriver
    {
        public readonly string Data;
        public readonly StringWriter Log = new StringWriter();

        public PlayerDriver(string data = null, string resources = null, params string[] prefs)
        {
            Data = data ?? Path.Combine(Path.GetTempPath(), "tt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Data);
            TowerTimePlayer.Start(Data, resources, Log, prefs);
        }

        /// <summary>Runs the commands and returns what the player printed.</summary>
        public string Do(params string[] lines)
        {
            var o = new StringWriter();
            foreach (var l in lines) TowerTimePlayer.Execute(l, o);
            return o.ToString();
        }

        public string Screen() => Do("screen");

        /// <summary>Quits and starts the player again on the same data folder.</summary>
        public PlayerDriver Restart() => new PlayerDriver(Data);

        public static Bootstrap Boot => UnityEngine.Object.FindObjectOfType<Bootstrap>();
    }
}
