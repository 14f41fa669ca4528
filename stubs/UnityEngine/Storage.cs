// Stands in for the engine's storage and asset parts: PlayerPrefs (a JSON file under
// persistentDataPath), JsonUtility (Newtonsoft.Json on serialized fields), AssetBundle (a folder),
// TextAsset, Resources (files under dataPath/Resources), AudioClip, AudioSource (prints what it
// plays) and SystemInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        // The values of the current persistentDataPath, read again when it changes.
        static Dictionary<string, string> current()
        {
            string dir = Application.persistentDataPath;
            if (values == null || loadedFrom != dir) {
                loadedFrom = dir;
                string file = path();
                values = file != null && File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                    : new Dictionary<string, string>();
            }
            return values;
        }

        static string path()
        {
            return string.IsNullOrEmpty(loadedFrom) ? null : Path.Combine(loadedFrom, "PlayerPrefs.json");
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (gate) {
                return current().TryGetValue(key, out var v) ? v : defaultValue;
            }
        }

        // Written to the file at once.
        public static void SetString(string key, string value)
        {
            lock (gate) {
                current()[key] = value;
                if (path() != null) {
                    Directory.CreateDirectory(loadedFrom);
                    File.WriteAllText(path(), JsonConvert.SerializeObject(values));
                }
            }
        }
    }

    public static class JsonUtility
    {
        // The engine's serializer: fields only (public ones and [SerializeField] private ones,
        // without [NonSerialized]), objects made without running a constructor.
        class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType) {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) {
                            continue;
                        }
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField))) {
                            members.Add(f);
                        }
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                c.DefaultCreatorNonPublic = false;
                return c;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldResolver() };

        public static string ToJson(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        internal TextAsset(string text)
        {
            this.text = text;
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public void Play()
        {
            if (clip != null) {
                Console.WriteLine("play sound: " + clip.name);
            }
        }
    }

    // An asset bundle is a folder; its assets are the files in it.
    public class AssetBundle
    {
        string dir;

        public static AssetBundle LoadFromFile(string path)
        {
            return Directory.Exists(path) ? new AssetBundle { dir = path } : null;
        }

        // Names match without regard to case, as the engine's asset names do.
        public Object LoadAsset(string name)
        {
            foreach (var file in Directory.GetFiles(dir)) {
                if (string.Equals(Path.GetFileName(file), name, StringComparison.OrdinalIgnoreCase)) {
                    return Resources.LoadFile(file, null);
                }
            }
            return null;
        }
    }

    public static class Resources
    {
        // path is relative to Resources and has no extension, e.g. "Sounds/click".
        public static Object Load(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(Application.dataPath, "Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(dir)) {
                return null;
            }
            foreach (var file in Directory.GetFiles(dir)) {
                if (Path.GetFileNameWithoutExtension(file) == Path.GetFileName(path)) {
                    var obj = LoadFile(file, systemTypeInstance);
                    if (obj != null && systemTypeInstance.IsInstanceOfType(obj)) {
                        return obj;
                    }
                }
            }
            return null;
        }

        // An image file gives a Texture2D, a sound (or an AudioClip asked for) an AudioClip,
        // anything else a TextAsset; each is named after the file without its extension.
        internal static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            Object obj;
            if (type == typeof(AudioClip) || ext == ".wav" || ext == ".mp3" || ext == ".ogg") {
                obj = new AudioClip();
            } else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg") {
                var tex = new Texture2D(1, 1);
                tex.LoadImage(File.ReadAllBytes(file));
                obj = tex;
            } else {
                obj = new TextAsset(File.ReadAllText(file));
            }
            obj.name = Path.GetFileNameWithoutExtension(file);
            return obj;
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get { return Environment.MachineName; } }
        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
    }
}
