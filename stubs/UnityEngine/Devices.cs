// Stands in for the device parts: AndroidJavaClass, which here plays the image picker plugin's
// gallery (the image comes from the host's `pick` command, DeviceInput.PickedFile), and
// WebCamTexture, a camera that gives a plain frame of one colour.
using System;
using System.IO;

namespace UnityEngine
{
    public class AndroidJavaClass : IDisposable
    {
        readonly string className;

        public AndroidJavaClass(string className)
        {
            this.className = className;
        }

        public void CallStatic(string methodName, params object[] args)
        {
            if (className != "com.kakeragames.unimgpicker.Picker" || methodName != "show") {
                throw new NotSupportedException(className + "." + methodName);
            }
            // show(title, outputFileName, maxSize): the picked image is copied to the cache and its
            // path sent back to the object named "Unimgpicker".
            var receiver = GameObject.Find("Unimgpicker");
            string picked = DeviceInput.PickedFile;
            DeviceInput.PickedFile = null;
            if (string.IsNullOrEmpty(picked) || !File.Exists(picked)) {
                if (receiver != null) {
                    receiver.SendMessage("OnFailure", "Failed to pick the image");
                }
                return;
            }
            string path = Path.Combine(Application.temporaryCachePath, (string)args[1]);
            Directory.CreateDirectory(Application.temporaryCachePath);
            File.Copy(picked, path, true);
            if (receiver != null) {
                receiver.SendMessage("OnComplete", path);
            }
        }

        public void Dispose()
        {
        }
    }

    public class WebCamTexture : Texture
    {
        public WebCamTexture()
        {
            width = 640;
            height = 480;
        }

        // There is no device to start or stop: the frame is always there.
        public void Play()
        {
        }

        public void Stop()
        {
        }

        public Color[] GetPixels()
        {
            var pixels = new Color[width * height];
            Array.Fill(pixels, new Color(0.5f, 0.5f, 0.5f, 1f));
            return pixels;
        }
    }
}
