/*
 * Fallback picker that logs an error; if a GameObject named Unimgpicker exists, it also sends that
 * object OnFailure with the same message.
 */
using UnityEngine;

namespace Kakera
{
    internal class PickerUnsupported : IPicker
    {
        public void Show(string title, string outputFileName, int maxSize)
        {
            var message = "Unimgpicker is not supported on this platform.";

            Debug.LogError(message);

            var obj = GameObject.Find("Unimgpicker");
            if (obj != null) {
                obj.SendMessage("OnFailure", message);
            }
        }
    }
}
