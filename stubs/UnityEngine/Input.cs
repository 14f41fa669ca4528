// Stands in for the engine's Application, Debug, Time, Screen and Input: paths, console and device
// values that the host sets.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        static string streaming;
        /// <summary>Where StreamingAssets and Resources were copied (the host sets it).</summary>
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static string streamingAssetsPath { get => streaming ?? Path.Combine(dataPath, "StreamingAssets"); set => streaming = value; }
        public static string persistentDataPath { get; set; }
        public static string temporaryCachePath { get; set; }
        public static string version => "1.0";
        /// <summary>The operating system's part: the link is only printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("open url: " + url);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    /// <summary>Frame time. The clock is simulated: each frame adds deltaTime and the host can jump it.</summary>
    public static class Time
    {
        internal static float time;
        internal static int frameCount;
        public static float deltaTime => 1f / 60;
        public static float realtimeSinceStartup => time;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public static class Input
    {
        /// <summary>Where the next tap lands (the host sets it).</summary>
        public static Vector3 mousePosition { get; set; }
    }

    /// <summary>What the host hands the device stand-ins: the image the gallery gives next.</summary>
    public static class DeviceInput
    {
        public static string PickedFile;
    }
}
