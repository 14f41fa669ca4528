using UnityEngine;

namespace Kakera
{
    public class Unimgpicker : MonoBehaviour
    {
        public delegate void ImageDelegate(string path);
        public delegate void ErrorDelegate(string message);

        public event ImageDelegate Completed;
        public event ErrorDelegate Failed;

        /// <summary>
        /// The Android picker on an Android build; in the editor and on other platforms the
        /// unsupported picker, which reports the failure through OnFailure.
        /// </summary>
#if UNITY_ANDROID && !UNITY_EDITOR
        private IPicker picker = new PickerAndroid();
#else
        private IPicker picker = new PickerUnsupported();
#endif

        public void Show(string title, string outputFileName, int maxSize)
        {
            picker.Show(title, outputFileName, maxSize);
        }

        /// <summary>
        /// This is reached by message name, so renaming it stops delivery. With no subscribers, the
        /// result is dropped.
        /// </summary>
        private void OnComplete(string path)
        {
            if (Completed != null) {
                Completed(path);
            }
        }

        private void OnFailure(string message)
        {
            if (Failed != null) {
                Failed(message);
            }
        }
    }
}
